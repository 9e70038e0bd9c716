/*
 * Stand-in for the add-on framework's resource serving: a virtual path provider that answers
 * ~/Jalrelix/<assembly>.dll/<resource> with the resource embedded in that assembly, so that views
 * and scripts shipped inside add-on assemblies can be compiled and requested. Other paths go to
 * the provider before it.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;

namespace Jalrelix.EPiServer.UI
{
    public class EmbeddedResourceVirtualPathProvider : VirtualPathProvider
    {
        private const string Root = "~/Jalrelix/";

        public override bool FileExists(string virtualPath)
        {
            return IsEmbedded(virtualPath) ? Open(virtualPath) != null : Previous.FileExists(virtualPath);
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            return IsEmbedded(virtualPath) ? (Open(virtualPath) == null ? null : new EmbeddedFile(virtualPath)) : Previous.GetFile(virtualPath);
        }

        public override CacheDependency GetCacheDependency(string virtualPath, IEnumerable virtualPathDependencies, DateTime utcStart)
        {
            return IsEmbedded(virtualPath) ? null : Previous.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart);
        }

        private static bool IsEmbedded(string virtualPath)
        {
            return VirtualPathUtility.ToAppRelative(virtualPath).StartsWith(Root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The resource's stream, or null when the assembly or the resource is missing.</summary>
        private static Stream Open(string virtualPath)
        {
            var parts = VirtualPathUtility.ToAppRelative(virtualPath).Substring(Root.Length).Split('/');
            if (parts.Length != 2 || !parts[0].EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                return Assembly.Load(Path.GetFileNameWithoutExtension(parts[0])).GetManifestResourceStream(parts[1]);
            }
            catch (IOException)
            {
                return null;
            }
        }

        private class EmbeddedFile : VirtualFile
        {
            public EmbeddedFile(string virtualPath) : base(virtualPath) { }

            public override Stream Open() { return EmbeddedResourceVirtualPathProvider.Open(VirtualPath); }
        }
    }
}
