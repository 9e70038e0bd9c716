/*
 * The scheduled re-index job (J4): pages then files, stale entries removed, errors collected in
 * the report, one run at a time, and Stop at a batch boundary.
 */
using System;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Web.Hosting;
using Jalrelix.EPiServer.Cms.Conventions;
using Jalrelix.EPiServer.Cms.Job;
using NUnit.Framework;
using static Jalrelix.EPiServer.Cms.Tests.Cms;

namespace Jalrelix.EPiServer.Cms.Tests
{
    /// <summary>
    /// Runs IndexingJob against the shared index and reads its HTML report. The page section
    /// precedes the file section, each ends with a completed or stopped line, and error counts
    /// appear inline. Tests that swap the page indexer's conventions or batch size restore them in
    /// finally, because the indexer instance is shared by every test.
    /// </summary>
    public class JobTests
    {
        [Test]
        public void ExecuteReindexesPagesThenFilesAndRemovesStaleEntries()
        {
            UnifiedFile pageFile;
            var page = PublishWithFile(Unique("Page"), out pageFile);
            // This page is never saved in the CMS, only put straight into the index. The job must
            // therefore remove it as stale.
            var stale = new PageData { PageLink = new PageReference(99999), PageGuid = Guid.NewGuid(), LanguageBranch = "en" };
            EPiSearchClient.Instance.Index(stale);

            var report = new IndexingJob().Execute();

            // Each section starts with the indexer name in brackets, and lines are separated by
            // "<br />".
            Assert.That(report, Does.Contain("[Page]: Reindexing completed.<br />").And.Contain("[File]: Reindexing completed."));
            Assert.That(report.IndexOf("[Page]"), Is.LessThan(report.IndexOf("[File]")));
            Assert.That(Indexed(PageId(page)) && Indexed(FileId(pageFile.VirtualPath)), Is.True);
            Assert.That(Indexed(PageId(stale)), Is.False);
        }

        [Test]
        public void ReIndexSkipsExternalLinksAndReportsPagesWhoseRuleFails()
        {
            var external = new PageData { ParentLink = Start.PageLink, PageName = Unique("External"), PageTypeID = 2, LanguageBranch = "en", LinkURL = "http://www.example.com/" };
            // Saved but not published, and carrying a LinkURL to an outside address. The job is
            // expected to leave it out of the index.
            global::EPiServer.DataFactory.Instance.Save(external, global::EPiServer.DataAccess.SaveAction.Save);
            var failing = Publish(Unique("Failing"));
            DrainPageQueue();
            var conventions = PageIndexer.Instance.Conventions;
            // FailFor throws for one page only. The report must name that page by its PageLink and
            // count one page error, while the file section stays free of page filtering errors.
            PageIndexer.Instance.Conventions = new DefaultPageIndexerConventions { ShouldIndexConvention = new FailFor(failing) };
            try
            {
                var report = new IndexingJob().Execute();

                Assert.That(report, Does.Contain("An error occured while filtering Page: " + failing.PageLink).And.Contain("Number of page errors: 1"));
                Assert.That(report.Substring(report.IndexOf("[File]:")), Does.Not.Contain("filtering Page"));
                Assert.That(Indexed(PageId(external)) || Indexed(PageId(failing)), Is.False);
            }
            finally
            {
                PageIndexer.Instance.Conventions = conventions;
            }
        }

        [Test]
        public void ASecondRunWhileOneRunsFails()
        {
            var job = new IndexingJob();
            Exception second = null;
            var asked = false;
            // The asked flag limits this handler to the first status change. The handler starts a
            // second job on another thread and waits for it. Wait wraps the failure in
            // AggregateException, and the inner ApplicationException is what the assertion checks.
            job.StatusChanged += (sender, e) =>
            {
                if (asked) return;
                asked = true;
                try { Task.Run(() => new IndexingJob().Execute()).Wait(); }
                catch (AggregateException ex) { second = ex.InnerException; }
            };

            job.Execute();

            Assert.That(second, Is.InstanceOf<ApplicationException>());
            // Once the first run has ended, a fresh run completes, so the single-run hold is
            // released.
            Assert.That(new IndexingJob().Execute(), Does.Contain("Reindexing completed"));
        }

        [Test]
        public void StopEndsTheRunAtTheNextBatch()
        {
            Publish(Unique("Page"));
            Publish(Unique("Page"));
            var job = new IndexingJob();
            // Stop is requested on every status change. With a batch size of 1, the page pass ends
            // after one page and the file pass also reports stopped.
            job.StatusChanged += (sender, e) => job.Stop();
            PageIndexer.Instance.PageBatchSize = 1;
            try
            {
                var report = job.Execute();

                Assert.That(report, Does.Contain("[Page]: Reindexing stopped.").And.Contain("Number of pages indexed: 1<br />"));
                Assert.That(report, Does.Contain("[File]: Reindexing stopped."));
            }
            finally
            {
                // Puts the batch size back to 100 for the tests that follow.
                PageIndexer.Instance.PageBatchSize = 100;
            }
        }

        /// <summary>
        /// Reuses the default rule through the explicit interface method. It throws only for the
        /// page whose id matches the one given, and every other page gets the default answer.
        /// </summary>
        private class FailFor : DefaultShouldIndexConvention, IShouldIndexConvention
        {
            private readonly PageData page;

            public FailFor(PageData page) { this.page = page; }

            bool? IShouldIndexConvention.ShouldIndex(PageData candidate)
            {
                if (candidate.PageLink.ID == page.PageLink.ID) throw new InvalidOperationException("broken rule");
                return ShouldIndex(candidate);
            }
        }
    }
}
