/*
 * What is stored and found again: the serialization rules (J9), search back to pages and files
 * (J10), the category facet (J11), best bets (J13), document details (J14) and the small helpers
 * (J15).
 */
using System.Linq;
using EPiServer.Core;
using EPiServer.Web.Hosting;
using Jalrelix.Api;
using Jalrelix.EPiServer.Cms.UI;
using Jalrelix.EPiServer.UI;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using static Jalrelix.EPiServer.Cms.Tests.Cms;

namespace Jalrelix.EPiServer.Cms.Tests
{
    /// <summary>
    /// Each test creates its own uniquely named page or file, so tests do not see each other's
    /// content in the shared index. Each test waits on its Eventually condition before reading
    /// hits, because the assertions need the new document to be searchable first.
    /// </summary>
    public class SearchTests
    {
        [Test]
        public void PagesAreStoredByTheCmsConventions()
        {
            var page = Publish("<b>Bold</b> " + Unique("name"));
            Eventually(() => Indexed(PageId(page)));

            var document = Hit(PageId(page)).Document;

            // The page was published with bold markup around the first word, and the stored name
            // is expected to begin with plain text, so the tags must be removed before storing.
            Assert.That(document["PageName"].ToString(), Does.StartWith("Bold name"));
            Assert.That(document["PageLink"]["ID"].Value<int>(), Is.EqualTo(page.PageLink.ID));
            Assert.That(document["RolesWithReadAccess"].Values<string>(), Is.EqualTo(new[] { "Everyone" }));
            Assert.That(document["SiteId"].ToString(), Is.EqualTo("test"));
            // GetTimestamp must be stored as a JSON date token, not as a string. The interpreter
            // test further down treats a document without it as incomplete.
            Assert.That(document["GetTimestamp"].Type, Is.EqualTo(JTokenType.Date));
            // These names are page internals such as access lists and editing state, and none of
            // them may become document fields. The check on the nested PageLink object applies the
            // same rule one level down.
            Assert.That(document.Properties().Select(x => x.Name), Has.None.AnyOf("ACL", "Property", "IsReadOnly", "IsModified"));
            Assert.That(((JObject)document["PageLink"]).Properties().Select(x => x.Name), Has.None.EqualTo("IsReadOnly"));
        }

        [Test]
        public void FilesAreStoredWithContentAndProviderName()
        {
            var file = Write("/Global/" + Unique("stored") + ".txt", "hello");
            Eventually(() => Indexed(FileId(file.VirtualPath)));

            var document = Hit(FileId(file.VirtualPath)).Document;

            // The expected value is a fixed string tied to the content "hello" written when the
            // file was created, so changing either breaks this assertion.
            Assert.That(document["Attachment"].ToString(), Is.EqualTo("aGVsbG8="));
            Assert.That(document["Provider.ProviderName"].ToString(), Is.EqualTo("Global"));
            Assert.That(document["VirtualPath"].ToString(), Is.EqualTo(file.VirtualPath));
            Assert.That(document.Properties().Select(x => x.Name), Has.None.AnyOf("LocalPath", "Provider", "Parent", "BypassAccessCheck"));
        }

        [Test]
        public void PagesResultHoldsTheLivePagesOfOneLanguageWithTheirCategories()
        {
            var page = Publish(Unique("Categorized"), categories: new[] { 1, 999 });
            Translate(page, "sv");
            // Both language versions must be indexed first. Otherwise the single sv hit could come
            // from an index that lacks the translation.
            Eventually(() => Indexed(PageId(page)) && Indexed(PageId(page, "sv")));

            var result = EPiSearchClient.Instance.Search<PageData>().Filter(x => x.PageName.Match(page.PageName)).CategoriesFacet()
                .GetPagesResult(new global::EPiServer.Core.LanguageSelector("sv"));

            // The name filter alone fits both language versions, so a total of one shows that the
            // LanguageSelector narrows the hits to sv.
            Assert.That(result.TotalMatching, Is.EqualTo(1));
            Assert.That(result.Single().LanguageBranch, Is.EqualTo("sv"));
            // Category 999 was assigned but does not appear. Only category 1 is reported, by its
            // name News, with a count of one for the one hit.
            Assert.That(result.CategoriesFacet().Select(x => x.Category.Name + " " + x.Count), Is.EqualTo(new[] { "News 1" }));
        }

        [Test]
        public void FilesResultHoldsTheFilesOfTheHits()
        {
            var file = Write("/Documents/" + Unique("found") + ".txt");
            Eventually(() => Indexed(FileId(file.VirtualPath)));

            var result = EPiSearchClient.Instance.Search<UnifiedFile>().Filter(x => x.VirtualPath.Match(file.VirtualPath)).GetFilesResult();

            Assert.That(result.TotalMatching, Is.EqualTo(1));
            // The hit is turned back into a file object of type VersioningFile for a path under
            // /Documents/, not merely into the indexed fields.
            Assert.That(result.Single(), Is.InstanceOf<VersioningFile>().And.Property("VirtualPath").EqualTo(file.VirtualPath));
        }

        [Test]
        public void BestBetFiltersMatchExactlyTheChosenPageOrFile()
        {
            var page = Publish(Unique("Promoted"));
            var file = Write("/Global/" + Unique("promoted") + ".txt");
            Eventually(() => Indexed(PageId(page)) && Indexed(FileId(file.VirtualPath)));

            // The page selector parses the page link's string form. The file selector parses the
            // file's virtual path.
            var pageBet = new PageBestBetSelector().Parse(page.PageLink.ToString());
            var fileBet = new UnifiedFileBestBetSelector().Parse(file.VirtualPath);

            // The description joins the page name with the link in parentheses, for example
            // "Promoted... (42)" for page 42.
            Assert.That(pageBet.Description, Is.EqualTo(page.PageName + " (" + page.PageLink + ")"));
            Assert.That(EPiSearchClient.Instance.Search<PageData>().Filter(pageBet.GetTargetSelectionFilter()).GetResult().Hits.Select(x => x.Id), Is.EqualTo(new[] { PageId(page) }));
            Assert.That(EPiSearchClient.Instance.Search<UnifiedFile>().Filter(fileBet.GetTargetSelectionFilter()).GetResult().Hits.Select(x => x.Id), Is.EqualTo(new[] { FileId(file.VirtualPath) }));
            // A path that names no file gives no filter at all (null), rather than a filter that
            // matches nothing.
            Assert.That(new UnifiedFileBestBetSelector().Parse("/Global/no-such-file.txt").GetTargetSelectionFilter(), Is.Null);
        }

        [Test]
        public void InterpretersDescribeIndexedDocumentsAndLeaveIncompleteOnesAlone()
        {
            var page = Publish(Unique("Described"));
            var file = Write("/Global/" + Unique("described") + ".txt");
            Eventually(() => Indexed(PageId(page)) && Indexed(FileId(file.VirtualPath)));
            var pageDocument = new IndexDocument(Hit(PageId(page)));
            var fileDocument = new IndexDocument(Hit(FileId(file.VirtualPath)));

            new PageDataDocumentInterpreter().ExtendDocumentInformation(pageDocument);
            new UnifiedFileDocumentInterpreter().ExtendDocumentInformation(fileDocument);

            Assert.That(pageDocument.Headline, Is.EqualTo(page.PageName));
            Assert.That(pageDocument.DisplayType, Is.EqualTo("Standard page"));
            // The Indexed value is a time that differs on every run, so only its name is compared.
            // Is.EqualTo also checks the order of the four entries.
            Assert.That(pageDocument.ExtendedInformation.Select(x => x.Name + "=" + (x.Name == "Indexed" ? "" : x.Value)),
                Is.EqualTo(new[] { "Page name=" + page.PageName, "Page type name=Standard page", "Indexed=", "Page ID=" + page.PageLink.ID }));
            Assert.That(fileDocument.Headline, Is.EqualTo(file.VirtualPath));
            // A file gets two extended entries. Its headline is the virtual path, not a name.
            Assert.That(fileDocument.ExtendedInformation.Count, Is.EqualTo(2));

            // Each pass fetches the hit again and removes one field from it before wrapping it.
            foreach (var field in new[] { "PageTypeName", "GetTimestamp" })
            {
                var hit = Hit(PageId(page));
                hit.Document.Remove(field);
                var incomplete = new IndexDocument(hit);
                new PageDataDocumentInterpreter().ExtendDocumentInformation(incomplete);
                // Without that field the interpreter changes nothing: the headline stays the hit
                // id and no extended entries are added.
                Assert.That(incomplete.Headline, Is.EqualTo(hit.Id));
                Assert.That(incomplete.ExtendedInformation, Is.Empty);
            }
        }

        [Test]
        public void HelpersDoWhatTheirCommentsSay()
        {
            // Work id 7 must not appear in the text, so the result equals the string of a
            // reference built from the id 42 alone.
            Assert.That(new PageReference(42, 7, null).ToStringIgnoringWorkId(), Is.EqualTo(new PageReference(42).ToString()));
            Assert.That("http://www.example.com/page".IsAbsoluteUrl(), Is.True);
            // Root-relative paths, bare relative paths and null all count as not absolute.
            Assert.That("/about/".IsAbsoluteUrl() || "about".IsAbsoluteUrl() || ((string)null).IsAbsoluteUrl(), Is.False);

            var result = new BulkResult { Took = 2 };
            // Append adds the Took values, 2 + 3 = 5, and takes over the appended items even
            // though the first result had no Items set.
            result.Append(new BulkResult { Items = new[] { new BulkResultItem { Ok = true } }, Took = 3 });
            Assert.That(result.Items.Count(), Is.EqualTo(1));
            Assert.That(result.Took, Is.EqualTo(5));
        }
    }
}
