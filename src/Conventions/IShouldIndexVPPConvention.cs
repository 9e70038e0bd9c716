/*
 * A pluggable rule that accepts or rejects a whole ASP.NET virtual path provider with a bool?
 * answer.
 */
using System.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.Conventions
{
    public interface IShouldIndexVPPConvention
    {
        /// <summary>
        /// If this virtual path provider should be indexed.
        /// Null equals that it can be determined.
        /// </summary>
        bool? ShouldIndex(VirtualPathProvider provider);
    }
}
