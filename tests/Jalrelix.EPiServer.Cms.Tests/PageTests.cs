/*
 * Page jobs: page events mirrored by the module (J1), the invisible queue (J3), the page indexer
 * API (J5) and the default page conventions (J8).
 */
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web.Hosting;
using Jalrelix.EPiServer.Cms.Conventions;
using NUnit.Framework;
using static Jalrelix.EPiServer.Cms.Tests.Cms;

namespace Jalrelix.EPiServer.Cms.Tests
{
    /// <summary>
    /// Drives page events through DataFactory and checks the index by per-language document id.
    /// Publish and translate are followed by Eventually because queued pages are indexed in the
    /// background. Deletes, language deletes and moves to the waste basket are checked immediately,
    /// since a delete drains the queue first. Other tests call PageIndexer directly for single and
    /// batch indexing, page files, refusal of non-page files, indexing a subtree, the default
    /// waste-basket rules, and walking related pages with a swapped-in convention.
    /// </summary>
    public class PageTests
    {
        [Test]
        public void PublishedPageIsIndexedPerLanguageAndDeleteRemovesEveryLanguage()
        {
            var page = Publish(Unique("Page"));
            Translate(page, "sv");
            Eventually(() => Indexed(PageId(page)) && Indexed(PageId(page, "sv")));

            // One delete must remove both the "en" and "sv" documents, checked without waiting.
            DataFactory.Instance.Delete(page.PageLink, true);

            Assert.That(Indexed(PageId(page)) || Indexed(PageId(page, "sv")), Is.False);
        }

        [Test]
        public void DeletingOneLanguageAndMovingToTheWasteBasketRemoveWhatNoLongerBelongs()
        {
            var page = Publish(Unique("Page"));
            Translate(page, "sv");
            Eventually(() => Indexed(PageId(page)) && Indexed(PageId(page, "sv")));

            // Only the Swedish branch is deleted, so its document goes while the English one must
            // stay.
            DataFactory.Instance.DeleteLanguageBranch(page.PageLink, "sv");
            Assert.That(Indexed(PageId(page, "sv")), Is.False);
            Assert.That(Indexed(PageId(page)), Is.True);

            // A move into the waste basket removes the page from the index without a delete.
            DataFactory.Instance.Move(page.PageLink, PageReference.WasteBasket);
            Assert.That(Indexed(PageId(page)), Is.False);
        }

        [Test]
        public void MovingOutOfTheWasteBasketIndexesThePageAgain()
        {
            // Published straight under the waste basket, so it starts outside the index. Moving it
            // under Start must bring it in.
            var page = Publish(Unique("Binned"), PageReference.WasteBasket);

            DataFactory.Instance.Move(page.PageLink, Start.PageLink);

            Eventually(() => Indexed(PageId(page)));
        }

        [Test]
        public void QueuedPagesAreIndexedBeforeADeleteReturns()
        {
            // Invisible must be on for publishes to be queued. The delete below must then index
            // all five queued pages before returning.
            Assert.That(PageIndexer.Instance.Invisible, Is.True);
            var queued = Enumerable.Range(0, 5).Select(x => Publish(Unique("Queued"))).ToList();
            var deleted = Publish(Unique("Deleted"));

            DataFactory.Instance.Delete(deleted.PageLink, true);

            Assert.That(queued.All(x => Indexed(PageId(x))), Is.True);
            Assert.That(Indexed(PageId(deleted)), Is.False);
        }

        [Test]
        public void DeletingAPageTheIndexDoesNotHoldIsLoggedNotThrown()
        {
            // The page was never indexed because it sits in the waste basket, so the delete must
            // complete without throwing.
            var page = Publish(Unique("Page"), PageReference.WasteBasket);

            Assert.DoesNotThrow(() => DataFactory.Instance.Delete(page.PageLink, true));
        }

        [Test]
        public void IndexSendsThePageWithItsPageFilesUnderItsProviderGuidAndLanguageId()
        {
            UnifiedFile file;
            var page = PublishWithFile(Unique("WithFile"), out file);

            // Reloaded in "en" so the result id matches PageId with its default language.
            var result = PageIndexer.Instance.Index(DataFactory.Instance.GetPage(page.PageLink, new LanguageSelector("en")));

            Assert.That(result.Id, Is.EqualTo(PageId(page)));
            Assert.That(Indexed(FileId(file.VirtualPath)), Is.True);
        }

        [Test]
        public void IndexWithoutPageFilesLeavesThemOutAndFilteringRemovesWasteBasketPages()
        {
            UnifiedFile file;
            var page = PublishWithFile(Unique("WithFile"), out file);
            DrainPageQueue();
            EPiSearchClient.Instance.Delete(typeof(UnifiedFile), FileId(file.VirtualPath));

            // With IndexPageFiles set to false, the page is indexed but its file stays out.
            PageIndexer.Instance.Index(new[] { page }, new IndexOptions { IndexPageFiles = false });
            Assert.That(Indexed(FileId(file.VirtualPath)), Is.False);

            var binned = Publish(Unique("Binned"), PageReference.WasteBasket);
            // The binned page is forced into the index first. Batch indexing then yields no items,
            // the single call returns null, and the entry is removed.
            EPiSearchClient.Instance.Index(binned);
            Assert.That(PageIndexer.Instance.Index(new[] { binned }).Items, Is.Empty);
            Assert.That(PageIndexer.Instance.Index(binned), Is.Null);
            Assert.That(Indexed(PageId(binned)), Is.False);
        }

        [Test]
        public void PageIndexerRefusesFilesOutsidePageFolders()
        {
            var file = Write("/Global/" + Unique("file") + ".txt");

            Assert.Throws<PageIndexerException>(() => PageIndexer.Instance.Index(file));
            Assert.Throws<PageIndexerException>(() => PageIndexer.Instance.Index(new[] { file }));
            Assert.That(PageIndexer.Instance.ShouldIndex(file), Is.False);
        }

        [Test]
        public void IndexFromTakesTheDescendantsInEveryLanguage()
        {
            var parent = Publish(Unique("Parent"));
            var child = Publish(Unique("Child"), parent.PageLink);
            Translate(child, "sv");

            // The true argument takes descendants as well. Checked as a superset, so extra items
            // in the result do not fail the test.
            var result = PageIndexer.Instance.IndexFrom(parent.PageLink, true);

            Assert.That(result.Items.Select(x => x.Id), Is.SupersetOf(new[] { PageId(parent), PageId(child), PageId(child, "sv") }));
        }

        [Test]
        public void DefaultConventionsKeepWasteBasketPagesOutAndRelateNothing()
        {
            var conventions = new DefaultPageIndexerConventions();
            var page = Publish(Unique("Page"));
            var binned = Publish(Unique("Binned"), PageReference.WasteBasket);
            var belowBinned = Publish(Unique("BelowBinned"), binned.PageLink);

            Assert.That(conventions.ShouldIndexConvention.ShouldIndex(page), Is.True);
            Assert.That(conventions.ShouldIndexConvention.ShouldIndex(binned), Is.False);
            Assert.That(conventions.ShouldIndexConvention.ShouldIndex(belowBinned), Is.False);
            // The waste basket page itself is refused too, not just pages below it.
            Assert.That(conventions.ShouldIndexConvention.ShouldIndex(DataFactory.Instance.GetPage(PageReference.WasteBasket)), Is.False);
            Assert.That(conventions.RelatedPagesConvention.RelatedPages(page), Is.Empty);
        }

        [Test]
        public void RelatedPagesTreeFollowsRelationsOnceEach()
        {
            var a = Publish(Unique("A"));
            var b = Publish(Unique("B"));
            var original = PageIndexer.Instance.Conventions.RelatedPagesConvention;
            // Related maps a to b and every other page to a, so a and b point at each other. The
            // tree is expected to list b then a and stop, visiting each page once despite the
            // cycle.
            PageIndexer.Instance.Conventions.RelatedPagesConvention = new Related(a, b);
            try
            {
                Assert.That(PageIndexer.Instance.RelatedPagesTree(a).Select(x => x.PageName), Is.EqualTo(new[] { b.PageName, a.PageName }));
            }
            finally
            {
                PageIndexer.Instance.Conventions.RelatedPagesConvention = original;
            }
        }

        private class Related : IRelatedPagesConvention
        {
            private readonly PageData a, b;

            public Related(PageData a, PageData b)
            {
                this.a = a;
                this.b = b;
            }

            public System.Collections.Generic.IEnumerable<PageData> RelatedPages(PageData page)
            {
                // Returns b for the page whose id is a's, and a for any other page.
                return new[] { page.PageLink.ID == a.PageLink.ID ? b : a };
            }
        }
    }
}
