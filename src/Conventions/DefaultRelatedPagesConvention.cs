/*
 * Related-pages rule that returns an empty collection for every page.
 */
using System.Collections.Generic;
using EPiServer.Core;

namespace Jalrelix.EPiServer.Cms.Conventions
{
    public class DefaultRelatedPagesConvention : IRelatedPagesConvention
    {
        public IEnumerable<PageData> RelatedPages(PageData page)
        {
            return new PageDataCollection();
        }
    }
}
