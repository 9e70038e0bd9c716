/*
 * Extension methods on CMS pages that supply what a search index needs for each page: a key, a
 * timestamp, the roles that may read it, its site, its typed form and its attached files. Each
 * method first rejects a null page, then reads the page itself or asks the CMS DataFactory
 * singleton or the hosting virtual path provider. No state is kept between calls, so the methods
 * can be used in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Hosting;
using Jalrelix.EPiServer.Sites;
using Jalrelix.EPiServer.Reflection;
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms {
  public static class PageDataExtensions {
    /// <summary>
    /// Gets the id of this page
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public static string GetIndexId(this PageData page) {
      page.ValidateNotNullArgument("page");
      // The provider key, page GUID and language branch are joined with underscores, so each
      // language version of a page gets its own key, for example "<provider>_<guid>_en".
      return DataFactory.Instance.GetPageProvider(page.PageLink).ProviderKey + "_" + page.PageGuid + "_" + page.LanguageBranch;
    }

    public static DateTime GetTimestamp(this PageData page) {
      // Pages always get the current timestamp.
      page.ValidateNotNullArgument("page");
      // This is the local time of the call, not the page's change date, so indexing the same page
      // twice gives two different values.
      return DateTime.Now;
    }

    /// <summary>
    /// Used to set security permissions on pages
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public static IEnumerable<string> RolesWithReadAccess(this PageData page) {
      page.ValidateNotNullArgument("page");

      // Only role entries are kept, not user entries, and only those whose flags include Read: a
      // role with Read and Edit matches, while a role with only Edit does not.
      var result = page.ACL.Where(x => x.Value.EntityType == SecurityEntityType.Role && (x.Value.Access & AccessLevel.Read) == AccessLevel.Read).Select(x => x.Value.Name);

      // ToArray runs the query now, so the caller gets a fixed list rather than a lazy query over
      // the ACL.
      return result.ToArray();
    }

    /// <summary>
    /// Returns the site id of this page
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public static string SiteId(this PageData page) {
      page.ValidateNotNullArgument("page");

      var settings = DataFactory.Instance.GetSettingsFromPage(page.PageLink);

      // The site id is read from the parent of the settings found for the page link.
      return settings.Parent.SiteId;
    }

    /// <summary>
    /// Converts the page to its typed form. Only PageTypeBuilder is tried.
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public static PageData TryAsTyped(this PageData page) {
      page.ValidateNotNullArgument("page");

      // Reflection avoids a compile-time reference to that library. When the type is not found,
      // the page is returned unchanged.
      if (StaticTypeExtensions.Exists("PageTypeBuilder.PageTypeResolver")) {
        var typeResolver = Type.GetType("PageTypeBuilder.PageTypeResolver");
        var instanceProperty = typeResolver.InvokeMember("Instance", System.Reflection.BindingFlags.GetProperty, null, typeResolver, null);
        // ConvertToTyped is called on the resolver's Instance, with the page as its only argument.
        return (PageData)typeResolver.InvokeMember("ConvertToTyped", System.Reflection.BindingFlags.InvokeMethod, null, instanceProperty, new[] { page });
      }

      return page;
    }

    /// <summary>
    /// Converts each page of the collection to its typed form, as TryAsTyped does for one page.
    /// </summary>
    public static PageDataCollection TryAsTyped(this PageDataCollection pages) {
      pages.ValidateNotNullArgument("pages");
      return new PageDataCollection(pages.Select(x => x.TryAsTyped()));
    }

    public static IEnumerable<UnifiedFile> GetPageFiles(this PageData page) {
      page.ValidateNotNullArgument("page");

      var pageFolderProperty = page.Property["PageFolderID"];
      // A page with no folder property, or with an empty one, gives an empty list rather than
      // null.
      if (pageFolderProperty == null || pageFolderProperty.Value == null) {
        return new List<UnifiedFile>();
      }

      var pageFolderId = (int)pageFolderProperty.Value;

      var root = VirtualPathHandler.PageDirectoryRootVirtualPath;
      var versioningDirectory = (VersioningDirectory)GenericHostingEnvironment.VirtualPathProvider.GetDirectory(root);
      // Access checks are turned off here on the root page directory, and below on the page's own
      // folder, so files are listed whatever the current user's rights.
      versioningDirectory.BypassAccessCheck = true;

      // For example, folder id 42 gives the root path combined with "42/".
      var pageFolderVirtualPath = VirtualPathUtilityEx.Combine(root, VirtualPathUtility.AppendTrailingSlash(pageFolderId.ToString()));
      var directory = GenericHostingEnvironment.VirtualPathProvider.GetDirectory(pageFolderVirtualPath) as UnifiedDirectory;

      if (directory == null) {
        return new List<UnifiedFile>();
      }

      directory.BypassAccessCheck = true;

      // Only files whose local path exists on disk are kept. The listing is copied first, but the
      // disk check is deferred until the caller enumerates the result.
      return directory.GetFiles().ToList().Where(f => File.Exists(f.LocalPath));
    }
  }
}
