/*
 * Turns typed search queries into live CMS pages or stored files. Page queries are cut to one
 * language branch and reduced to page references, while file queries are reduced to virtual paths.
 * Each reduced result is cached for an hour and then loaded: pages through DataFactory, files
 * through the virtual path provider. The loaded items are returned wrapped together with the raw
 * search results.
 */
using System;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Web.Hosting;
using Jalrelix.Api.Querying;
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms
{
    public static class SearchRequestExtensions
    {
        /// <summary>
        /// Linq liked Search for retrieving EpiServer pages.
        /// Always filters by the currently active language.
        /// </summary>
        public static PagesResult<TPageData> GetPagesResult<TPageData>(this ITypeSearch<TPageData> search)
            where TPageData : PageData
        {
            return search.GetPagesResult((LanguageSelector)LanguageSelector.AutoDetect());
        }

        /// <summary>
        /// Linq liked Search for retrieving EpiServer pages.
        /// </summary>
        public static PagesResult<TPageData> GetPagesResult<TPageData>(this ITypeSearch<TPageData> search, LanguageSelector languageSelector)
            where TPageData : PageData
        {
            languageSelector.ValidateNotNullArgument("languageSelector");

            // The branch is read once into a local, so the filter expression compares against a
            // plain value rather than the selector object.
            var languageBranch = languageSelector.LanguageBranch;
            // The CacheDependency watches the cache key DataFactoryCache.Version, so the hour-long
            // entry is dropped early whenever that key's entry changes or is removed. Only the
            // references are cached; the pages themselves are loaded fresh on every call.
            SearchResults<PageReference> searchResults = search
                .Filter(x => Filters.Match(x.LanguageBranch, languageBranch))
                .Select(x => new PageReference(x.PageLink.ID, x.PageLink.RemoteSite))
                .StaticallyCacheFor(TimeSpan.FromHours(1), new System.Web.Caching.CacheDependency(null, new [] { "DataFactoryCache.Version" }))
                .GetResult();

            var pages = DataFactory.Instance.GetPages(searchResults.ToList(), languageSelector);
            pages = pages.TryAsTyped();

            return new PagesResult<TPageData>(pages, searchResults);
        }

        /// <summary>
        /// Linq liked Search for retrieving EpiServer files.
        /// </summary>
        public static FilesResult GetFilesResult<TUnifiedFile>(this ITypeSearch<TUnifiedFile> search)
            where TUnifiedFile : UnifiedFile
        {
            var searchResults = search.Select(x => x.VirtualPath)
                .StaticallyCacheFor(TimeSpan.FromHours(1), new System.Web.Caching.CacheDependency(null, new[] { "DataFactoryCache.Version" }))
                .GetResult();

            // The explicit cast throws InvalidCastException if the provider hands back a file that
            // is not a UnifiedFile.
            var files = searchResults.Select(virtualPath  => (UnifiedFile)GenericHostingEnvironment.Instance.VirtualPathProvider.GetFile(virtualPath)).ToList();

            return new FilesResult(files, searchResults);
        }
    }
}
