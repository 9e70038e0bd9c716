/*
 * A pluggable per-file indexing rule that answers true, false or null.
 */
using EPiServer.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.Conventions
{
    public interface IShouldIndexFileConvention
    {
        /// <summary>
        /// If this file should be indexed.
        /// Null equals that it can be determined.
        /// </summary>
        bool? ShouldIndexFile(UnifiedFile file);
    }
}
