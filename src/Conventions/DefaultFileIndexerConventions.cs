/*
 * Starting rule set: every file is accepted and every virtual path provider refused. Both
 * properties begin non-null, and the builders replace them through their public setters.
 */
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms.Conventions
{
  public class DefaultFileIndexerConventions : IFileIndexerConventions
  {
    public DefaultFileIndexerConventions()
    {
      ShouldIndexFileConvention = new DefaultShouldIndexFileConvention();
      ShouldIndexVPPConvention = new NoVPPIndexingConvention();
    }

    #region IFileIndexerConventions Members

    public IShouldIndexFileConvention ShouldIndexFileConvention { get; set; }
    public IShouldIndexVPPConvention ShouldIndexVPPConvention { get; set; }

    #endregion
  }
}
