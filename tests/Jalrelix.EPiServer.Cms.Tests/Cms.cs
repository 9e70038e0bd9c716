/*
 * Sets up the CMS stand-in once for all tests, as the example does: languages, page types,
 * categories, a site, file providers in a temporary folder, and the add-on's module started by the
 * initialization engine. Helpers publish pages, write files and read the in-memory index.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Initialization;
using EPiServer.Security;
using EPiServer.Web.Hosting;
using Jalrelix.Api.Querying.Filters;
using Jalrelix.EPiServer.Cms.Conventions;
using Jalrelix.EPiServer.Cms.Module;
using NUnit.Framework;

namespace Jalrelix.EPiServer.Cms.Tests
{
    /// <summary>
    /// Builds the shared fixture once, before any test in the namespace. It creates two languages,
    /// three page types, two categories, a start page registered as site "test", and four file
    /// providers rooted in a fresh temporary folder. Then it starts the add-on's module through the
    /// initialization engine. The static helpers publish and translate pages, create files and
    /// folders through the CMS, build the document ids that tests look up, and read hits back from
    /// the index. Since indexing runs in the background, tests either drain the page queue or poll
    /// with Eventually.
    /// </summary>
    [SetUpFixture]
    public class Cms
    {
        /// <summary>
        /// Seeds the page folder ids handed out by PublishWithFile. The first call gets 101, and
        /// Interlocked keeps ids distinct across threads.
        /// </summary>
        private static int folderId = 100;

        public static PageData Start { get; private set; }

        [OneTimeSetUp]
        public void SetUp()
        {
            new LanguageBranch("en").Save();
            new LanguageBranch("sv").Save();
            foreach (var name in new[] { "Start page", "Standard page", "Article" }) new PageType { Name = name }.Save();
            foreach (var name in new[] { "News", "Products" }) new Category(name).Save();
            // Parented to the root page explicitly, because Publish falls back to Start, which is
            // still null at this point.
            Start = Publish("Start", PageReference.RootPage, type: 1);
            Settings.All["test"] = new Settings { PageStartId = Start.PageLink.ID, SiteDisplayName = "Test site", Parent = new SiteElement { SiteId = "test" } };

            var files = Path.Combine(Path.GetTempPath(), "jalrelix-tests-" + Guid.NewGuid().ToString("N"));
            // Hidden is the only provider built with false as its last argument. The file tests
            // expect its files to be refused under the visible-in-file-manager provider rule set
            // below.
            foreach (var provider in new VirtualPathUnifiedProvider[]
            {
                new VirtualPathUnifiedProvider("Global", "/Global/", Path.Combine(files, "Global"), true),
                new VirtualPathVersioningProvider("Documents", "/Documents/", Path.Combine(files, "Documents"), true),
                new VirtualPathUnifiedProvider("Hidden", "/Hidden/", Path.Combine(files, "Hidden"), false),
                new VirtualPathVersioningProvider("PageFiles", VirtualPathHandler.PageDirectoryRootVirtualPath, Path.Combine(files, "PageFiles"), true)
            })
            {
                VirtualPathHandler.Instance.VirtualPathProviders.Add(provider, provider.ProviderName);
            }

            // Runs after all languages, types, site settings and providers above exist. The
            // provider rule is assigned afterwards, so it replaces whatever rule the engine left
            // in place.
            new InitializationEngine(typeof(IndexingModule).Assembly).Initialize();
            FileIndexer.Instance.Conventions.ShouldIndexVPPConvention = new VisibleInFilemanagerVPPIndexingConvention();
        }

        public static PageData Publish(string name, PageReference parent = null, string language = "en", int type = 2, params int[] categories)
        {
            // A null parent places the page under Start. Language and type fall back to "en" and 2
            // when not given.
            var page = new PageData { ParentLink = parent ?? Start.PageLink, PageName = name, PageTypeID = type, LanguageBranch = language };
            page.Category.AddRange(categories);
            // Each page published here grants the Everyone role read access.
            page.ACL.Add(new AccessControlEntry("Everyone", AccessLevel.Read, SecurityEntityType.Role));
            DataFactory.Instance.Save(page, SaveAction.Publish);
            return page;
        }

        public static PageData Translate(PageData page, string language)
        {
            var version = page.CreateWritableClone();
            version.LanguageBranch = language;
            DataFactory.Instance.Save(version, SaveAction.Publish);
            return version;
        }

        /// <summary>A page with a page folder holding one file.</summary>
        public static PageData PublishWithFile(string name, out UnifiedFile file)
        {
            // Increment returns the new value, which names the folder and becomes the page's
            // PageFolderID. Together these tie the file to the page.
            var id = Interlocked.Increment(ref folderId);
            var folder = ((UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory(VirtualPathHandler.PageDirectoryRootVirtualPath)).CreateSubdirectory(id.ToString());
            file = folder.CreateFile(name + ".txt");
            File.WriteAllText(file.LocalPath, name);
            var page = new PageData { ParentLink = Start.PageLink, PageName = name, PageTypeID = 2, LanguageBranch = "en" };
            // This property links the page to the folder just created, which is what makes the
            // file a page file in the tests.
            page.Property["PageFolderID"] = new PropertyData(id);
            DataFactory.Instance.Save(page, SaveAction.Publish);
            return page;
        }

        /// <summary>Writes the file through the CMS, which raises the changed event.</summary>
        public static UnifiedFile Write(string virtualPath, string text = "content")
        {
            // Reuses the file already at the path, or creates it in its parent folder. For
            // "/Global/x.txt" the parent is "/Global/" (up to and including the last slash) and
            // the new file is "x.txt".
            var file = (UnifiedFile)VirtualPathHandler.Instance.GetFile(virtualPath)
                ?? ((UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory(virtualPath.Substring(0, virtualPath.LastIndexOf('/') + 1))).CreateFile(Path.GetFileName(virtualPath));
            // FileMode.Create truncates an existing file, so the text replaces any old content.
            using (var writer = new StreamWriter(file.Open(FileMode.Create, FileAccess.Write)))
            {
                writer.Write(text);
            }
            return file;
        }

        public static UnifiedDirectory Folder(string virtualPath)
        {
            // Example: "/Global/f/sub/" trims to "/Global/f/sub", whose last slash is at index 9,
            // so parent is "/Global/f/" and the subfolder created is "sub".
            var parent = virtualPath.Substring(0, virtualPath.TrimEnd('/').LastIndexOf('/') + 1);
            return (UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory(virtualPath)
                ?? ((UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory(parent)).CreateSubdirectory(virtualPath.Substring(parent.Length).TrimEnd('/'));
        }

        public static string Unique(string name)
        {
            // Eight hex characters from a new Guid keep names apart across tests that share one
            // index.
            return name + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string PageId(PageData page, string language = "en")
        {
            // Page documents are keyed "default_<page guid>_<language>", so each language branch
            // has its own id.
            return "default_" + page.PageGuid + "_" + language;
        }

        /// <summary>The document id of the file now at the path.</summary>
        public static string FileId(string virtualPath)
        {
            return ((UnifiedFile)VirtualPathHandler.Instance.GetFile(virtualPath)).GetIndexId();
        }

        public static SearchHit Hit(string id)
        {
            // Searches all document types for one id. SingleOrDefault gives null when nothing
            // matches and throws if more than one hit comes back.
            return EPiSearchClient.Instance.Search<object>().Filter(new IdsFilter(new[] { id })).GetResult().Hits.SingleOrDefault();
        }

        public static bool Indexed(string id)
        {
            return Hit(id) != null;
        }

        /// <summary>Deleting a page drains the module's page queue before it returns.</summary>
        public static void DrainPageQueue()
        {
            // Publishes a throwaway page and deletes it at once. The delete returns only after the
            // queued pages have been handled.
            DataFactory.Instance.Delete(Publish(Unique("Drain")).PageLink, true);
        }

        /// <summary>Waits for the module's background queue, up to five seconds.</summary>
        public static void Eventually(Func<bool> condition)
        {
            // Checks up to 100 times with 50 ms pauses, then asserts once more so that a timeout
            // fails the test.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.That(condition(), Is.True);
        }
    }
}
