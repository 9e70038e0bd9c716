/*
 * Provider indexing rule that delegates to one function and turns a null answer into false, so an
 * undecided provider is not indexed. Unlike the file rule, it has no fallback rule to consult.
 */
using System;
using System.Web.Hosting;
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms.Conventions
{
  public class ShouldIndexVPPConvention : IShouldIndexVPPConvention
  {
    private Func<VirtualPathProvider, bool?> shouldIndexVPPGetter;

    public ShouldIndexVPPConvention( Func<VirtualPathProvider, bool?> shouldIndexGetter )
    {
      ObjectExtensions.ValidateNotNullArgument( shouldIndexGetter, "shouldIndexGetter" );

      this.shouldIndexVPPGetter = shouldIndexGetter;
    }

    #region IShouldIndexVPPConvention Members

    public bool? ShouldIndex( VirtualPathProvider provider )
    {
      // A null provider throws here before the function is called.
      ObjectExtensions.ValidateNotNullArgument( provider, "provider" );

      if( shouldIndexVPPGetter.IsNotNull() )
      {
        bool? result = shouldIndexVPPGetter( provider );

        if( result.IsNotNull() )
        {
          return result;
        }
      }

      return false;
    }

    #endregion
  }
}
