/*
 * What the CMS status overview shows: the configured sites and the index counts over all of them.
 */
using System.Collections.Generic;

namespace Jalrelix.EPiServer.Cms.UI.Models
{
    public class CmsStatusModel
    {
        public CmsStatusModel()
        {
            Sites = new List<SiteModel>();
            Counts = new SiteStatusModel();
        }

        public List<SiteModel> Sites { get; private set; }

        public SiteStatusModel Counts { get; private set; }
    }
}
