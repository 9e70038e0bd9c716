/*
 * Declares how CMS pages and their attached files are put into the search index and taken out
 * again. The members fall into groups: whole-site rebuilds (ReIndex and IndexAll), branch indexing
 * downward from a page reference, single and bulk Index overloads, Delete, and the decision
 * methods ShouldIndex, RelatedPages and RelatedPagesTree. Several of these have a Try twin that
 * returns a bool and hands its value back through an out parameter. What gets indexed and what
 * counts as related are supplied through the Conventions property, and PageBatchSize and
 * FileBatchSize set how many items go to the index per write.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.Web.Hosting;
using Jalrelix.Api;
using Jalrelix.EPiServer.Cms.Conventions;

namespace Jalrelix.EPiServer.Cms
{
    /// <summary>
    /// Page members take PageData with IndexOptions, and file members take UnifiedFile with
    /// IndexFileOptions, matching the file members of IFileIndexer. The progress overload of
    /// ReIndex reports through PageIndexer.ReIndexStatus and receives a Func&lt;bool&gt; to ask
    /// whether to stop. IndexAll and IndexFrom optionally take an ILanguageSelector, and IndexFrom
    /// takes a flag for whether the starting page itself is included. Because RelatedPages and
    /// RelatedPagesTree are allowed to return null, callers must check for null before iterating.
    /// </summary>
    public interface IPageIndexer
    {
        /// <summary>
        /// Should the indexer be invisible when building up searches?
        /// </summary>
        bool Invisible { get; set; }

        /// <summary>
        /// A convention for building up a hierarchy manually
        /// </summary>
        IPageIndexerConventions Conventions { get; set; }

        /// <summary>
        /// Wipes the index and loads all pages and files from all providers
        /// </summary>
        PageIndexer.ReIndexResult ReIndex();

        /// <summary>
        /// WARNING: experimental. You can use this on really big sites to show progress, and allow 
        /// you to specify the most accurate batch sizes. But some of the batch sizes 
        /// could remain fixed for a while.
        /// 
        /// Wipes the index and loads all pages and files from all providers.
        /// An Action<ProgressSnapshot> how is far we've got
        /// A bool func for that if we should IsStopped
        /// </summary>
        PageIndexer.ReIndexResult ReIndex(Action<PageIndexer.ReIndexStatus> statusAction, Func<bool> isStopped);

        /// <summary>
        /// Index all will index all pages and files, loading the whole site.
        /// 
        /// After you have filtered them (with the usual filters), 
        /// it will take your batch file sizes and pages sizes and start loading, batching and adding the documents 
        /// to the index.
        /// </summary>
        BulkResult IndexAll();

        /// <summary>
        /// Index all will index all pages and files, loading the whole site.
        /// </summary>
        BulkResult IndexAll(ILanguageSelector languageSelector);

        /// <summary>
        /// Indexes from a certain page and down the branch.
        /// </summary>
        BulkResult IndexFrom(PageReference pageReference, bool includeRootPage);

        /// <summary>
        /// Indexes from a certain page and down the branch.
        /// </summary>
        BulkResult IndexFrom(PageReference pageReference, ILanguageSelector languageSelector, bool includeRootPage);

        /// <summary>
        /// Well.. Should this page be indexed?
        /// </summary>
        bool ShouldIndex(PageData page);

        /// <summary>
        /// Well.. Should this page be indexed?
        /// Meant for safer use.
        /// </summary>
        bool TryShouldIndex(PageData page, out bool result);

        /// <summary>
        /// What are the related pages.
        /// By default its just page.Parent, but can be overriden.
        /// Can return null.
        /// </summary>
        IEnumerable<PageData> RelatedPages(PageData page);

        /// <summary>
        /// What are the related pages.
        /// By default its just page.Parent, but can be overriden.
        /// Can return null.
        /// Meant for safer use.
        /// </summary>
        bool TryRelatedPages(PageData page, out IEnumerable<PageData> result);

        /// <summary>
        /// What are the related page tree, that the index notification has to call.
        /// RelatedPages overridden with default behavior, and then the children of the parents result. Can return null.
        /// </summary>
        IEnumerable<PageData> RelatedPagesTree(PageData page);

        /// <summary>
        /// Indexes a single page
        /// </summary>
        IndexResult Index(PageData page);

        /// <summary>
        /// Indexes a single page
        /// </summary>
        IndexResult Index(PageData page, IndexOptions options);

        /// <summary>
        /// Indexes many pages
        /// If you <see cref="IndexOptions.Batch"/> then it can run in micro batches.
        /// Infact that would be ideal when getting many pages. And is the recommended approach.
        /// </summary>
        BulkResult Index(IEnumerable<PageData> pages);

        /// <summary>
        /// Indexes many pages
        /// If you <see cref="IndexOptions.Batch"/> then it can run in micro batches.
        /// Infact that would be ideal when getting many pages. And is the recommended approach.
        /// </summary>
        BulkResult Index(IEnumerable<PageData> pages, IndexOptions options);

        /// <summary>
        /// Deletes documents from the document store.
        /// This will index all child pages as well if you have 
        /// <see cref="IndexOptions.IncludeChildPages"/> switched on.
        /// </summary>
        DeleteResult Delete(PageData page);

        /// <summary>
        /// Deletes documents from the document store.
        /// This will index all child pages as well if you have 
        /// <see cref="IndexOptions.IncludeChildPages"/> switched on.
        /// 
        /// Prefer to use this version when you're working with events or other places that don't throw.
        /// Since it doesn't matter, and just returns bool true, or false in regards to errors.
        /// </summary>
        bool TryDelete(PageData page, out DeleteResult result);

        /// <summary>
        /// Should this file be indexed? 
        /// If the file does not have an attached <see cref="PageData"/> then
        /// it goes to these files filters for permission to index.
        /// 
        /// If the file has an attached <see cref="PageData"/> then
        /// those Page filters get put on top, and then runs on top.
        /// 
        /// Both the entire chain of SearchableVPPs and SearchableFiles have to approve for the file to be indexed.
        /// So you can exclude entire VPPs.
        /// </summary>
        bool ShouldIndex(UnifiedFile file);

        /// <summary>
        /// Should this file be indexed? 
        /// If the file does not have an attached <see cref="PageData"/> then
        /// it goes to these files filters for permission to index.
        /// 
        /// If the file has an attached <see cref="PageData"/> then
        /// those Page filters get put on top, and then runs on top.
        /// 
        /// Both the entire chain of SearchableVPPs and SearchableFiles have to approve for the file to be indexed.
        /// So you can exclude entire VPPs.
        /// 
        /// Meant for safer use.
        /// </summary>
        bool TryShouldIndex(UnifiedFile file, out bool resutl);

        /// <summary>
        /// If the file does not have an attached <see cref="PageData"/> then
        /// it goes to these files filters for permission to index.
        /// 
        /// If the file has an attached <see cref="PageData"/> then
        /// those Page filters get put on top, and then runs on top.
        /// 
        /// Both the entire chain of SearchableVPPs and SearchableFiles have to approve for the file to be indexed.
        /// So you can exclude entire VPPs.
        /// </summary>
        IndexResult Index(UnifiedFile file);

        /// <summary>
        /// If the file does not have an attached <see cref="PageData"/> then
        /// it goes to these files filters for permission to index.
        /// 
        /// If the file has an attached <see cref="PageData"/> then
        /// those Page filters get put on top, and then runs on top.
        /// 
        /// Both the entire chain of SearchableVPPs and SearchableFiles have to approve for the file to be indexed.
        /// So you can exclude entire VPPs.
        /// </summary>
        IndexResult Index(UnifiedFile file, IndexFileOptions options);

        /// <summary>
        /// Indexes many files
        /// </summary>
        BulkResult Index(IEnumerable<UnifiedFile> files);

        /// <summary>
        /// Indexes many files
        /// </summary>
        BulkResult Index(IEnumerable<UnifiedFile> files,  IndexFileOptions options);

        /// <summary>
        /// Deletes documents from the document store.
        /// </summary>
        DeleteResult Delete(UnifiedFile file);

        /// <summary>
        /// Deletes documents from the document store.
        /// 
        /// Prefer to use this version when you're working with events or other places that don't throw.
        /// Since it doesn't matter, and just returns bool true, or false in regards to errors.
        /// </summary>
        bool TryDelete(UnifiedFile file, out DeleteResult result);

        /// <summary>
        /// How many pages should be retrieved at a time and sent to be indexed?
        /// Or in other words, how often should we write to the index while constructing the index?
        /// </summary>
        int PageBatchSize { get; set; }

        /// <summary>
        /// How many files should be retrieved at a time and sent to be indexed?
        /// Or in other words, how often should we write to the index while constructing the index?
        /// </summary>
        int FileBatchSize { get; set; }
    }
}
