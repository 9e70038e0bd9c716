/*
 * Extension methods on CMS files that supply what the search index needs for each file: a key, a
 * timestamp, the roles that may read it, its site and its content, and that tell page files (kept
 * in a page's folder under the page directory root) from the others.
 */
using System;
using System.IO;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Web.Hosting;
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms
{
    public static class UnifiedFileExtensions
    {
        /// <summary>
        /// The provider name and the file's permanent link, for example "Global_/Global/a.pdf".
        /// </summary>
        public static string GetIndexId(this UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");
            return file.Provider.ProviderName + "_" + file.PermanentLinkVirtualPath;
        }

        /// <summary>
        /// The time of indexing, as for pages; a re-index removes entries older than its start.
        /// </summary>
        public static DateTime GetTimestamp(this UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");
            return DateTime.Now;
        }

        /// <summary>
        /// A page file may be read by those who may read its page, other files by the roles with
        /// read access to their folder.
        /// </summary>
        public static string[] RolesWithReadAccess(this UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");
            var page = file.GetPage();
            if (page != null)
            {
                return page.RolesWithReadAccess().ToArray();
            }

            return file.Parent.ACL.Where(x => x.Value.EntityType == SecurityEntityType.Role && (x.Value.Access & AccessLevel.Read) == AccessLevel.Read).Select(x => x.Value.Name).ToArray();
        }

        /// <summary>
        /// A page file belongs to its page's site, other files to the running site.
        /// </summary>
        public static string SiteId(this UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");
            var page = file.GetPage();
            return page != null ? page.SiteId() : SiteMappingConfiguration.Instance.SiteId;
        }

        /// <summary>
        /// The file's content, Base64 encoded, for the index to read.
        /// </summary>
        public static string Attachment(this UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");
            file.BypassAccessCheck = true;
            using (var stream = file.Open(FileMode.Open, FileAccess.Read))
            using (var content = new MemoryStream())
            {
                stream.CopyTo(content);
                return Convert.ToBase64String(content.ToArray());
            }
        }

        public static bool IsPageFile(this UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");
            return file.VirtualPath.StartsWith(VirtualPathHandler.PageDirectoryRootVirtualPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The page whose page folder holds the file: the folder id is the first folder below the
        /// page directory root. The empty reference when no page has that folder.
        /// </summary>
        public static PageReference GetPageReference(this UnifiedFile file)
        {
            var page = file.GetPage();
            return page != null ? page.PageLink : PageReference.EmptyReference;
        }

        public static bool TryAsVersioningFile(this UnifiedFile file, out VersioningFile versioningFile)
        {
            versioningFile = file as VersioningFile;
            return versioningFile != null;
        }

        private static PageData GetPage(this UnifiedFile file)
        {
            if (!file.IsPageFile())
            {
                return null;
            }

            var folderId = file.VirtualPath.Substring(VirtualPathHandler.PageDirectoryRootVirtualPath.Length).Split('/')[0];
            return DataFactory.Instance.GetDescendents(PageReference.RootPage)
                .Select(x => DataFactory.Instance.GetPage(x))
                .FirstOrDefault(x => x.Property["PageFolderID"] != null && Convert.ToString(x.Property["PageFolderID"].Value) == folderId);
        }
    }
}
