/*
 * Fallback file rule that answers true for every file, so a file is indexed unless a chained rule
 * decides otherwise.
 */
using Jalrelix.Helpers;
using EPiServer.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.Conventions
{
  public class DefaultShouldIndexFileConvention : IShouldIndexFileConvention
  {
    #region IShouldIndexFileConvention Members

    public bool? ShouldIndexFile( UnifiedFile file )
    {
      return true;
    }

    #endregion
  }
}
