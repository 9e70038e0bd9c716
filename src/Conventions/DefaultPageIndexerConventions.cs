/*
 * Starting page rule set: pages outside the waste basket are indexed with their page files, and no
 * page has related pages. Both properties can be replaced through their setters.
 */
namespace Jalrelix.EPiServer.Cms.Conventions
{
    public class DefaultPageIndexerConventions : IPageIndexerConventions
    {
        public DefaultPageIndexerConventions()
        {
            ShouldIndexConvention = new DefaultShouldIndexConvention();
            RelatedPagesConvention = new DefaultRelatedPagesConvention();
        }

        public IShouldIndexConvention ShouldIndexConvention { get; set; }
        public IRelatedPagesConvention RelatedPagesConvention { get; set; }
    }
}
