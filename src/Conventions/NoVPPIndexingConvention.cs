/*
 * Provider indexing rule that answers false for every virtual path provider, so none of them is
 * indexed.
 */
using System.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.Conventions
{
  public class NoVPPIndexingConvention : IShouldIndexVPPConvention
  {
    #region IShouldIndexVPPConvention Members

    public bool? ShouldIndex( VirtualPathProvider provider )
    {
      return false;
    }

    #endregion
  }
}
