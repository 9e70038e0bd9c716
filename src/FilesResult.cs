/*
 * Pairs the files loaded for a search with the raw search results, as PagesResult does for pages,
 * so callers can enumerate the files while reading the hit count and facets from the search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EPiServer.Web.Hosting;

namespace Jalrelix.EPiServer.Cms
{
    public class FilesResult : IEnumerable<UnifiedFile>, IHasFacetResults<UnifiedFile>
    {
        public FilesResult(IList<UnifiedFile> files, SearchResults<string> searchResult)
        {
            Files = files;
            SearchResult = searchResult;
        }

        public IList<UnifiedFile> Files { get; private set; }
        public SearchResults<string> SearchResult { get; private set; }

        public Int32 TotalMatching
        {
            get { return SearchResult.TotalMatching; }
        }

        public IEnumerator<UnifiedFile> GetEnumerator()
        {
            return Files.GetEnumerator();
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
