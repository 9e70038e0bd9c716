/*
 * Fluent builders that write indexing rules into a conventions object. Each ShouldIndex call on
 * the file builder wraps the conventions' current file rule in a new chain link. Later
 * registrations are therefore asked first and fall back to earlier ones when their type selector
 * does not match the file. The provider builder replaces the provider rule outright, so only its
 * last registration takes effect. Both methods return the builder itself so that calls can be
 * chained.
 */
#region Using Directives
using System;
using Jalrelix.Helpers;
using EPiServer.Web.Hosting;
using System.Web.Hosting;
#endregion

namespace Jalrelix.EPiServer.Cms.Conventions
{
  /// <summary>
  /// Builds file indexing conventions for files selected by type.
  /// </summary>
  public class FileTypeConventionBuilder
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="FileTypeConventionBuilder"/> class.
    /// </summary>
    /// <param name="fileIndexerConventions">The file indexer conventions.</param>
    /// <param name="typeSelector">The type selector.</param>
    /// <exception cref="ArgumentNullException">
    /// fileIndexerConventions
    /// or
    /// typeSelector
    /// </exception>
    public FileTypeConventionBuilder( IFileIndexerConventions fileIndexerConventions, Func<Type, bool> typeSelector )
    {
      // Both arguments are required because every rule this builder registers writes into the
      // conventions object and consults the selector.
      ObjectExtensions.ValidateNotNullArgument( fileIndexerConventions, "fileIndexerConventions" );
      ObjectExtensions.ValidateNotNullArgument( typeSelector, "typeSelector" );

      FileIndexerConventions = fileIndexerConventions;
      TypeSelector = typeSelector;
    }

    /// <summary>
    /// Gets the type selector.
    /// </summary>
    /// <value>The type selector.</value>
    public Func<Type, bool> TypeSelector { get; private set; }

    /// <summary>
    /// Gets the file indexer conventions.
    /// </summary>
    /// <value>The file indexer conventions.</value>
    protected IFileIndexerConventions FileIndexerConventions { get; private set; }
  }

  /// <summary>
  /// Builds file indexing conventions for files of type <typeparamref name="T"/>.
  /// </summary>
  /// <typeparam name="T">The file type.</typeparam>
  public class FileTypeConventionBuilder<T> : FileTypeConventionBuilder
    where T : UnifiedFile
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="FileTypeConventionBuilder&lt;T&gt;"/> class.
    /// </summary>
    /// <param name="fileIndexerConventions">The file indexer conventions.</param>
    /// <param name="typeSelector">The type selector.</param>
    /// <exception cref="ArgumentNullException">
    /// fileIndexerConventions
    /// or
    /// typeSelector
    /// </exception>
    public FileTypeConventionBuilder( IFileIndexerConventions fileIndexerConventions, Func<Type, bool> typeSelector )
      : base( fileIndexerConventions, typeSelector )
    {
    }

    /// <summary>
    /// Adds the ShouldIndex method for given <see cref="UnifiedFile"/>.
    /// </summary>
    /// <param name="shouldIndexMethod">The should index method.</param>
    /// <returns>The same builder instance.</returns>
    public FileTypeConventionBuilder<T> ShouldIndex( Func<T, bool> shouldIndexMethod )
    {
      // The rule held by the conventions is captured as the fallback before it is overwritten.
      // Registering rule A and then rule B on the default set yields a chain of B, then A, then
      // the default that answers true.
      FileIndexerConventions.ShouldIndexFileConvention = new ShouldIndexFileConvention( FileIndexerConventions.ShouldIndexFileConvention, ( x ) =>
      {
        // The selector sees the runtime type, so with the selector from ForInstancesOf a subclass
        // of T matches as well.
        if( TypeSelector( x.GetType() ) )
        {
          // The cast relies on the selector accepting only types assignable to T; a selector
          // passed straight to the constructor that accepts other types makes this cast throw
          // InvalidCastException.
          return shouldIndexMethod((T)x);
        }

        // return nothing to fall to other registered conventions
        return null;
      } );

      return this;
    }
  }

  /// <summary>
  /// Builds indexing conventions for virtual path providers.
  /// </summary>
  public class VPPTypeConventionBuilder
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="VPPTypeConventionBuilder"/> class.
    /// </summary>
    /// <param name="fileIndexerConventions">The file indexer conventions.</param>
    /// <exception cref="ArgumentNullException">
    /// fileIndexerConventions
    /// </exception>
    public VPPTypeConventionBuilder( IFileIndexerConventions fileIndexerConventions )
    {
      ObjectExtensions.ValidateNotNullArgument( fileIndexerConventions, "fileIndexerConventions" );

      FileIndexerConventions = fileIndexerConventions;
    }

    /// <summary>
    /// Gets the file indexer conventions.
    /// </summary>
    /// <value>The file indexer conventions.</value>
    protected IFileIndexerConventions FileIndexerConventions { get; private set; }

    /// <summary>
    /// Adds the ShouldIndex method for given <see cref="VirtualPathProvider"/>.
    /// </summary>
    /// <param name="shouldIndexMethod">The should index method.</param>
    /// <returns>The same builder instance.</returns>
    public VPPTypeConventionBuilder ShouldIndex( Func<VirtualPathProvider, bool> shouldIndexMethod )
    {
      // The previous provider rule is dropped, not chained. The wrapped method returns a plain
      // bool and is never null, so the new rule's fallback to false is not reached.
      FileIndexerConventions.ShouldIndexVPPConvention = new ShouldIndexVPPConvention( (x) =>
        {
          return shouldIndexMethod( x );
        });
      return this;
    }
  }
}
