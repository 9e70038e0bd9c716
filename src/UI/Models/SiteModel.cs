/*
 * One configured CMS site as the status overview lists it.
 */
namespace Jalrelix.EPiServer.Cms.UI.Models
{
    public class SiteModel
    {
        public string Name { get; set; }
        public string SiteId { get; set; }
        public int StartpageId { get; set; }
        public bool IsCurrentSite { get; set; }
    }
}
