/*
 * A pluggable rule deciding whether a page, or a file belonging to a page, is indexed. It answers
 * with bool?, so besides true and false a convention may return null.
 */
using EPiServer.Core;
using EPiServer.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.Conventions
{
    public interface IShouldIndexConvention
    {
        /// <summary>
        /// If this page should be indexed.
        /// Null equals that it can be determined.
        /// </summary>
        bool? ShouldIndex(PageData page);

        /// <summary>
        /// If this files attached to a PageData (item in a GridX) should be indexed
        /// NOTE: this is used when the file has a blongsto <see cref="PageData"/>,
        /// as it's handled automatically by the file chain.
        /// </summary>
        bool? ShouldIndexPageFile(PageData page, UnifiedFile file);
    }
}
