/*
 * Sends CMS pages and their attached page files to the search index through one shared PageIndexer
 * instance. ReIndex walks all descendants of the root page for each enabled language in
 * PageBatchSize slices, filters them through the conventions and sends each slice via
 * EPiSearchClient. It reports through a callback and finally deletes page entries older than the
 * run. The page Index overloads meet in the collection overload, which batches pages, then
 * optionally indexes their files and related-page trees. File overloads accept only page files and
 * hand off to BaseIndexer. Convention calls turn null answers into false or empty and wrap
 * exceptions, while the Try variants log instead.
 */
using EPiServer;
using EPiServer.BaseLibrary;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.DataAbstraction;
using EPiServer.Web.Hosting;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Jalrelix.Api;
using Jalrelix.Api.Ids;
using Jalrelix.Api.Management;
using Jalrelix.Api.Querying;
using Jalrelix.EPiServer.Cms.Conventions;
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms
{
    /// <summary>
    /// Implements IPageIndexer on top of BaseIndexer, which supplies the Index, Delete and
    /// TryDelete for files that the page-file overloads below call into.
    /// </summary>
    public class PageIndexer : BaseIndexer, IPageIndexer
    {
        protected static readonly ILog logger = LogManager.GetLogger(typeof(PageIndexer));

        #region Singleton
        /// <summary>
        /// Created when the type is initialised; with the private constructor it is the only
        /// instance, so Conventions and batch sizes set on it apply to every caller of Instance.
        /// </summary>
        private static readonly PageIndexer instance = new PageIndexer();

        public static IPageIndexer Instance
        {
            get { return instance;  }
        }
        #endregion

        #region ctor
        /// <summary>
        /// Defaults: pages are sent 100 per request, files 5 per request, and Conventions starts as
        /// DefaultPageIndexerConventions, which the setter can replace.
        /// </summary>
        private PageIndexer()
        {
            Conventions = new DefaultPageIndexerConventions();
            PageBatchSize = 100;
            FileBatchSize = 5;
            this.Invisible = true;
        }
        #endregion

        #region PageIndexer members

        /// <summary>
        /// Supplies the ShouldIndex, ShouldIndexPageFile and RelatedPages rules; every convention
        /// call below reads this property at call time, so a replacement takes effect on the next
        /// call.
        /// </summary>
        public IPageIndexerConventions Conventions
        {
            get;
            set;
        }

        /// <summary>
        /// Slice size for ReIndex and the page collection Index overload. It must be greater than
        /// zero: with zero, i * PageBatchSize never reaches the page count and those loops do not
        /// end.
        /// </summary>
        public Int32 PageBatchSize
        {
            get;
            set;
        }

        /// <summary>
        /// Passed on to BaseIndexer's Index when a collection of page files is indexed.
        /// </summary>
        public Int32 FileBatchSize
        {
            get;
            set;
        }

        public Boolean Invisible
        {
            get;
            set;
        }

        #endregion

        #region ReIndexing Epi site

        /// <summary>
        /// One progress or error message handed to the statusAction callback of ReIndex while it
        /// runs.
        /// </summary>
        public class ReIndexStatus
        {
            public String Message { get; set; }
            public Boolean IsError { get; set; }
        }

        /// <summary>
        /// Summary returned by ReIndex, both when the run completes and when it is stopped early.
        /// </summary>
        public class ReIndexResult
        {
            public String Message { get; set; }
            public TimeSpan ExecutionTime { get; set; }
            public int IndexingCount { get; set; }
            public int NumberOfPageErrors { get; set; }
            public int NumberOfBatchErrors { get; set; }

            /// <summary>
            /// True when at least one page or batch failed; PrintReport uses it to decide whether
            /// to add the error counts.
            /// </summary>
            public Boolean HasErrors  
            {
                get { return NumberOfBatchErrors > 0 || NumberOfPageErrors > 0; }
            }

            /// <summary>
            /// Builds a plain-text report of message, duration and indexed count, adding the two
            /// error counts only when HasErrors is true. For example, a run of 125 seconds prints
            /// as 2minutes 5seconds.
            /// </summary>
            public String PrintReport()
            {
                StringBuilder stringBuilder = new StringBuilder();

                stringBuilder.AppendFormat("{0}.\nExecutionTime: {1}\nNumber of pages indexed: {2}\n",
                    Message,
                    (int)ExecutionTime.TotalMinutes + "minutes " + ExecutionTime.Seconds % 60 + "seconds",
                    IndexingCount);

                if ( HasErrors )
                    stringBuilder.AppendFormat("Number of page errors: {0}\nNumber of batch errors: {1}",
                        NumberOfPageErrors,
                        NumberOfBatchErrors);

                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Full reindex with a status callback that ignores messages and a stop check that always
        /// answers false, so it always runs to the end.
        /// </summary>
        public virtual ReIndexResult ReIndex()
        {
            return ReIndex(s => { }, () => false);
        }

        /// <summary>
        /// Reindexes every descendant of the root page once per enabled language. isStopped is
        /// polled before each slice, and statusAction receives progress and every error. Errors
        /// never abort the run: a failed fetch or index request counts as a batch error, and a page
        /// that fails filtering or indexing counts as a page error. The result carries both counts
        /// and the number of pages sent.
        /// </summary>
        public virtual ReIndexResult ReIndex(Action<ReIndexStatus> statusAction, Func<Boolean> isStopped)
        {
            // The descendant references are read once and reused for every language; only the page
            // data is fetched per language.
            IEnumerable<PageReference> pageReferences = DataFactory.Instance.GetDescendents(PageReference.RootPage);

            // Marks the start of the run; index entries timestamped earlier than this are removed
            // after all languages are done.
            var startTime = DateTime.Now;
            int indexingCount = 0;
            int numberOfPageErrors = 0;
            int numberOfBatchErrors = 0;

            foreach (LanguageBranch enabledLanguage in LanguageBranch.ListEnabled())
            {
                // Sets the content language in the request context to the branch being processed;
                // after the loop it stays set to the last enabled language.
                Context.Current["EPiServer:ContentLanguage"] = enabledLanguage.Culture;

                // Running offset within the current language, used only to build the progress
                // message.
                int numberOfPages = 0;
                // Walks the references in slices of PageBatchSize: with 250 references and a size
                // of 100, i takes 0, 1 and 2, covering 100, 100 and 50 references.
                for (int i = 0; i * PageBatchSize < pageReferences.Count(); i++)
                {
                    // Checked once per slice, so a stop takes effect between slices; the early
                    // return also skips the deletion of stale entries further down.
                    if (isStopped())
                    {
                        statusAction(new ReIndexStatus()
                        {
                            Message = "Reindexing stopped.",
                            IsError = false
                        });
                    
                        return new ReIndexResult()
                        {
                            Message = "Reindexing stopped",
                            ExecutionTime = DateTime.Now - startTime,
                            IndexingCount = indexingCount,
                            NumberOfPageErrors = numberOfPageErrors,
                            NumberOfBatchErrors = numberOfBatchErrors
                        };
                    }

                    var pages = new PageDataCollection();
                    try
                    {
                        // Fetches only the references in this slice, in the current language.
                        pages = DataFactory.Instance.GetPages(pageReferences.Skip(i * PageBatchSize).Take(PageBatchSize).ToList(), new LanguageSelector(enabledLanguage.LanguageID)).TryAsTyped();
                    }
                    catch (Exception e)
                    {
                        // A failed fetch drops the whole slice: continue skips filtering, indexing
                        // and the counters for it, and the loop moves on to the next slice.
                        numberOfBatchErrors++;
                        var errorMessage = "An exception occured while fetching pages. {0}. If you are using PageTypeBuilder please make sure that you are using >= 1.3.1. {1}";
                        // The log gets the message without the trailing hint and with the
                        // exception attached, while the status callback gets the hint to see the
                        // log.
                        logger.Error(String.Format(errorMessage, e.Message, String.Empty), e);
                        statusAction(new ReIndexStatus()
                        {
                            Message = String.Format(errorMessage, e.Message, "(see log for more information)"),
                            IsError = true
                        });
                        continue;
                    }

                    var filteredPages = new PageDataCollection();
                    foreach (var page in pages)
                    {
                        try
                        {
                            // Pages whose LinkURL is absolute are skipped before the convention is
                            // consulted.
                            if (page.LinkURL.IsAbsoluteUrl())
                                continue;
                            if (ShouldIndex(page))
                                filteredPages.Add(page);
                        }
                        catch (Exception e)
                        {
                            // A page whose check throws is counted, reported and left out of the
                            // slice; the remaining pages are still checked.
                            numberOfPageErrors++;
                            var errorMessage = "An error occured while filtering Page: {0}. {1}. (see log for more information)";
                            logger.Error(String.Format(errorMessage, page.PageLink, e.Message));
                            statusAction(new ReIndexStatus()
                            {
                                Message = String.Format(errorMessage, page.PageLink, e.Message),
                                IsError = true
                            });
                        }
                    }

                    // A slice where no page passed filtering sends nothing and leaves the counters
                    // unchanged.
                    if (filteredPages.Any())
                    {
                        // For example, if 87 pages of a language were sent from earlier slices and
                        // 90 pass now, the message reads Indexing [en]: 87 to 177.
                        statusAction(new ReIndexStatus()
                        {
                            Message = String.Format("Indexing [{0}]: {1} to {2}.", enabledLanguage.LanguageID, numberOfPages, numberOfPages + filteredPages.Count),
                            IsError = false
                        });

                        try
                        {
                            // Pages were already filtered above, so FilterPages is off;
                            // IndexRelations is off so related pages are not pulled in during a
                            // full reindex.
                            var result = Index(filteredPages, new IndexOptions { FilterPages = false , IndexRelations = false });

                            // Each failed item in the bulk response is counted and reported as a
                            // page error; the other items of the request are unaffected.
                            foreach (var bulkResultItem in result.Items)
                            {
                                if (!bulkResultItem.Ok)
                                {
                                    numberOfPageErrors++;
                                    var errorMessage = "An error occured while indexing (Page): {0}.";
                                    logger.Error(String.Format(errorMessage, bulkResultItem.Error));
                                    statusAction(new ReIndexStatus()
                                    {
                                        Message = String.Format(errorMessage, bulkResultItem.Error),
                                        IsError = true
                                    });
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The whole request failed; the reported text comes from
                            // ExplainIndexException on the exception.
                            numberOfBatchErrors++;
                            var errorMessage = "An exception occured while indexing (Batch): {0}. {1}";
                            logger.Error(String.Format(errorMessage, e.ExplainIndexException(), String.Empty), e);
                            statusAction(new ReIndexStatus()
                            {
                                Message = String.Format(errorMessage, e.ExplainIndexException(), "(see log for more information)"),
                                IsError = true
                            });
                        }

                        // Both counters grow by the number of pages sent, whether or not the
                        // response reported item errors or the request threw.
                        numberOfPages += filteredPages.Count;
                        indexingCount += filteredPages.Count;
                    }
                }
            }

            // delete all others
            try
            {
                // Removes PageData entries whose index timestamp is earlier than startTime, for
                // all languages at once; this runs only when the loop was not stopped.
                EPiSearchClient.Instance.Delete<PageData>(x => Filters.Before(x.GetTimestamp(), startTime));
            }
            catch (Exception e)
            {
                var errorMessage = "An exception occured while deleting non occurrences. {0}. {1}";
                // A failed cleanup is logged as a warning and reported as an error, but it is not
                // counted in the result, and the result message still says completed.
                logger.Warn(String.Format(errorMessage, e.Message, String.Empty), e);
                statusAction(new ReIndexStatus()
                {
                    Message = String.Format(errorMessage, e.Message, "(see log for more information)"),
                    IsError = true
                });
            }

            return new ReIndexResult()
            {
                Message = "Reindexing completed",
                ExecutionTime = DateTime.Now - startTime,
                IndexingCount = indexingCount,
                NumberOfPageErrors = numberOfPageErrors,
                NumberOfBatchErrors = numberOfBatchErrors
            };
        }
        #endregion

        #region IndexAll
        /// <summary>
        /// Indexes every descendant of the root page, without the root itself, once for each
        /// enabled language.
        /// </summary>
        public virtual BulkResult IndexAll()
        {
            return IndexFrom(PageReference.RootPage, false);
        }

        /// <summary>
        /// Same as above but for the single language chosen by languageSelector.
        /// </summary>
        public virtual BulkResult IndexAll(ILanguageSelector languageSelector)
        {
            return IndexFrom(PageReference.RootPage, languageSelector, false);
        }
        #endregion

        #region IndexFrom
        /// <summary>
        /// Runs the single-language overload once per enabled language and merges each bulk result
        /// into one with Append.
        /// </summary>
        public virtual BulkResult IndexFrom(PageReference pageReference, Boolean includeRootPage)
        {
            var combindedResult = new BulkResult { Items = new List<BulkResultItem>(), Took = 0 };

            foreach (LanguageBranch language in LanguageBranch.ListEnabled())
            {
                var languageSelector = new LanguageSelector(language.LanguageID);

                combindedResult.Append(IndexFrom(pageReference, languageSelector, includeRootPage));
            }

            return combindedResult;
        }
        /// <summary>
        /// Fetches all descendants of pageReference in the given language and, when asked, puts the
        /// start page itself first. The list then goes through Index with default IndexOptions,
        /// which decide filtering, files and relations.
        /// </summary>
        public virtual BulkResult IndexFrom(PageReference pageReference, ILanguageSelector languageSelector, Boolean includeRootPage)
        {
            PageDataCollection pages = DataFactory.Instance.GetPages(DataFactory.Instance.GetDescendents(pageReference), languageSelector).TryAsTyped();
            if (includeRootPage)
            {
                PageData pageData = DataFactory.Instance.GetPage(pageReference, languageSelector);
                // The start page is added only when GetPage returned a page.
                if (pageData != null)
                {
                    pages.Insert(0, pageData);
                }
            }

            return Index(pages);
        }
        #endregion

        #region Conventions

        #region ShouldIndex
        /// <summary>
        /// Determines if the specified page should be indexed
        /// </summary>
        public Boolean ShouldIndex(PageData page)
        {
            // A null answer from the convention means do not index. Any exception from it is
            // rethrown as PageIndexerException naming the page, which lets ReIndex report the
            // failing page.
            page.ValidateNotNullArgument("page");

            try
            {
                return Conventions.ShouldIndexConvention.ShouldIndex(page) ?? false;
            }
            catch (Exception e)
            {
                throw new PageIndexerException(String.Format("The 'ShouldIndex' function could not be evaluated for Page: {0}. {1}", page.PageLink, e.Message), e);
            }
        }

        /// <returns>True if the evaluation of the 'ShouldIndex' function was successful. False if an exception occured</returns>
        public Boolean TryShouldIndex(PageData page, out Boolean result)
        {
            // Same rule as ShouldIndex, but a failing convention is logged as a warning instead of
            // thrown. The return value says whether evaluation succeeded, and result is false when
            // it did not.
            page.ValidateNotNullArgument("page");

            try
            {
                result = Conventions.ShouldIndexConvention.ShouldIndex(page) ?? false;
            }
            catch (Exception e)
            {
                logger.Warn(String.Format("The 'TryShouldIndex' function could not be evaluated for Page: {0}. {1}", page.PageLink, e.Message), e);
                result = false;
                return false;
            }

            return true;
        }
        #endregion

        #region RelatedPages
        /// <summary>
        /// Asks the convention for pages related to page; a null answer becomes an empty collection
        /// and exceptions are wrapped in PageIndexerException naming the page.
        /// </summary>
        public IEnumerable<PageData> RelatedPages(PageData page)
        {
            page.ValidateNotNullArgument("page");

            try
            {
                return Conventions.RelatedPagesConvention.RelatedPages(page) ?? new PageDataCollection();
            }
            catch (Exception e)
            {
                throw new PageIndexerException(String.Format("The 'RelatedPages' function could not be evaluated for Page: {0}. {1}", page.PageLink, e.Message), e);
            }
        }

        /// <summary>
        /// Non-throwing form of RelatedPages: on failure it logs a warning, sets result to an empty
        /// collection and returns false.
        /// </summary>
        public Boolean TryRelatedPages(PageData page, out IEnumerable<PageData> result)
        {
            page.ValidateNotNullArgument("page");

            try
            {
                result = Conventions.RelatedPagesConvention.RelatedPages(page) ?? new PageDataCollection();
            }
            catch (Exception e)
            {
                logger.Warn(String.Format("The 'RelatedPages' function could not be evaluated for Page: {0}. {1}", page.PageLink, e.Message), e);
                result = new PageDataCollection();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets all pages related to the given page (RelatedPages), and all pages related to those pages etc.
        /// </summary>
        /// <param name="page">The page to iterate related pages upon</param>
        /// <returns>An enumerable of pages found in the recursion</returns>
        public IEnumerable<PageData> RelatedPagesTree(PageData page)
        {
            // Starts the recursion with nothing marked as traversed.
            return RelatedPagesTree(page, new PageDataCollection());
        }

        /// <summary>
        /// Depth-first collection of related pages, compared by language and page reference while
        /// ignoring work id, so versions of one page count as the same page. For A and B related to
        /// each other, RelatedPagesTree(A) adds B and recurses with {B}. That call adds A and
        /// recurses with {B, A}, where B is skipped, so the result is B followed by A.
        /// </summary>
        private IEnumerable<PageData> RelatedPagesTree(PageData page, IEnumerable<PageData> traversedPages)
        {
            var result = new PageDataCollection();
            
            var pageDataComparer = new PageDataLanguagePageReferenceIgnoreWorkIdComparer();
            foreach (var relatedPage in RelatedPages(page))
            {
                // Ignore if the related page is the same as the current one or if the related page has already been traversed (in an earlier related page tree)
                var isSameAsCurrentPage = pageDataComparer.Equals(relatedPage, page);
                var hasAlreadyBeenTraversed = traversedPages.Contains(relatedPage, pageDataComparer);
                if (isSameAsCurrentPage || hasAlreadyBeenTraversed)
                    continue;

                // Add related page
                result.Add(relatedPage.TryAsTyped());

                // Find related pages of related page
                var pages = RelatedPagesTree(relatedPage, traversedPages.Union(result))
                            .Where(x => !traversedPages.Contains(x, pageDataComparer))
                            .Select(x => x.TryAsTyped());

                result.Add(new PageDataCollection(pages).TryAsTyped());
            }

            return result;
        }

        #endregion
        #endregion

        #region Index

        #region IndexPage
        /// <summary>
        /// Indexes a PageData object if the page should be indexed
        /// </summary>
        /// <param name="page">The page to be indexed</param>
        /// <returns>IndexResult or null if the page was not indexed</returns>
        public virtual IndexResult Index(PageData page)
        {
            page.ValidateNotNullArgument("page");

            // Uses default IndexOptions, so whether filtering, files and relations run depends on
            // those defaults.
            return Index(page, new IndexOptions());
        }

        /// <summary>
        /// Indexes a PageData object
        /// </summary>
        /// <param name="page">The page to be indexed</param>
        /// <param name="options">Index options</param>
        /// <returns>IndexResult or null if the page was not indexed</returns>
        public virtual IndexResult Index(PageData page, IndexOptions options)
        {
            page.ValidateNotNullArgument("page");
            options.ValidateNotNullArgument("options");

            // With filtering on, a page that fails ShouldIndex is not sent. If its parent is the
            // waste basket, its entry and its files' entries are also removed from the index, and
            // null is returned either way.
            if (options.FilterPages)
            {
                if (!ShouldIndex(page))
                {
                    if (page.ParentLink.CompareToIgnoreWorkID(PageReference.WasteBasket))
                        Delete(page);
                    return null;
                }
            }

            // The page is sent on its own, not through the batching collection overload.
            var indexResult = EPiSearchClient.Instance.Index(page);

            // Attached files go through the file collection overload, which rejects non-page files
            // and applies default IndexFileOptions.
            if (options.IndexPageFiles)
            {
                var pageFiles = page.GetPageFiles();
                if (pageFiles.Any())
                {
                    Index(pageFiles);
                }
            }

            // The related tree is already gathered recursively here, so the follow-up call turns
            // IndexRelations off. Results of the file and related-page calls are not part of the
            // returned IndexResult.
            if (options.IndexRelations)
            {
                var relatedPages = RelatedPagesTree(page, new PageDataCollection());
                if (relatedPages.Any())
                {
                    Index(relatedPages, new IndexOptions { IndexRelations = false });
                }
            }

            return indexResult;
        }
        #endregion


        #region IndexPages

        /// <summary>
        /// Indexes the specified collection of pages.
        /// The collection is split into sub-collections of the size PageBatchSize.
        /// </summary>
        /// <param name="pages">The pages to index</param>
        /// <returns>BulkResult</returns>
        public virtual BulkResult Index(IEnumerable<PageData> pages)
        {
            pages.ValidateNotNullArgument("pages");

            // Uses default IndexOptions.
            return Index(pages, new IndexOptions());
        }

        /// <summary>
        /// Indexes the specified collection of pages.
        /// The collection is split into sub-collections of the size PageBatchSize.
        /// </summary>
        /// <param name="pages">The pages to index</param>
        /// <param name="options">The index options</param>
        /// <returns>BulkResult</returns>
        public virtual BulkResult Index(IEnumerable<PageData> pages, IndexOptions options)
        {
            pages.ValidateNotNullArgument("pages");
            options.ValidateNotNullArgument("options");

            // The filter is deferred, so pages becomes a query. ShouldIndex then runs again each
            // time pages is enumerated below (Any, Count, each slice, files and relations), and an
            // exception from it surfaces from whichever enumeration reaches it.
            if (options.FilterPages)
                pages = pages.Where(ShouldIndex);

            var combinedResult = new BulkResult { Items = new List<BulkResultItem>(), Took = 0 };

            if (pages.Any())
            {
                // Slices of PageBatchSize: 230 pages with a size of 100 give three requests of
                // 100, 100 and 30, whose results are merged into combinedResult.
                for (int i = 0; i * PageBatchSize < pages.Count(); i++)
                {
                    var pageBatch = pages.Skip(i * PageBatchSize).Take(PageBatchSize);
                    if (pageBatch.Any())
                    {
                        var result = EPiSearchClient.Instance.Index(pageBatch);
                        combinedResult.Append(result);
                    }
                }
            }

            // Files of all pages are gathered into one list and indexed through the file overload;
            // that result is not merged into the returned value.
            if (options.IndexPageFiles)
            {
                var pageFiles = new List<UnifiedFile>();
                foreach (var page in pages)
                {
                    pageFiles.AddRange(page.GetPageFiles());
                }

                if (pageFiles.Any())
                {
                    Index(pageFiles);
                }
            }

            // For each page, the related tree treats the input pages and relations already found
            // as traversed, so no page is collected twice. Only related pages passing ShouldIndex
            // are kept, and they are sent in one follow-up call with IndexRelations off.
            if (options.IndexRelations)
            {
                var relatedPagesTree = new PageDataCollection();

                foreach (PageData page in pages)
                {
                    var relatedPages = RelatedPagesTree(page, pages.Union(relatedPagesTree)).Where(ShouldIndex);
                    relatedPagesTree.Add(new PageDataCollection(relatedPages));
                }
                if (relatedPagesTree.Any())
                {
                    Index(relatedPagesTree, new IndexOptions { IndexRelations = false });
                }
            }

            // Holds only the results of the page slices.
            return combinedResult;
        }
        #endregion

        #endregion

        #region Delete

        #region DeletePage
        
        /// <summary>
        /// Deletes the specified page from search index
        /// </summary>
        /// <param name="page">The page to delete</param>
        /// <returns>DeleteResult</returns>
        public virtual DeleteResult Delete(PageData page)
        {
            page.ValidateNotNullArgument("page");

            // Removes the page's entry by its runtime type and index id, then each attached file's
            // entry; file results are discarded and only the page result is returned.
            var deleteResult = Delete(page.GetType(), page.GetIndexId());

            foreach(var file in page.GetPageFiles())
            {
                Delete(file);
            }

            return deleteResult;
        }

        /// <summary>
        /// Deletes the page from the search index
        /// </summary>
        /// <param name="page">The page to delete</param>
        /// <param name="result">The delete result</param>
        /// <returns>Returns true if the page was deleted. Returns false if the operation fails</returns>
        public virtual Boolean TryDelete(PageData page, out DeleteResult result)
        {
            // The null check runs outside the try, so a null page still throws. Any exception from
            // Delete, including one from a file delete, yields false with a null result.
            page.ValidateNotNullArgument("page");
            try
            {
                result = Delete(page);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Single point where page entries are removed from the index by type and document id.
        /// </summary>
        private DeleteResult Delete(Type type, DocumentId documentId)
        {
            return EPiSearchClient.Instance.Delete(type, documentId);
        }

        #endregion

        #region DeleteFiles

        #region ShouldIndex
        /// <summary>
        /// Determines if the specified file should be indexed.
        /// Only page files are supported.
        /// </summary>
        public Boolean ShouldIndex(UnifiedFile file)
        {
            // Only page files can qualify; any other file returns false.
            file.ValidateNotNullArgument("file");
            if (file.IsPageFile())
            {
                PageReference pageReference = file.GetPageReference();
                // A page file whose page reference is null or empty is an error, and the message
                // includes the auto-detected language branch to help trace it.
                if (pageReference.IsNullOrEmpty())
                    throw new PageIndexerException("Unable to retrieve the page reference for page file \"" + file.Name + "\" in folder " + file.Parent.Name + ". Executing with language branch: " + LanguageSelector.AutoDetect().LanguageBranch);

                // The file qualifies only if its page passes ShouldIndex and the file convention
                // returns true; a null answer from the convention counts as false.
                var page = DataFactory.Instance.GetPage(file.GetPageReference());
                if (ShouldIndex(page))
                {
                    try
                    {
                        return Conventions.ShouldIndexConvention.ShouldIndexPageFile(page, file) ?? false;
                    }
                    catch (Exception e)
                    {
                        throw new PageIndexerException(String.Format("The 'ShouldIndex' function could not be evaluated for Page: {0} and File: {1}. {2}", page.PageLink, file.Name, e.Message), e);
                    }
                }
            }

            return false;
        }

        public Boolean TryShouldIndex(UnifiedFile file, out Boolean result)
        {
            // Unlike ShouldIndex for files, this does not check for an empty page reference first.
            // Any exception during lookup or evaluation is logged and turns both result and the
            // return value to false.
            file.ValidateNotNullArgument("file");

            try
            {
                result = false;
                if (file.IsPageFile())
                {
                    var page = DataFactory.Instance.GetPage(file.GetPageReference());
                    if (ShouldIndex(page))
                    {
                        result = Conventions.ShouldIndexConvention.ShouldIndexPageFile(page, file) ?? false;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn(String.Format("The 'TryShouldIndex' function could not be evaluated for File: {0}. {1}", file.Name, e.Message), e);
                result = false;
                return false;
            }

            return true;
        }
        #endregion

        #region IndexFile
        /// <summary>
        /// Indexes a file.
        /// The file is indexed if the convention ShouldIndexPageFile is fulfilled.
        /// This function only indexes page files.
        /// </summary>
        public virtual IndexResult Index(UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");

            return Index(file, new IndexFileOptions());
        }

        /// <summary>
        /// Indexes a file.
        /// The file is indexed if the convention 'ShouldIndexPageFile' is fulfilled and the page is allowed to be indexed.
        /// This function only indexes page files.
        /// </summary>
        public virtual IndexResult Index(UnifiedFile file, IndexFileOptions options)
        {
            file.ValidateNotNullArgument("file");
            options.ValidateNotNullArgument("options");

            // Non-page files are refused with an exception that points to FileIndexer, rather than
            // being skipped.
            if (!file.IsPageFile())
            {
                throw new PageIndexerException(String.Format("To index non page files use {0}", typeof(FileIndexer).Name));
            }

            // A file that is filtered out returns null and nothing is sent.
            if (options.FilterFiles)
            {
                if (!ShouldIndex(file))
                    return null;
            }
            
            // The actual send is done by BaseIndexer's Index.
            return base.Index(file);
        }
        #endregion

        #region IndexFiles
        /// <summary>
        /// Indexes the specified collection of files.
        /// The collection is split into sub collections of the size FileBatchSize.
        /// This function only indexes page files.
        /// </summary>
        /// <param name="files">The files to index</param>
        public virtual BulkResult Index(IEnumerable<UnifiedFile> files)
        {
            files.ValidateNotNullArgument("files");

            return Index(files, new IndexFileOptions());
        }

        public virtual BulkResult Index(IEnumerable<UnifiedFile> files, IndexFileOptions options)
        {
            files.ValidateNotNullArgument("files");
            options.ValidateNotNullArgument("options");

            // The whole collection is checked before anything is sent, so a single non-page file
            // stops all of them.
            if (files.Where(x => !x.IsPageFile()).Any())
                throw new PageIndexerException(String.Format("To index non page files use {0}", typeof(FileIndexer).Name));

            // Deferred filter: ShouldIndex runs for each file when BaseIndexer enumerates the
            // sequence.
            if (options.FilterFiles)
                files = files.Where(ShouldIndex);

            // FileBatchSize is handed to BaseIndexer together with the files.
            return base.Index(files, FileBatchSize);
        }
        #endregion

        #region DeleteFile
        /// <summary>
        /// Deletes the specified file from search index
        /// </summary>
        /// <param name="file">The file to delete</param>
        /// <returns>DeleteResult</returns>
        public virtual DeleteResult Delete(UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");

            // Delegates to BaseIndexer; no page-file check is made for deletion.
            return base.Delete(file);
        }

        /// <summary>
        /// Deletes the specified file from the search index
        /// </summary>
        /// <param name="file">The file to delete</param>
        /// <param name="result">The delete result</param>
        /// <returns>Returns true if the file was deleted. Returns false if the operation fails</returns>
        public virtual Boolean TryDelete(UnifiedFile file, out DeleteResult result)
        {
            file.ValidateNotNullArgument("file");

            // The null check above throws rather than returning false.
            return base.TryDelete(file, out result);
        }
        #endregion

        #endregion

        #endregion
    }
}
