/*
 * Example: plays the CMS's part for the add-on on the CMS stand-in. It hosts ASP.NET in process,
 * sets up two sites, two languages, page types, categories and file providers, starts the add-on's
 * initialization module, edits pages and files so the module mirrors them into the in-memory
 * index, runs the scheduled re-index job, searches back, uses the best-bet selectors and document
 * interpreters, and serves the admin status screens on 127.0.0.1 until it is stopped.
 * Usage: mono example/bin/Example.exe [port]   (port 8080 unless given)
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Initialization;
using EPiServer.Security;
using EPiServer.Web.Hosting;
using Jalrelix;
using Jalrelix.EPiServer;
using Jalrelix.EPiServer.Cms;
using Jalrelix.EPiServer.Cms.Conventions;
using Jalrelix.EPiServer.Cms.Job;
using Jalrelix.EPiServer.Cms.Module;
using Jalrelix.EPiServer.Cms.UI;
using Jalrelix.EPiServer.UI;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // With no argument the port is 8080; a non-numeric argument makes int.Parse throw
            // before anything is set up.
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            // The assembly sits in example/bin, so two GetDirectoryName calls give the example
            // folder, which becomes the physical root of the hosted ASP.NET application.
            var exampleFolder = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
            // CreateApplicationHost starts a new application domain rooted at that folder and
            // returns a proxy; Host derives from MarshalByRefObject, so Run executes inside that
            // domain.
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", exampleFolder);
            // Run does not return: it ends in Serve's endless listener loop.
            host.Run(port);
        }
    }

    /// <summary>Runs inside the ASP.NET application domain, where the CMS and the index live.</summary>
    public class Host : MarshalByRefObject
    {
        public void Run(int port)
        {
            // The provider is registered before the first Get, so the requests made through
            // HostingEnvironment.VirtualPathProvider, such as AdminHandler's /Jalrelix/ lookups,
            // can reach it.
            HostingEnvironment.RegisterVirtualPathProvider(new EmbeddedResourceVirtualPathProvider());
            var site = SetUpSites();

            // The screen is fetched before the initialization engine starts, so no page or file
            // event has yet been mirrored into the index.
            Title("Admin status screen while the index is empty");
            Console.WriteLine(Get("CmsStatus/Index", ""));

            // The engine finds the [InitializableModule] types in the add-on's assembly and starts
            // each one after its dependencies. The start pages published in SetUpSites were saved
            // before this point.
            var engine = new InitializationEngine(typeof(IndexingModule).Assembly);
            engine.Initialize();
            // Both file conventions are set after the module starts but before the first file
            // event, so every file written below is judged by them.
            FileIndexer.Instance.Conventions.ShouldIndexVPPConvention = new VisibleInFilemanagerVPPIndexingConvention();
            FileIndexer.Instance.Conventions.ForInstancesOf<UnifiedFile>().ShouldIndex(x => !x.Name.EndsWith(".tmp"));

            Title("Page events");
            // Category IDs follow their save order in SetUpSites (1 News, 2 Products), and so do
            // page type IDs (1 Start page, 2 Standard page, 3 Article). About us is therefore a
            // Standard page in News.
            var about = Publish(site, "About us", 2, "en", 1);
            // The clone keeps the English page's PageLink, so this publishes a Swedish language
            // branch of the same page, not a new page.
            Publish(Clone(about, "sv", "Om oss"));
            var news = Publish(site, "News article", 3, "en", 1, 2);
            var external = Publish(site, "External link", 2, "en");
            // 99 is not the ID of any saved page type, because only 1 to 3 were saved.
            Publish(site, "Legacy page", 99, "en");
            // Contact goes under the beta site's start page, so its SiteId differs from the pages
            // under alpha.
            var contact = Publish(new PageReference(Settings.All["beta"].PageStartId), "Contact", 2, "en");
            Publish(Clone(contact, "sv", "Kontakt"));
            var temporary = Publish(site, "Temporary", 2, "en");
            var obsolete = Publish(site, "Obsolete", 2, "en");
            // A writable clone of the published About us is saved with Save and CheckIn but not
            // Publish, which gives a new version carrying markup in its name.
            var saved = DataFactory.Instance.GetPage(about.PageLink).CreateWritableClone();
            saved.PageName = "About <b>us</b>";
            DataFactory.Instance.Save(saved, SaveAction.Save | SaveAction.CheckIn);
            // Moving News article under beta's start page carries the page over to the other site.
            DataFactory.Instance.Move(news.PageLink, new PageReference(Settings.All["beta"].PageStartId));
            // A page under the waste basket fails DefaultShouldIndexConvention, which walks the
            // parent chain looking for PageReference.WasteBasket.
            DataFactory.Instance.Move(temporary.PageLink, PageReference.WasteBasket);
            DataFactory.Instance.DeleteLanguageBranch(contact.PageLink, "sv");
            // The second argument asks for a permanent delete, unlike the move to the waste basket
            // two lines above.
            DataFactory.Instance.Delete(obsolete.PageLink, true);
            // The module handles events on a background queue, so the index is read only after a
            // fixed pause.
            Settle();
            PrintIndex();

            Title("File events");
            var global = (UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory("/Global/");
            var report = Write(global.CreateFile("report.txt"), "Quarterly report");
            Write(global.CreateFile("scratch.tmp"), "not indexed: .tmp files are filtered out");
            Write(((UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory("/Hidden/")).CreateFile("secret.txt"), "not indexed: provider hidden from the file manager");
            var archive = global.CreateSubdirectory("archive");
            // Each copy, move and directory delete below raises its own file event for the module
            // to mirror.
            report.CopyTo("/Global/archive/report-copy.txt");
            ((UnifiedFile)VirtualPathHandler.Instance.GetFile("/Global/archive/report-copy.txt")).MoveTo("/Global/archive/report-moved.txt");
            archive.CopyTo("/Global/archive2/");
            ((UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory("/Global/archive2/")).MoveTo("/Global/moved/");
            ((UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory("/Global/moved/")).Delete();
            // The Documents provider is a VirtualPathVersioningProvider, so its files can be cast
            // to VersioningFile and checked out and in.
            var manual = (VersioningFile)Write(((UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory("/Documents/")).CreateFile("manual.txt"), "Manual, first version");
            manual.CheckOut();
            Write(manual, "Manual, checked out draft (skipped while checked out)");
            manual.CheckIn("Second version");
            // The subfolder name 100 matches the PageFolderID that Publish gives About us.
            // UnifiedFileExtensions.GetPage finds the page by that folder ID, so the attachment
            // takes its roles and site from About us.
            var folder = (UnifiedDirectory)VirtualPathHandler.Instance.GetDirectory(VirtualPathHandler.PageDirectoryRootVirtualPath);
            Write(folder.CreateSubdirectory("100").CreateFile("attachment.txt"), "Attachment of About us");
            // The pause lets the module index gone.txt before the delete, so the delete has an
            // entry to remove.
            var gone = Write(global.CreateFile("gone.txt"), "deleted again");
            Settle();
            gone.Delete();
            PrintIndex();

            Title("Scheduled re-index job");
            // Execute returns its report with <br /> separators, which are turned into console
            // line breaks here.
            Console.WriteLine(new IndexingJob().Execute().Replace("<br />", Environment.NewLine));
            PrintIndex();

            Title("Search back");
            foreach (var language in new[] { "en", "sv" })
            {
                // The LanguageSelector keeps the result to one language branch, so en and sv are
                // counted separately.
                var pages = EPiSearchClient.Instance.Search<PageData>().CategoriesFacet().GetPagesResult(new LanguageSelector(language));
                Console.WriteLine("Pages [{0}], {1} matching: {2}", language, pages.TotalMatching, string.Join(", ", pages.Select(x => x.PageName)));
                Console.WriteLine("  Categories: {0}", string.Join(", ", pages.CategoriesFacet().Select(x => x.Category.Name + " " + x.Count)));
            }
            var files = EPiSearchClient.Instance.Search<UnifiedFile>().GetFilesResult();
            Console.WriteLine("Files, {0} matching: {1}", files.TotalMatching, string.Join(", ", files.Select(x => x.VirtualPath)));

            Title("Best bets");
            // The selector is parsed from the page reference's string form, the same text the
            // admin UI would store.
            var pageBet = new PageBestBetSelector().Parse(about.PageLink.ToString());
            Console.WriteLine("{0} -> {1}", pageBet.Description, Hits<PageData>(pageBet.GetTargetSelectionFilter()));
            var fileBet = new UnifiedFileBestBetSelector().Parse("/Documents/manual.txt");
            Console.WriteLine("{0} -> {1}", fileBet.Description, Hits<UnifiedFile>(fileBet.GetTargetSelectionFilter()));
            // gone.txt was deleted above. Parsing still gives a selector, but it has no target, so
            // GetTargetSelectionFilter returns null.
            var goneBet = new UnifiedFileBestBetSelector().Parse("/Global/gone.txt");
            Console.WriteLine("{0} -> {1}", goneBet.Description, goneBet.GetTargetSelectionFilter() == null ? "no filter: the file no longer exists" : "a filter");

            Title("Document details");
            Interpret<PageData>(new PageDataDocumentInterpreter());
            Interpret<UnifiedFile>(new UnifiedFileDocumentInterpreter());

            Title("Admin status screens");
            Console.WriteLine(Get("CmsStatus/Index", ""));
            Console.WriteLine(Get("CmsStatus/SiteDetails", "siteId=alpha"));

            Serve(port);
        }

        /// <summary>
        /// A null lease gives the remoting proxy held by Main an unlimited lifetime; without it the
        /// default lease could expire while Run is still serving.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Languages, page types, categories, two sites with start pages, and the file providers.</summary>
        private static PageReference SetUpSites()
        {
            // Languages, page types and categories must exist before any page refers to them by ID
            // or branch.
            new LanguageBranch("en").Save();
            new LanguageBranch("sv").Save();
            foreach (var name in new[] { "Start page", "Standard page", "Article" }) new PageType { Name = name }.Save();
            foreach (var name in new[] { "News", "Products" }) new Category(name).Save();
            foreach (var id in new[] { "alpha", "beta" })
            {
                // Each start page lies directly under the root page, and its generated ID becomes
                // that site's PageStartId.
                var start = Publish(PageReference.RootPage, id + " start", 1, "en");
                // Parent.SiteId is the site key that the status screens' siteId query (for example
                // siteId=alpha) selects.
                Settings.All[id] = new Settings { PageStartId = start.PageLink.ID, SiteDisplayName = id + " site", Parent = new SiteElement { SiteId = id } };
            }
            // Alpha is made the running site, so site lookups that use Settings.Instance resolve
            // to it.
            Settings.Instance = Settings.All["alpha"];

            // A fresh GUID folder under the temp path keeps files from earlier runs out of the
            // providers.
            var files = Path.Combine(Path.GetTempPath(), "jalrelix-example-" + Guid.NewGuid().ToString("N"));
            foreach (var provider in new VirtualPathUnifiedProvider[]
            {
                new VirtualPathUnifiedProvider("Global", "/Global/", Path.Combine(files, "Global"), true),
                new VirtualPathVersioningProvider("Documents", "/Documents/", Path.Combine(files, "Documents"), true),
                new VirtualPathUnifiedProvider("Hidden", "/Hidden/", Path.Combine(files, "Hidden"), false),
                new VirtualPathVersioningProvider("PageFiles", VirtualPathHandler.PageDirectoryRootVirtualPath, Path.Combine(files, "PageFiles"), false)
            })
            {
                VirtualPathHandler.Instance.VirtualPathProviders.Add(provider, provider.ProviderName);
            }
            return PageReference.StartPage;
        }

        private static PageData Publish(PageReference parent, string name, int pageTypeId, string language, params int[] categories)
        {
            // Every page gets an Everyone role entry with Read access, so pages and their page
            // files have at least one reading role.
            var page = new PageData { ParentLink = parent, PageName = name, PageTypeID = pageTypeId, LanguageBranch = language };
            page.Category.AddRange(categories);
            page.ACL.Add(new AccessControlEntry("Everyone", AccessLevel.Read, SecurityEntityType.Role));
            if (name == "About us") page.Property["PageFolderID"] = new PropertyData(100);
            if (name == "External link") page.LinkURL = "http://www.example.com/";
            return Publish(page);
        }

        private static PageData Publish(PageData page)
        {
            DataFactory.Instance.Save(page, SaveAction.Publish);
            Console.WriteLine("Published {0} [{1}] {2}", page.PageLink, page.LanguageBranch, page.PageName);
            return page;
        }

        private static PageData Clone(PageData page, string language, string name)
        {
            // The clone keeps the page's ID. LinkURL is cleared so the translation is not an
            // external link as well.
            var clone = page.CreateWritableClone();
            clone.LanguageBranch = language;
            clone.PageName = name;
            clone.LinkURL = null;
            return clone;
        }

        private static UnifiedFile Write(UnifiedFile file, string text)
        {
            // FileMode.Create truncates any existing content, so rewriting the checked-out manual
            // replaces its text.
            using (var writer = new StreamWriter(file.Open(FileMode.Create, FileAccess.Write)))
            {
                writer.Write(text);
            }
            return file;
        }

        /// <summary>Gives the module's background queue time to drain.</summary>
        private static void Settle()
        {
            // The pause is a fixed 1500 ms and does not wait for a signal from the queue.
            Thread.Sleep(1500);
        }

        private static void Title(string title)
        {
            Console.WriteLine();
            Console.WriteLine("== " + title);
        }

        private static void PrintIndex()
        {
            // Search<object> matches documents of every type. Take(100) caps the listing, and the
            // IDs are sorted so that runs compare line by line.
            var hits = EPiSearchClient.Instance.Search<object>().Take(100).GetResult().Hits;
            Console.WriteLine("Index holds {0}: {1}", hits.Count, string.Join(", ", hits.Select(x => x.Id).OrderBy(x => x)));
        }

        private static string Hits<T>(Jalrelix.Api.Querying.Filter filter)
        {
            return string.Join(", ", EPiSearchClient.Instance.Search<T>().Filter(filter).GetResult().Hits.Select(x => x.Id));
        }

        private static void Interpret<T>(IDocumentInterpreter interpreter)
        {
            // First throws when the index holds no hit of type T.
            var document = new IndexDocument(EPiSearchClient.Instance.Search<T>().Take(1).GetResult().Hits.First());
            interpreter.ExtendDocumentInformation(document);
            Console.WriteLine("{0} ({1}): {2}", document.Headline, document.DisplayType,
                string.Join("; ", document.ExtendedInformation.Select(x => x.Name + " = " + x.Value)));
        }

        private static string Get(string page, string query)
        {
            var writer = new StringWriter();
            // SimpleWorkerRequest runs the request inside this application domain and writes the
            // response into the StringWriter. The page path has no leading slash and the query has
            // no '?'.
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, writer));
            return writer.ToString();
        }

        private static void Serve(int port)
        {
            var listener = new HttpListener();
            // The prefix binds to the loopback address only.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Title("Serving http://127.0.0.1:" + port + "/CmsStatus/Index and /CmsStatus/SiteDetails?siteId=alpha; Ctrl+C stops");
            while (true)
            {
                var context = listener.GetContext();
                // The leading slash and '?' are stripped to match the forms that Get and
                // SimpleWorkerRequest expect.
                var body = System.Text.Encoding.UTF8.GetBytes(Get(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?')));
                // Only paths ending in .js get a script type; everything else is sent as UTF-8
                // HTML.
                context.Response.ContentType = context.Request.Url.AbsolutePath.EndsWith(".js") ? "text/javascript" : "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// The CMS admin UI's part: serves the add-on's embedded resources and runs the admin
    /// controllers (/CmsStatus/Index) for a signed-in administrator.
    /// </summary>
    public class AdminHandler : IHttpHandler
    {
        public bool IsReusable
        {
            // The handler has no fields, so one instance can serve every request.
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Paths under /Jalrelix/ are streamed straight from the virtual path provider; no
            // content type is set here.
            if (context.Request.Path.StartsWith("/Jalrelix/"))
            {
                var file = HostingEnvironment.VirtualPathProvider.GetFile(context.Request.Path);
                using (var stream = file.Open())
                {
                    stream.CopyTo(context.Response.OutputStream);
                }
                return;
            }

            // Each controller request runs as a principal named admin in the WebAdmins role.
            context.User = new GenericPrincipal(new GenericIdentity("admin"), new[] { "WebAdmins" });
            // "CmsStatus/SiteDetails" gives controller CmsStatus and action SiteDetails; a path
            // such as "CmsStatus" with one segment falls back to action Index.
            var segments = context.Request.Path.Trim('/').Split('/');
            var routeData = new RouteData();
            routeData.Values["controller"] = segments[0];
            routeData.Values["action"] = segments.Length > 1 ? segments[1] : "Index";
            var requestContext = new RequestContext(new HttpContextWrapper(context), routeData);
            // MVC's current controller factory maps the name "CmsStatus" to its controller type.
            // Execute runs the action and writes the result into the response.
            var controller = ControllerBuilder.Current.GetControllerFactory().CreateController(requestContext, segments[0]);
            controller.Execute(requestContext);
        }
    }
}
