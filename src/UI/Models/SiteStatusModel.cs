/*
 * Index counts for one site, or for all sites when no site is named: the number of indexed pages
 * and those pages counted per page type name and per language branch.
 */
using System;
using System.Collections.Generic;

namespace Jalrelix.EPiServer.Cms.UI.Models
{
    public class SiteStatusModel
    {
        public SiteStatusModel()
        {
            PagesPageTypeCounts = new List<Tuple<string, int>>();
            PagesLanguageBranchCounts = new List<Tuple<string, int>>();
        }

        public string SiteId { get; set; }
        public string SiteName { get; set; }
        public int SiteStartpageId { get; set; }
        public int PageCount { get; set; }
        public List<Tuple<string, int>> PagesPageTypeCounts { get; private set; }
        public List<Tuple<string, int>> PagesLanguageBranchCounts { get; private set; }
    }
}
