/*
 * Adds a category histogram facet to a page search and reads it back as categories with counts.
 * The request side asks for a histogram over the pages' Category property. The result side reads
 * that same facet from the results and looks each bucket key up with Category.Find. It yields a
 * CategoryCount for each key that resolves and skips keys with no matching category. Entries are
 * produced lazily, as the caller enumerates them.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Jalrelix.Api.Facets;
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms
{
  /// <summary>
  /// Provides helper methods related to facets.
  /// </summary>
  public static class FacetExtensions
  {
    #region Cms Facets

    /// <summary>
    /// Adds a histogram facet for the categories property.
    /// </summary>
    /// <typeparam name="TSource">The type of the source.</typeparam>
    /// <param name="search">The search.</param>
    /// <returns>
    /// The same search instance.
    /// </returns>
    public static ITypeSearch<TSource> CategoriesFacet<TSource>( this ITypeSearch<TSource> search )
      where TSource : PageData
    {
      // An interval of 1 gives each distinct category id its own bucket, so counts are per
      // category rather than per range of ids.
      return
        search.HistogramFacetFor( x => x.Category, 1 );
    }

    /// <summary>
    /// Returns the result of a categories facet.
    /// </summary>
    /// <typeparam name="TResult">The type of the result.</typeparam>
    /// <param name="facetsResultsContainer">The facets results container.</param>
    /// <returns>
    /// The results.
    /// </returns>
    public static IEnumerable<CategoryCount> CategoriesFacet<TResult>(
      this IHasFacetResults<TResult> facetsResultsContainer )
      where TResult : PageData
    {
      var facetResult =
        facetsResultsContainer
          .HistogramFacetFor( x => x.Category );

      foreach( var result in facetResult.Entries )
      {
        var category = Category.Find( result.Key );

        if( category.IsNotNull() )
        {
          yield return new CategoryCount( category, result.Count );
        }
      }
    }

    #endregion
  }
}
