/*
 * A pluggable rule mapping one page to its related pages.
 */
using System.Collections.Generic;
using EPiServer.Core;

namespace Jalrelix.EPiServer.Cms.Conventions
{
    public interface IRelatedPagesConvention
    {
        IEnumerable<PageData> RelatedPages(PageData page);
    }
}
