/*
 * Starts the fluent configuration. ForInstancesOf builds file rules that apply to files whose
 * runtime type is T or derives from it, and ForVPP builds the rule for virtual path providers.
 */
using EPiServer.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.Conventions
{
  public static class FileIndexerConventionsExtensions
  {
    public static FileTypeConventionBuilder<T> ForInstancesOf<T>( this IFileIndexerConventions conventions )
      where T : UnifiedFile
    {
      return new FileTypeConventionBuilder<T>( conventions, t => typeof( T ).IsAssignableFrom( t ) );
    }

    public static VPPTypeConventionBuilder ForVPP( this IFileIndexerConventions conventions )
    {
      return new VPPTypeConventionBuilder( conventions );
    }
  }
}
