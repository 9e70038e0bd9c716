/*
 * Groups the two pluggable file rules: one judging individual files, one judging whole virtual
 * path providers.
 */
namespace Jalrelix.EPiServer.Cms.Conventions
{
    public interface IFileIndexerConventions
    {
        /// <summary>
        /// Determination for if a file should be indexed or not
        /// </summary>
        IShouldIndexFileConvention ShouldIndexFileConvention { get; set; }

        /// <summary>
        /// Determination for if a virtual path provider should be indexed or not
        /// </summary>
        IShouldIndexVPPConvention ShouldIndexVPPConvention { get; set; }
    }
}
