/*
 * Lets editors pick a single CMS page as a best-bet target for promoted search results. Parse
 * builds a new selector from the input text, Description gives its label, and
 * GetTargetSelectionFilter gives the index filter that matches that page. PageLink is the only
 * state. Both Description and GetTargetSelectionFilter load the page from DataFactory each time
 * they run, so the referenced page has to exist when they are called.
 */
using System.ComponentModel.Composition;
using EPiServer;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using Jalrelix.Api.Querying;
using Jalrelix.Api.Querying.Filters;
using Jalrelix.EPiServer.BestBets;
using Jalrelix.EPiServer.UI;

namespace Jalrelix.EPiServer.Cms
{
    /// <summary>
    /// Page selector for best bets
    /// </summary>
    [EmbeddedJavascriptResource("Jalrelix.EPiServer.Cms.UI.Scripts.jalrelix-cms.js")]
    [BestBetTarget("Jalrelix.Cms.pagePicker", DisplayName = "Page", SortOrder = 100)]
    public class PageBestBetSelector : IBestBetSelector, IDynamicData
    {
        public PageReference PageLink { get; set; }

        Identity IDynamicData.Id { get; set; }

        /// <summary>
        /// Returns a fresh selector and leaves this instance unchanged, so one instance can act as
        /// a parser for many inputs.
        /// </summary>
        public IBestBetSelector Parse(string input)
        {
            PageReference pageLink = PageReference.Parse(input);
            return new PageBestBetSelector { PageLink = pageLink };
        }

        public string Description
        {
            get
            {
                // The label is the page name followed by the raw reference, such as "About (42)".
                PageData page = DataFactory.Instance.GetPage(PageLink);
                return string.Format("{0} ({1})", page.PageName, PageLink);
            }
        }

        public Filter GetTargetSelectionFilter()
        {
            // Matches by the page's index id, so the same id has to be used when pages are
            // indexed.
            return new IdsFilter(new[] { DataFactory.Instance.GetPage(PageLink).GetIndexId() });
        }
    }
}
