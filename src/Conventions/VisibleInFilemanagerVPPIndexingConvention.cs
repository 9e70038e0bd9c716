/*
 * Provider indexing rule that indexes a unified provider exactly when its ShowInFileManager flag
 * is set. Any other provider type, or null, gets false.
 */
using EPiServer.Web.Hosting;
using System.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.Conventions
{
  public class VisibleInFilemanagerVPPIndexingConvention : IShouldIndexVPPConvention
  {
    #region IShouldIndexVPPConvention Members

    public bool? ShouldIndex( VirtualPathProvider provider )
    {
      var uniprovider = provider as VirtualPathUnifiedProvider;
      if(uniprovider != null)
      {
        return uniprovider.ShowInFileManager;
      }

      return false;
    }

    #endregion
  }
}
