/*
 * The admin status screens (J12): counts from the index per page type and language, for all sites
 * and for one, and the error view when the index has no pages.
 */
using System;
using System.Linq;
using EPiServer.Core;
using Jalrelix.EPiServer.Cms.UI.Controllers;
using Jalrelix.EPiServer.Cms.UI.Models;
using Jalrelix.EPiServer.UI.Models;
using NUnit.Framework;
using static Jalrelix.EPiServer.Cms.Tests.Cms;

namespace Jalrelix.EPiServer.Cms.Tests
{
    /// <summary>
    /// Checks both status actions against the shared index. The first test publishes a page with an
    /// unknown type id and a page translated to Swedish, then drains the page queue so both are
    /// indexed. It compares the Index and SiteDetails models with the total hit count read straight
    /// from the search client. The second test empties the page index and expects the component
    /// error view instead.
    /// </summary>
    public class AdminTests
    {
        [Test]
        public void StatusScreensCountIndexedPagesPerTypeAndLanguage()
        {
            // Type id 99 is not among the page types saved in setup, so the per-type counts are
            // expected to list it under a missing-type label with exactly one page.
            var legacy = Publish(Unique("Legacy"), type: 99);
            Translate(Publish(Unique("Translated")), "sv");
            DrainPageQueue();
            // Take(0) fetches only the total, not any hits. Every count below is compared with
            // this figure rather than a fixed number, because all tests share one index.
            var total = EPiSearchClient.Instance.Search<PageData>().Take(0).GetResult().TotalMatching;

            var index = new CmsStatusController().Index();
            var details = new CmsStatusController().SiteDetails("test");

            Assert.That(index.ViewName, Is.EqualTo("~/Jalrelix/Jalrelix.EPiServer.Cms.dll/Jalrelix.EPiServer.Cms.UI.Views.CmsStatus.Index.ascx"));
            var model = (CmsStatusModel)index.ViewData.Model;
            Assert.That(model.Sites.Single().SiteId, Is.EqualTo("test"));
            Assert.That(model.Sites.Single().IsCurrentSite, Is.True);
            Assert.That(model.Counts.PageCount, Is.EqualTo(total));
            Assert.That(model.Counts.PagesPageTypeCounts, Does.Contain(Tuple.Create("Missing page type (ID 99)", 1)));
            Assert.That(model.Counts.PagesPageTypeCounts.Sum(x => x.Item2), Is.EqualTo(total));
            Assert.That(model.Counts.PagesLanguageBranchCounts.Select(x => x.Item1), Is.EquivalentTo(new[] { "en", "sv" }));
            var site = (SiteStatusModel)details.ViewData.Model;
            Assert.That(details.ViewName, Does.EndWith("CmsStatus.SiteDetails.ascx"));
            Assert.That(site.SiteName, Is.EqualTo("Test site"));
            Assert.That(site.PageCount, Is.EqualTo(total));
            // A site id that is not in Settings.All is expected to throw rather than return an
            // empty model.
            Assert.Throws<InvalidOperationException>(() => new CmsStatusController().SiteDetails("unknown"));
        }

        [Test]
        public void StatusScreenShowsTheErrorViewWhenNoPagesAreIndexed()
        {
            DrainPageQueue();
            // Deleting every page document stamped before tomorrow clears all pages, which is the
            // empty case the error view handles.
            EPiSearchClient.Instance.Delete<PageData>(x => Filters.Before(x.GetTimestamp(), DateTime.Now.AddDays(1)));

            var index = new CmsStatusController().Index();

            Assert.That(index.ViewName, Is.EqualTo("~/Jalrelix/Jalrelix.EPiServer.dll/Jalrelix.EPiServer.UI.Views.IndexOverview.ComponentError.ascx"));
            Assert.That(((ErrorModel)index.ViewData.Model).Exception, Is.InstanceOf<ServiceException>());
        }
    }
}
