/*
 * One link in a chain of file indexing rules. Its own getter is asked first, and true or false
 * from it ends the chain. Only a null answer passes the file on to the wrapped rule.
 */
using System;
using EPiServer.Web.Hosting;
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms.Conventions
{
  public class ShouldIndexFileConvention : IShouldIndexFileConvention
  {
    private IShouldIndexFileConvention defaultConvention;

    private Func<UnifiedFile, bool?> shouldIndexFileGetter;

    public ShouldIndexFileConvention( IShouldIndexFileConvention defaultConvention, Func<UnifiedFile, bool?> shouldIndexGetter )
    {
      ObjectExtensions.ValidateNotNullArgument( defaultConvention, "defaultConvention" );
      ObjectExtensions.ValidateNotNullArgument( shouldIndexGetter, "shouldIndexGetter" );

      this.defaultConvention = defaultConvention;

      this.shouldIndexFileGetter = shouldIndexGetter;
    }

    #region IShouldIndexFileConvention Members

    public bool? ShouldIndexFile( UnifiedFile file )
    {
      // A null file throws here before any rule in the chain runs.
      ObjectExtensions.ValidateNotNullArgument( file, "file" );

      if( shouldIndexFileGetter.IsNotNull() )
      {
        bool? result = shouldIndexFileGetter( file );

        if( result.IsNotNull() )
        {
          return result;
        }
      }

      // Nested links recurse through this call until one answers or the innermost rule, such as
      // the default that answers true, is reached.
      return defaultConvention.ShouldIndexFile( file );
    }

    #endregion
  }
}
