/*
 * Pairs the pages loaded for a search with the raw search results, so callers can enumerate typed
 * pages while reading the hit count and facets from the search.
 */
using EPiServer.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Jalrelix.EPiServer.Cms
{
    /// <summary>
    /// Enumeration yields only pages of type TPageData, but TotalMatching and Facets come from
    /// SearchResult, so TotalMatching can differ from the number of pages enumerated.
    /// </summary>
    public class PagesResult<TPageData> : IEnumerable<TPageData>, IHasFacetResults<TPageData>
    {
        public PagesResult(PageDataCollection pages, SearchResults<PageReference> searchResult)
        {
            PageDataCollection = pages;
            SearchResult = searchResult;
        }

        public PageDataCollection PageDataCollection { get; private set; }
        public SearchResults<PageReference> SearchResult { get; private set; }

        public Int32 TotalMatching 
        {
            get { return SearchResult.TotalMatching; }
        }

        public IEnumerator<TPageData> GetEnumerator()
        {
            return PageDataCollection.OfType<TPageData>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Jalrelix.Api.FacetResults Facets
        {
            get { return SearchResult.Facets; }
        }
    }
}
