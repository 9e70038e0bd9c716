/*
 * Groups the two pluggable page rules an indexer consults: whether a page is indexed, and which
 * pages are related to it.
 */
namespace Jalrelix.EPiServer.Cms.Conventions
{
    public interface IPageIndexerConventions
    {
        /// <summary>
        /// Convention to determine the process for when indexing to determine if page should be indexed.
        /// </summary>
        IShouldIndexConvention ShouldIndexConvention { get; set; }

        /// <summary>
        /// Convention for determining how to find a page for the next level.
        /// </summary>
        IRelatedPagesConvention RelatedPagesConvention { get; set; }
    }
}
