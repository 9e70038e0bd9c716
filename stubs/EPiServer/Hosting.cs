/*
 * Stand-in for the CMS (EPiServer CMS 6) file system: unified file providers whose files and
 * folders are real files under a folder on disk, a versioning provider whose files can be checked
 * out (it keeps only the latest content), and the static file and folder events that copy, move,
 * delete, change and check-in raise. Each file gets a permanent link that moves with it; links are
 * not resolved back to files. No access checks are made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using EPiServer.Security;

namespace EPiServer.Web.Hosting
{
    public class UnifiedVirtualPathEventArgs : EventArgs
    {
        public UnifiedVirtualPathEventArgs(string virtualPath, string newVirtualPath)
        {
            VirtualPath = virtualPath;
            NewVirtualPath = newVirtualPath;
        }

        public string VirtualPath { get; private set; }
        public string NewVirtualPath { get; private set; }
    }

    public abstract class VirtualFileEx : VirtualFile
    {
        protected VirtualFileEx(string virtualPath, string localPath) : base(virtualPath) { LocalPath = localPath; }

        public string LocalPath { get; private set; }
        /// <summary>
        /// Nothing in this stub reads this flag. The CMS's unified files check the caller's access
        /// rights on open, write, move and delete unless it is set.
        /// </summary>
        public bool BypassAccessCheck { get; set; }
    }

    public class UnifiedFile : VirtualFileEx
    {
        public static event EventHandler<UnifiedVirtualPathEventArgs> UnifiedFileCheckedIn;
        public static event EventHandler<UnifiedVirtualPathEventArgs> UnifiedFileChanged;
        public static event EventHandler<UnifiedVirtualPathEventArgs> UnifiedFileCopied;
        public static event EventHandler<UnifiedVirtualPathEventArgs> UnifiedFileDeleting;
        public static event EventHandler<UnifiedVirtualPathEventArgs> UnifiedFileMoved;

        protected internal UnifiedFile(VirtualPathUnifiedProvider provider, string virtualPath, string localPath)
            : base(virtualPath, localPath)
        {
            Provider = provider;
        }

        public VirtualPathUnifiedProvider Provider { get; private set; }

        public UnifiedDirectory Parent { get { return (UnifiedDirectory)Provider.GetDirectory(VirtualPathUtility.GetDirectory(VirtualPath)); } }

        /// <summary>Stays the same when the file or a folder above it is moved; a copy gets its own.</summary>
        public string PermanentLinkVirtualPath { get { return Provider.LinkOf(VirtualPath); } }

        public override Stream Open()
        {
            return Open(FileMode.Open, FileAccess.Read);
        }

        /// <summary>A stream opened for writing raises UnifiedFileChanged when it is closed.</summary>
        public Stream Open(FileMode mode, FileAccess access)
        {
            return access == FileAccess.Read ? new FileStream(LocalPath, mode, access) : new ChangingStream(this, mode, access);
        }

        public void CopyTo(string newVirtualPath)
        {
            File.Copy(LocalPath, VirtualPathHandler.Instance.LocalPathOf(newVirtualPath));
            Raise(UnifiedFileCopied, VirtualPath, newVirtualPath);
        }

        public void MoveTo(string newVirtualPath)
        {
            File.Move(LocalPath, VirtualPathHandler.Instance.LocalPathOf(newVirtualPath));
            Provider.MoveLinks(VirtualPath, newVirtualPath);
            Raise(UnifiedFileMoved, VirtualPath, newVirtualPath);
        }

        public void Delete()
        {
            Raise(UnifiedFileDeleting, VirtualPath, null);
            File.Delete(LocalPath);
            Provider.MoveLinks(VirtualPath, null);
        }

        protected void RaiseCheckedIn()
        {
            Raise(UnifiedFileCheckedIn, VirtualPath, null);
        }

        internal static void Raise(EventHandler<UnifiedVirtualPathEventArgs> handler, string virtualPath, string newVirtualPath)
        {
            if (handler != null) handler(null, new UnifiedVirtualPathEventArgs(virtualPath, newVirtualPath));
        }

        private class ChangingStream : FileStream
        {
            private readonly UnifiedFile file;

            public ChangingStream(UnifiedFile file, FileMode mode, FileAccess access) : base(file.LocalPath, mode, access) { this.file = file; }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing) Raise(UnifiedFileChanged, file.VirtualPath, null);
            }
        }
    }

    public class VersioningFile : UnifiedFile
    {
        protected internal VersioningFile(VirtualPathUnifiedProvider provider, string virtualPath, string localPath)
            : base(provider, virtualPath, localPath) { }

        public bool IsCheckedOut { get { return ((VirtualPathVersioningProvider)Provider).CheckedOut.Contains(VirtualPath); } }

        /// <summary>
        /// Only the path is recorded, so it is not known who checked the file out. Checking out a
        /// file that is already checked out changes nothing, and neither call keeps a copy of the
        /// content.
        /// </summary>
        public void CheckOut()
        {
            ((VirtualPathVersioningProvider)Provider).CheckedOut.Add(VirtualPath);
        }

        /// <summary>
        /// The comment argument is ignored and no version is stored. Check-in here only clears the
        /// checked-out mark and raises UnifiedFileCheckedIn, where the CMS keeps the checked-in
        /// content as a new version with this comment.
        /// </summary>
        public void CheckIn(string comment)
        {
            ((VirtualPathVersioningProvider)Provider).CheckedOut.Remove(VirtualPath);
            RaiseCheckedIn();
        }
    }

    public class UnifiedDirectory : VirtualDirectory
    {
        public static event EventHandler<UnifiedVirtualPathEventArgs> UnifiedDirectoryCopied;
        public static event EventHandler<UnifiedVirtualPathEventArgs> UnifiedDirectoryDeleting;
        public static event EventHandler<UnifiedVirtualPathEventArgs> UnifiedDirectoryMoved;

        protected internal UnifiedDirectory(VirtualPathUnifiedProvider provider, string virtualPath, string localPath) : base(virtualPath)
        {
            Provider = provider;
            LocalPath = localPath;
        }

        public VirtualPathUnifiedProvider Provider { get; private set; }
        public string LocalPath { get; private set; }
        /// <summary>
        /// As with files, this flag is stored but never read here. Folder operations make no access
        /// check at all, whatever ACL holds.
        /// </summary>
        public bool BypassAccessCheck { get; set; }

        /// <summary>The folder's access rights: its own once set, else its parent's; the root lets everyone read.</summary>
        public AccessControlList ACL
        {
            get
            {
                AccessControlList acl;
                if (Provider.Acls.TryGetValue(VirtualPath, out acl)) return acl;
                var parent = VirtualPath == Provider.VirtualPathRoot ? null : Provider.GetDirectory(VirtualPathUtility.GetDirectory(VirtualPath.TrimEnd('/'))) as UnifiedDirectory;
                return parent != null ? parent.ACL : new AccessControlList { new AccessControlEntry("Everyone", AccessLevel.Read, SecurityEntityType.Role) };
            }
            set { Provider.Acls[VirtualPath] = value; }
        }

        public override IEnumerable Children { get { return GetDirectories().Cast<object>().Concat(GetFiles()); } }
        public override IEnumerable Directories { get { return GetDirectories(); } }
        public override IEnumerable Files { get { return GetFiles(); } }

        public UnifiedDirectory[] GetDirectories()
        {
            return Directory.GetDirectories(LocalPath).OrderBy(x => x)
                .Select(x => (UnifiedDirectory)Provider.GetDirectory(VirtualPath + Path.GetFileName(x) + "/")).ToArray();
        }

        public UnifiedFile[] GetFiles()
        {
            return Directory.GetFiles(LocalPath).OrderBy(x => x)
                .Select(x => (UnifiedFile)Provider.GetFile(VirtualPath + Path.GetFileName(x))).ToArray();
        }

        public UnifiedFile CreateFile(string name)
        {
            File.WriteAllBytes(Path.Combine(LocalPath, name), new byte[0]);
            return (UnifiedFile)Provider.GetFile(VirtualPath + name);
        }

        public UnifiedDirectory CreateSubdirectory(string name)
        {
            Directory.CreateDirectory(Path.Combine(LocalPath, name));
            return (UnifiedDirectory)Provider.GetDirectory(VirtualPath + name + "/");
        }

        public void CopyTo(string newVirtualPath)
        {
            Copy(LocalPath, VirtualPathHandler.Instance.LocalPathOf(newVirtualPath));
            UnifiedFile.Raise(UnifiedDirectoryCopied, VirtualPath, newVirtualPath);
        }

        public void MoveTo(string newVirtualPath)
        {
            Directory.Move(LocalPath, VirtualPathHandler.Instance.LocalPathOf(newVirtualPath));
            Provider.MoveLinks(VirtualPath, VirtualPathUtility.AppendTrailingSlash(newVirtualPath));
            UnifiedFile.Raise(UnifiedDirectoryMoved, VirtualPath, newVirtualPath);
        }

        public void Delete()
        {
            UnifiedFile.Raise(UnifiedDirectoryDeleting, VirtualPath, null);
            Directory.Delete(LocalPath, true);
            Provider.MoveLinks(VirtualPath, null);
        }

        private static void Copy(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(source)) Copy(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
    }

    public class VersioningDirectory : UnifiedDirectory
    {
        protected internal VersioningDirectory(VirtualPathUnifiedProvider provider, string virtualPath, string localPath)
            : base(provider, virtualPath, localPath) { }
    }

    /// <summary>Serves the files under PhysicalPath at VirtualPathRoot ("/Global/" and so on).</summary>
    public class VirtualPathUnifiedProvider : VirtualPathProvider
    {
        public VirtualPathUnifiedProvider(string providerName, string virtualPathRoot, string physicalPath, bool showInFileManager)
        {
            ProviderName = providerName;
            VirtualPathRoot = virtualPathRoot;
            PhysicalPath = physicalPath;
            ShowInFileManager = showInFileManager;
            Directory.CreateDirectory(physicalPath);
        }

        public string ProviderName { get; private set; }
        public string VirtualPathRoot { get; private set; }
        public string PhysicalPath { get; private set; }
        public bool ShowInFileManager { get; private set; }
        internal Dictionary<string, AccessControlList> Acls { get; } = new Dictionary<string, AccessControlList>();
        private readonly Dictionary<string, string> links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The permanent link of the file at the path, made when first asked for.</summary>
        internal string LinkOf(string virtualPath)
        {
            lock (links)
            {
                string link;
                if (!links.TryGetValue(virtualPath, out link)) links[virtualPath] = link = "/link/" + Guid.NewGuid().ToString("N") + Path.GetExtension(virtualPath);
                return link;
            }
        }

        /// <summary>Carries the links of the file at oldPath, or of the files below the folder at oldPath, to newPath; drops them when newPath is null.</summary>
        internal void MoveLinks(string oldPath, string newPath)
        {
            lock (links)
            {
                foreach (var path in links.Keys.Where(x => x.Equals(oldPath, StringComparison.OrdinalIgnoreCase) || (oldPath.EndsWith("/") && x.StartsWith(oldPath, StringComparison.OrdinalIgnoreCase))).ToList())
                {
                    var link = links[path];
                    links.Remove(path);
                    if (newPath != null) links[newPath + path.Substring(oldPath.Length)] = link;
                }
            }
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            var localPath = LocalPathOf(virtualPath);
            return File.Exists(localPath) ? CreateFile(virtualPath, localPath) : null;
        }

        public override VirtualDirectory GetDirectory(string virtualPath)
        {
            virtualPath = VirtualPathUtility.AppendTrailingSlash(virtualPath);
            var localPath = LocalPathOf(virtualPath);
            return Directory.Exists(localPath) ? CreateDirectory(virtualPath, localPath) : null;
        }

        internal string LocalPathOf(string virtualPath)
        {
            return Path.Combine(PhysicalPath, virtualPath.Substring(Math.Min(VirtualPathRoot.Length, virtualPath.Length)).Replace('/', Path.DirectorySeparatorChar));
        }

        protected virtual UnifiedFile CreateFile(string virtualPath, string localPath)
        {
            return new UnifiedFile(this, virtualPath, localPath);
        }

        protected virtual UnifiedDirectory CreateDirectory(string virtualPath, string localPath)
        {
            return new UnifiedDirectory(this, virtualPath, localPath);
        }
    }

    public class VirtualPathVersioningProvider : VirtualPathUnifiedProvider
    {
        internal readonly HashSet<string> CheckedOut = new HashSet<string>();

        public VirtualPathVersioningProvider(string providerName, string virtualPathRoot, string physicalPath, bool showInFileManager)
            : base(providerName, virtualPathRoot, physicalPath, showInFileManager) { }

        protected override UnifiedFile CreateFile(string virtualPath, string localPath)
        {
            return new VersioningFile(this, virtualPath, localPath);
        }

        protected override UnifiedDirectory CreateDirectory(string virtualPath, string localPath)
        {
            return new VersioningDirectory(this, virtualPath, localPath);
        }
    }

    /// <summary>Holds the site's file providers and resolves a path through the one whose root it lies under.</summary>
    public class VirtualPathHandler : VirtualPathProvider
    {
        private static readonly VirtualPathHandler instance = new VirtualPathHandler();

        public static readonly string PageDirectoryRootVirtualPath = "/PageFiles/";

        public static VirtualPathHandler Instance { get { return instance; } }

        /// <summary>The providers, each with its name.</summary>
        public Dictionary<VirtualPathProvider, string> VirtualPathProviders { get; } = new Dictionary<VirtualPathProvider, string>();

        public override VirtualFile GetFile(string virtualPath)
        {
            var provider = ProviderOf(virtualPath);
            return provider == null ? null : provider.GetFile(virtualPath);
        }

        public VirtualFile GetFile(string virtualPath, bool bypassAccessCheck)
        {
            var file = GetFile(virtualPath) as VirtualFileEx;
            if (file != null) file.BypassAccessCheck = bypassAccessCheck;
            return file;
        }

        public override VirtualDirectory GetDirectory(string virtualPath)
        {
            var provider = ProviderOf(VirtualPathUtility.AppendTrailingSlash(virtualPath));
            return provider == null ? null : provider.GetDirectory(virtualPath);
        }

        internal string LocalPathOf(string virtualPath)
        {
            return ProviderOf(virtualPath).LocalPathOf(virtualPath);
        }

        private VirtualPathUnifiedProvider ProviderOf(string virtualPath)
        {
            return VirtualPathProviders.Keys.OfType<VirtualPathUnifiedProvider>()
                .FirstOrDefault(x => virtualPath.StartsWith(x.VirtualPathRoot, StringComparison.OrdinalIgnoreCase));
        }
    }

    public interface IHostingEnvironment
    {
        VirtualPathProvider VirtualPathProvider { get; }
    }

    /// <summary>The site's hosting environment; its path provider is the VirtualPathHandler.</summary>
    public class GenericHostingEnvironment : IHostingEnvironment
    {
        private static readonly GenericHostingEnvironment instance = new GenericHostingEnvironment();

        public static IHostingEnvironment Instance { get { return instance; } }

        public static VirtualPathProvider VirtualPathProvider { get { return VirtualPathHandler.Instance; } }

        VirtualPathProvider IHostingEnvironment.VirtualPathProvider { get { return VirtualPathHandler.Instance; } }
    }

    public interface IUnifiedSummary
    {
        bool CanPersist { get; }
        IDictionary Dictionary { get; }
    }

    public class VersioningSummary : IUnifiedSummary
    {
        public bool CanPersist { get { return true; } }
        public IDictionary Dictionary { get; } = new Hashtable();
        public VersioningFile Parent { get; set; }
    }
}
