/*
 * The form in which CmsClientConventions writes page references to the index: a copy of the
 * reference with its ID, work ID and remote site.
 */
using EPiServer.Core;

namespace Jalrelix.EPiServer.Cms
{
    public class IndexablePageReference : PageReference
    {
        public IndexablePageReference(PageReference pageLink)
            : base(pageLink.ID, pageLink.WorkID, pageLink.RemoteSite)
        {
        }
    }
}
