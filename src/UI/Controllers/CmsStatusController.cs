/*
 * Gives admins partial views of indexed page counts, for all sites together and for each site.
 * Each action runs a search that returns no hits (Take(0)). It asks only for the total, a
 * page-type histogram and a language terms facet, and PopulateCounts copies these into the model.
 * GetSites reads the site list from EPiServer settings and is used both to list sites and to check
 * a requested site id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Jalrelix.EPiServer.UI;
using Jalrelix.EPiServer.UI.Models;
using Jalrelix.EPiServer.Cms.UI.Models;

namespace Jalrelix.EPiServer.Cms.UI.Controllers
{
    [EmbeddedJavascriptResource("Jalrelix.EPiServer.Cms.UI.Scripts.jalrelix-cms.js")]
    [Authorize(Roles = "WebAdmins, Administrators, SearchAdmins")]
    public class CmsStatusController : Controller, IIndexOverviewModule
    {
        public PartialViewResult Index()
        {
            var cmsModel = new CmsStatusModel();

            cmsModel.Sites.AddRange(GetSites());

            SearchResults<PageData> pageSummary;
            // A ServiceException here shows an error view instead of counts, for example when no
            // pages are indexed yet.
            try
            {
                // A histogram interval of 1 gives each page type id its own bucket.
                pageSummary =
                    EPiSearchClient.Instance.Search<PageData>().HistogramFacetFor(x => x.PageTypeID, 1).TermsFacetFor(x => x.LanguageBranch).Take(0).GetResult();
            }
            catch (Jalrelix.ServiceException ex)
            {
                var error = new ErrorModel("Unable to load CMS details", @"<p>This is natural if no pages have been indexed and will correct it self when the index contains pages.</p>", ex);
                return PartialView("~/Jalrelix/Jalrelix.EPiServer.dll/Jalrelix.EPiServer.UI.Views.IndexOverview.ComponentError.ascx", error);
            }

            PopulateCounts(pageSummary, cmsModel.Counts);

            return PartialView("~/Jalrelix/Jalrelix.EPiServer.Cms.dll/Jalrelix.EPiServer.Cms.UI.Views.CmsStatus.Index.ascx", cmsModel);
        }

        public PartialViewResult SiteDetails(string siteId)
        {
            // Single throws if the id matches no configured site or more than one.
            var site = GetSites().Single(x => x.SiteId == siteId);
            var siteModel = new SiteStatusModel { SiteId = siteId, SiteName = site.Name, SiteStartpageId = site.StartpageId };

            var pageSummary = EPiSearchClient.Instance.Search<PageData>().Filter(x => x.SiteId().Match(siteId)).HistogramFacetFor(x => x.PageTypeID, 1).TermsFacetFor(x => x.LanguageBranch).Take(0).GetResult();

            PopulateCounts(pageSummary, siteModel);

            return PartialView("~/Jalrelix/Jalrelix.EPiServer.Cms.dll/Jalrelix.EPiServer.Cms.UI.Views.CmsStatus.SiteDetails.ascx", siteModel);
        }

        private static void PopulateCounts(SearchResults<PageData> pages, SiteStatusModel siteStatus)
        {
            siteStatus.PageCount = pages.TotalMatching;

            foreach (var pageType in pages.HistogramFacetFor(x => x.PageTypeID).Entries)
            {
                // Ids with no loaded page type still appear, for example "Missing page type (ID
                // 17)".
                var pageTypeName = String.Format("Missing page type (ID {0})", pageType.Key);
                var foundType = PageType.Load(pageType.Key);
                if(foundType != null)
                {
                    pageTypeName = foundType.Name;
                }
                siteStatus.PagesPageTypeCounts.Add(new Tuple<string, int>(pageTypeName, pageType.Count));
            }

            siteStatus.PagesLanguageBranchCounts.AddRange(pages.TermsFacetFor(x => x.LanguageBranch).Select(x => new Tuple<string, int>(x.Term, x.Count)));
        }

        public IEnumerable<SiteModel> GetSites()
        {

            // Each settings entry is keyed by site id.
            foreach (var item in Settings.All.Select(x => new { SiteId = x.Key, StartPageId = x.Value.PageStartId, Name = x.Value.SiteDisplayName }))
            {
                var sitemodel = new SiteModel
                {
                    Name = item.Name,
                    SiteId = item.SiteId,
                    StartpageId = item.StartPageId
                };

                // A site is marked current when its start page id equals the current start page
                // id, so sites that share a start page would all be marked.
                if (item.StartPageId == PageReference.StartPage.ID)
                {
                    sitemodel.IsCurrentSite = true;
                }

                yield return sitemodel;
            }
        }
    }
}
