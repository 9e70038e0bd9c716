/*
 * Declares how stored files are put into the search index and removed from it, without any pages
 * involved. It offers a full rebuild (ReIndex, optionally with a progress callback and a stop
 * check), IndexAll, indexing a whole directory branch, single and bulk Index overloads, and
 * Delete. ShouldIndex and TryShouldIndex expose the filtering decision, which is configured
 * through the Conventions property. FileBatchSize sets how many files are written to the index at
 * a time.
 */
using System;
using System.Collections.Generic;
using EPiServer.Web.Hosting;
using Jalrelix.Api;
using Jalrelix.EPiServer.Cms.Conventions;

namespace Jalrelix.EPiServer.Cms
{
    /// <summary>
    /// Every Index overload takes either UnifiedFile, a sequence of them or a UnifiedDirectory,
    /// optionally with IndexFileOptions. The progress overload of ReIndex reports through
    /// FileIndexer.ReIndexStatus and receives a Func&lt;bool&gt; to ask whether to stop. Each Try
    /// method returns a bool and hands its value back through an out parameter.
    /// </summary>
    public interface IFileIndexer
    {
        /// <summary>
        /// Should the indexer be invisible when building up searches?
        /// </summary>
        bool Invisible { get; set; }

        /// <summary>
        /// A convention for building up a hierarchy manually
        /// </summary>
        IFileIndexerConventions Conventions { get; set; }

        /// <summary>
        /// Wipes the index and loads all files from all providers
        /// </summary>
        FileIndexer.ReIndexResult ReIndex();

        /// <summary>
        /// WARNING: experimental. You can use this on really big sites to show progress, and allow 
        /// you to specify the most accurate batch sizes. But some of the batch sizes 
        /// could remain fixed for a while.
        /// 
        /// Wipes the index and loads all files from all providers.
        /// An Action<ProgressSnapshot> how is far we've got
        /// A bool func for that if we should IsStopped
        /// </summary>
        FileIndexer.ReIndexResult ReIndex(Action<FileIndexer.ReIndexStatus> statusAction, Func<bool> isStopped);

        /// <summary>
        /// Index all will index all files, loading the whole site.
        /// 
        /// After you have filtered them (with the usual filters), 
        /// it will take your batch file sizes and start loading, batching and adding the documents 
        /// to the index.
        /// </summary>
        BulkResult IndexAll();

        /// <summary>
        /// Indexes from a certain directory and down the branch.
        /// </summary>
        BulkResult Index(UnifiedDirectory dir);

        /// <summary>
        /// Indexes from a certain directory and down the branch.
        /// </summary>
        BulkResult Index(UnifiedDirectory dir, IndexFileOptions options);

        /// <summary>
        /// Well.. Should this file be indexed?
        /// </summary>
        bool ShouldIndex(UnifiedFile file);

        /// <summary>
        /// Well.. Should this file be indexed?
        /// Meant for safer use.
        /// </summary>
        bool TryShouldIndex(UnifiedFile file, out bool resutl);

        /// <summary>
        /// Indexes a single file
        /// </summary>
        IndexResult Index(UnifiedFile file);

        /// <summary>
        /// Indexes a single file
        /// </summary>
        IndexResult Index(UnifiedFile file, IndexFileOptions options);

        /// <summary>
        /// Indexes many files
        /// </summary>
        BulkResult Index(IEnumerable<UnifiedFile> files);

        /// <summary>
        /// Indexes many files
        /// </summary>
        BulkResult Index(IEnumerable<UnifiedFile> files, IndexFileOptions options);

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
        /// How many files should be retrieved at a time and sent to be indexed?
        /// Or in other words, how often should we write to the index while constructing the index?
        /// </summary>
        int FileBatchSize { get; set; }
    }
}
