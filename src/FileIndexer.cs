/*
 * Collects files from the CMS file providers that the conventions allow and sends them to the
 * search index in batches through the inherited indexing methods. A single shared instance holds
 * the conventions and batch size used by every call. ReIndex scans the providers, pre-filters and
 * test-opens each file, then indexes the survivors batch by batch. It reports progress through a
 * callback, checks a stop function between batches, and finally deletes entries timestamped before
 * the run started. The other Index overloads reject page files, optionally filter through
 * ShouldIndex (provider convention first, then file convention) and pass the rest to the base
 * indexer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EPiServer.Web.Hosting;
using EPiServer.Core;
using System.Web.Hosting;
using System.Xml.Serialization;
using System.IO;
using Jalrelix.Api;
using Jalrelix.Helpers;
using Jalrelix.EPiServer.Cms.Conventions;
using System.ComponentModel.Composition;
using Jalrelix.Api.Querying;
using log4net;
using EPiServer.Configuration;

namespace Jalrelix.EPiServer.Cms
{
    /// <summary>
    /// </summary>
    public class FileIndexer : BaseIndexer, IFileIndexer
    {
        #region Singleton / constructor

        /// <summary>
        /// Created once when the type initializes. Every caller shares this instance, so changing
        /// Conventions or FileBatchSize affects all later indexing.
        /// </summary>
        private static readonly FileIndexer instance = new FileIndexer();

        /// <summary>
        /// The singleton instance of this FileIndexer
        /// </summary>
        public static IFileIndexer Instance { get { return instance; } }

        /// <summary>
        /// Private constructor for the singleton class.
        /// </summary>
        private FileIndexer()
        {
            // ShouldIndex and both provider scans read ShouldIndexVPPConvention and
            // ShouldIndexFileConvention from this object, so a replacement must supply both.
            Conventions = new DefaultFileIndexerConventions();

            // This size also sets how many files ReIndex and the collection Index overload send
            // per batch.
            FileBatchSize = 5;                  // Number of checks on updated files in every iteration.
            Invisible = true;                   // Specifies if indexing of files has to be logged in the dashboard.
        }
        #endregion

        #region Properties

        /// <summary>
        /// "Convention" that this FileIndexer will base its decisions on
        /// </summary>
        public IFileIndexerConventions Conventions { get; set; }

        /// <summary>
        /// Number of checks on updated files in every iteration.
        /// </summary>
        public int FileBatchSize { get; set; }

        /// <summary>
        /// Specifies if indexing of files has to be logged in the dashboard
        /// </summary>
        public bool Invisible { get; set; }
        #endregion

        #region IFileIndexer


        /// <summary>
        /// Reindexes the files of all VirtualPathProviders related to the FileIndexer bounded by the convention. Excluding the Page VPP.
        /// </summary>
        public virtual FileIndexer.ReIndexResult ReIndex()
        {
            // Runs the full reindex with a status callback that discards messages and a stop check
            // that returns false. It therefore runs through every batch and the stale-entry
            // delete.
            return ReIndex(crawl => { }, () => { return false; });
        }
        
        /// <summary>
		/// Status message reported during reindexing.
		/// </summary>
        public class ReIndexStatus
        {
            public string Message { get; set; }
            public bool IsError { get; set; }
        }

        /// <summary>
        /// Gets the result of the operation
        /// </summary>
        public class ReIndexResult
        {
            public string Message { get; set; }
            public TimeSpan ExecutionTime { get; set; }
            public int IndexingCount { get; set; }
            public int NumberOfFileErrors { get; set; }
            public int NumberOfBatchErrors { get; set; }
            public bool HasErrors
            {
                // True when either counter is above zero. PrintReport appends the error lines only
                // in that case.
                get { return NumberOfBatchErrors > 0 || NumberOfFileErrors > 0; }
            }

            public string PrintReport()
            {
                StringBuilder sb = new StringBuilder();
                // Minutes come from the truncated TotalMinutes and seconds from the Seconds
                // component. For example, a run of 125 seconds gives 2 and 5.
                sb.AppendFormat("{0}.\nExecutionTime: {1}\nNumber of files indexed: {2}\n", Message, string.Concat((int)ExecutionTime.TotalMinutes, "minutes ", ExecutionTime.Seconds % 60, "seconds"), IndexingCount);
                if (HasErrors)
                {
                    sb.AppendFormat("Number of file errors: {0}\nNumber of batch errors: {1}", NumberOfFileErrors, NumberOfBatchErrors);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reindexes the files of all VirtualPathProviders related to the FileIndexer bounded by the convention. Excluding the Page VPP.
        /// </summary>
        public virtual FileIndexer.ReIndexResult ReIndex(Action<ReIndexStatus> statusAction, Func<bool> isStopped)
        {
            // Keeps only unified providers whose convention answer equals true and whose root is
            // not the page directory root. Providers of other types are dropped, and so is the one
            // rooted at the page directory.
            IEnumerable<VirtualPathUnifiedProvider> vppList =
                VirtualPathHandler.Instance.VirtualPathProviders.Keys.Where(vpp =>
                {
                    if (vpp is VirtualPathUnifiedProvider)
                    {
                        if (Conventions.ShouldIndexVPPConvention.ShouldIndex(vpp) == true)
                            return !((VirtualPathUnifiedProvider)vpp).VirtualPathRoot.Equals(VirtualPathHandler.PageDirectoryRootVirtualPath);
                    }
                    return false;
                }).Select(vpp => (VirtualPathUnifiedProvider)vpp);
            List<UnifiedFile> files = new List<UnifiedFile>();
            foreach (var vpp in vppList)
            {
                // Resolves the provider root through the hosting environment. A root that does not
                // come back as a UnifiedDirectory is skipped with a warning rather than failing
                // the run.
                VirtualDirectory rootDirectory = GenericHostingEnvironment.Instance.VirtualPathProvider.GetDirectory(vpp.VirtualPathRoot);

                if (rootDirectory is UnifiedDirectory)
                    files.AddRange(GetFiles((UnifiedDirectory)rootDirectory));
                else
                    logger.Warn(string.Format("Only 'UnifiedDirectory' can be indexed by the {0}", typeof(FileIndexer).Name));

            }

            // Taken after the providers are scanned but before filtering and batching. The closing
            // delete removes UnifiedFile entries whose timestamp is earlier than this moment.
            var startTime = DateTime.Now;
            var totalCount = 0;
            var iFileErrors = 0;
            var iBatchErrors = 0;

            // Grows by the same amounts as totalCount. It feeds the progress messages, while
            // totalCount feeds the result.
            var actCount = 0;

            var filteredFiles = new List<UnifiedFile>();                        // filter out all the files that do not fit the conventions.

            // A file enters filteredFiles only if it passes ShouldIndex and can be opened for
            // reading with access checks bypassed. Any exception here, including a
            // FileIndexerException from a failing convention, counts as one file error and drops
            // that file.
            foreach (var unifiedFile in files)
            {
                Stream f = null;
                try
                {
                    if (ShouldIndex(unifiedFile))
                    {
                        unifiedFile.BypassAccessCheck = true;
                        f = unifiedFile.Open(FileMode.Open, FileAccess.Read);
                        f.Close();

                        filteredFiles.Add(unifiedFile);
                    }
                }
                catch (Exception ex)
                {
                    iFileErrors++;
                    string msg = "An error occured while filtering File: {0}. {1}. (see log for more information)";
                    logger.Error(string.Format(msg, unifiedFile.Name, ex.Message));
                    statusAction(new ReIndexStatus { Message = string.Format(msg, unifiedFile.Name, ex.Message), IsError = true });
                }
                finally
                {
                    if (f != null)
                        f.Close();
                }
            }
            
            
            
            // With 12 files and a batch size of 5, i runs from 0 to 2 and the batches hold 5, 5
            // and 2 files. At i = 3, 15 is not below 12, so the loop ends.
            for (var i = 0; i * FileBatchSize < filteredFiles.Count(); i++)             // Batches indexing per determined size.
            {
                // Stopping returns at a batch boundary and skips the stale-entry delete, so
                // entries not reindexed in this run stay in the index.
                if (isStopped())
                {
                    statusAction(new ReIndexStatus { Message = "Reindexing stopped.", IsError = false });
                    return new ReIndexResult { Message = "Reindexing stopped", ExecutionTime = DateTime.Now - startTime, IndexingCount = totalCount, NumberOfFileErrors = iFileErrors, NumberOfBatchErrors = iBatchErrors };
                }
                List<UnifiedFile> batch = filteredFiles.Skip(i * FileBatchSize).Take(FileBatchSize).ToList();          // Get all relevant UnifiedFiles.
                if (batch.Any())                                                            // The length (might == 0) equals the indexed count if y doesn't exceed the count of updated files, so only send if there are any files.
                {
                    // The range is given as counts already sent. For example, the second batch of
                    // 5 reports "Indexing files: 5 to 10.".
                    statusAction(new ReIndexStatus { Message = string.Format("Indexing files: {0} to {1}.", actCount, actCount + batch.Count), IsError = false });
                    try
                    {
                        // FilterFiles is off because these files already passed ShouldIndex above.
                        // Leaving it on would evaluate the conventions a second time per file.
                        var result = Index(batch, new IndexFileOptions { FilterFiles = false });   // Add batch to revisions

                        foreach (var item in result.Items)
                        {
                            if (!item.Ok)
                            {
                                iFileErrors++;
                                string msg = "An error occured while indexing (File): {0}.";
                                logger.Error(string.Format(msg, item.Error));
                                statusAction(new ReIndexStatus { Message = string.Format(msg, item.Error), IsError = true });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception from the whole call counts once as a batch error, however
                        // many files the batch held, and the loop goes on with the next batch.
                        iBatchErrors++;
                        string msg = "An exception occured while indexing (Batch): {0}. {1}";
                        logger.Error(string.Format(msg, e.ExplainIndexException(), string.Empty), e);
                        statusAction(new ReIndexStatus { Message = string.Format(msg, e.ExplainIndexException(), "(see log for more information)"), IsError = true });
                    }
                    // Counts advance even when the batch threw or had failed items, so
                    // IndexingCount is the number of files sent, not the number indexed
                    // successfully.
                    actCount = actCount + batch.Count;
                    totalCount = totalCount + batch.Count;
                }
            }

            // A failing delete is logged as a warning and reported as an error status. It does not
            // change the error counters or the completion message.
            try
            {
                // Only the providers re-indexed here, so page files, which PageIndexer keeps, stay.
                foreach (var vpp in vppList)
                {
                    EPiSearchClient.Instance.Delete<UnifiedFile>((x) => Filters.Before(x.GetTimestamp(), startTime) & x.Provider.ProviderName.Match(vpp.ProviderName)); // remove records that are no longer available or have been updated.
                }
            }
            catch (Exception deleteException)
            {
                string msg = "An exception occured while deleting non occurrences. {0}. {1}";
                logger.Warn(string.Format(msg, deleteException.Message, string.Empty), deleteException);
                statusAction(new ReIndexStatus { Message = string.Format(msg, deleteException.Message, "(see log for more information)"), IsError = true });
            }

            return new ReIndexResult { Message = "Reindexing completed", ExecutionTime = DateTime.Now - startTime, IndexingCount = totalCount, NumberOfFileErrors = iFileErrors, NumberOfBatchErrors = iBatchErrors };

        }

        protected static readonly ILog logger = LogManager.GetLogger(typeof(FileIndexer));		// Logger for information output.

        /// <summary>
        /// Indexes the files of all VirtualPathProviders related to the FileIndexer bounded by the convention. Excluding the Page VPP.
        /// </summary>
        public virtual BulkResult IndexAll()
        {
            // Uses the same provider selection as ReIndex but skips the pre-filter and test-open.
            // Index(files) applies default options, so ShouldIndex filters lazily and any
            // exception it throws reaches the caller.
            IEnumerable<VirtualPathUnifiedProvider> vppList =
                VirtualPathHandler.Instance.VirtualPathProviders.Keys.Where(vpp =>
                {
                    if (vpp is VirtualPathUnifiedProvider)
                    {
                        if (Conventions.ShouldIndexVPPConvention.ShouldIndex(vpp) == true)
                            return !((VirtualPathUnifiedProvider)vpp).VirtualPathRoot.Equals(VirtualPathHandler.PageDirectoryRootVirtualPath);
                    }
                    return false;
                }).Select(vpp => (VirtualPathUnifiedProvider)vpp);
            List<UnifiedFile> files = new List<UnifiedFile>();
            foreach (var vpp in vppList)
            {
                VirtualDirectory rootDirectory = GenericHostingEnvironment.Instance.VirtualPathProvider.GetDirectory(vpp.VirtualPathRoot);

                if (rootDirectory is UnifiedDirectory)
                    files.AddRange(GetFiles((UnifiedDirectory)rootDirectory));
                else
                    logger.Warn(string.Format("Only 'UnifiedDirectory' can be indexed by the {0}", typeof(FileIndexer).Name));
                      
            }
            return Index(files);
        }

        /// <summary>
        /// Indexes all files and sub directories.
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public virtual BulkResult Index(UnifiedDirectory dir)
        {
            dir.ValidateNotNullArgument("dir");
            return Index(dir, new IndexFileOptions());
        }

        /// <summary>
        /// Indexes all files and sub directories.
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public virtual BulkResult Index(UnifiedDirectory dir, IndexFileOptions options)
        {
            dir.ValidateNotNullArgument("dir");
            options.ValidateNotNullArgument("options");

            // Gathers the whole directory tree first, then hands it to the collection overload.
            // That overload rejects page files and filters according to options.
            return Index(GetFiles(dir), options);
        }
        #endregion

        #region privates
        /// <summary>
        /// Recurses depth first, returning this directory's files followed by each subdirectory's
        /// files in order. An entry that is not a UnifiedFile or UnifiedDirectory makes the casts
        /// throw InvalidCastException.
        /// </summary>
        private IEnumerable<UnifiedFile> GetFiles(UnifiedDirectory dir)
        {
            var results = dir.Files.Cast<UnifiedFile>().ToList();

            foreach (UnifiedDirectory childDir in dir.Directories)
            {
                results.AddRange(GetFiles(childDir));
            }

            return results;
        }
        #endregion
        #region IIndexFileExtensions
        
        /// <summary>
		/// Returns 'true' if the supplied 'file' is allowed to be indexed by all conventions that implements the 'IFileIndexerConventions'-Interfaces.
		/// </summary>
		/// <param name="file">Provides details about the current 'UnifiedFile' being handled</param>
		/// <returns>'True' if 'file' allowed to be indexed</returns>
		public bool ShouldIndex(UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");

            bool result = false;

            // The file convention is consulted only when the provider convention answers exactly
            // true. If either convention throws, the exception is rewrapped as
            // FileIndexerException with the original as its inner exception.
            try
            {
                result = Conventions.ShouldIndexVPPConvention.ShouldIndex(file.Provider) == true;
            }
            catch (Exception ex)
            {
                throw new FileIndexerException(string.Format("The 'ShouldIndex' function could not be evaluated for VPP: {0}. {1}", file.Provider, ex.Message), ex);
            }

            if (result)
            {
                try
                {
                    result = Conventions.ShouldIndexFileConvention.ShouldIndexFile(file) == true;
                }
                catch (Exception ex)
                {
                    throw new FileIndexerException(string.Format("The 'ShouldIndex' function could not be evaluated for File: {0}. {1}", file.Name, ex.Message), ex);
                }
            }

            return result;
        }

        /// <summary>
		/// Returns 'true' if the supplied 'file' is allowed to be indexed by all conventions that implements the 'IFileIndexerConventions'-Interfaces.
		/// </summary>
		/// <param name="file">Provides details about the current 'UnifiedFile' being handled</param>
		/// <param name="result">True if indexing is allowed for the current 'file'. False if it's conventions have not been fulfilled or it has been supplied twice for indexing.</param>
		/// <returns>'True' if 'TryShouldIndex' completed successfully</returns>
		public bool TryShouldIndex(UnifiedFile file, out bool result)
        {
            // Turns any exception from ShouldIndex into a logged warning, a false result and a
            // false return. A true return with a false result means the conventions rejected the
            // file, while a false return means no decision could be made.
            file.ValidateNotNullArgument("file");

            try
            {
                result = this.ShouldIndex(file);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("The 'TryShouldIndex' function could not be evaluated for File: {0}. {1}", file.Name, ex.Message), ex);
                result = default(bool);
                return false;
            }
        }

        /// <summary>
        /// Indexes single UnifiedFile. Revisions made to UnifiedFile prior to Index-call will be persisted.
        /// </summary>
        /// <param name="file"></param>
        public virtual IndexResult Index(UnifiedFile file)
        {
            file.ValidateNotNullArgument("file");

            return this.Index(file, new IndexFileOptions());
        }

        /// <summary>
        /// Indexes single UnifiedFile. Revisions made to UnifiedFile prior to Index-call will be persisted.
        /// </summary>
        /// <param name="file"></param>
        public virtual IndexResult Index(UnifiedFile file, IndexFileOptions options)
        {
            file.ValidateNotNullArgument("file");
            options.ValidateNotNullArgument("options");
            // Page files are rejected outright, and the exception message points to PageIndexer.
            if (file.IsPageFile())
            {
                throw new PageIndexerException(string.Format("To index page files use {0}", typeof(PageIndexer).Name));
            }
            // When filtering is on and the file fails the conventions, null is returned and
            // base.Index is never called. Callers must therefore handle a null result.
            if (options.FilterFiles && !ShouldIndex(file))                                           // if the uerer wants us to filter Files, and the file doesn't pass the convention...
            {
                return null;                                                        // return nothing because the file get's deleted.
            }
            
            return base.Index(file);
        }

        /// <summary>
        /// Indexes the files supplied. Revisions made to UnifiedFile prior to Index-call will be persisted.
        /// </summary>
        /// <param name="files"></param>
        public virtual BulkResult Index(IEnumerable<UnifiedFile> files)
        {
            files.ValidateNotNullArgument("files");

            return this.Index(files, new IndexFileOptions());
        }

        /// <summary>
        /// Indexes the files supplied. Revisions made to UnifiedFile prior to Index-call will be persisted.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="options"></param>
        public virtual BulkResult Index(IEnumerable<UnifiedFile> files, IndexFileOptions options)
        {
            files.ValidateNotNullArgument("files");
            options.ValidateNotNullArgument("options");

            // One page file anywhere in the set rejects the whole call before anything is indexed.
            // This check enumerates the sequence once, before filtering is applied.
            if (files.Any(x => x.IsPageFile()))
            {
                throw new PageIndexerException(string.Format("To index non page files use {0}", typeof(FileIndexer).Name));
            }
            if (options.FilterFiles)                                            // if the uerer wants us to filter Files...
            {
                // Where is lazy, so ShouldIndex runs, and any FileIndexerException surfaces, only
                // when Index(files, FileBatchSize) enumerates the sequence.
                files = files.Where(ShouldIndex);                               // remove Files that do not fit the conventions.
            }

            return Index(files, FileBatchSize);
        }

        /// <summary>
        /// Deletes a file. 
        /// </summary>
        /// <param name="file"></param>
        /// <returns>DeleteResult</returns>
        public virtual DeleteResult Delete(UnifiedFile file)
        {
            // Both delete methods only add this null check before delegating to the base indexer.
            file.ValidateNotNullArgument("file");

            return base.Delete(file);
        }

        /// <summary>
        /// Deletes a file depending on the given file
        /// </summary>
        /// <param name="file"></param>
        /// <param name="result"></param>
        public virtual bool TryDelete(UnifiedFile file, out DeleteResult result)
        {
            file.ValidateNotNullArgument("file");

            return base.TryDelete(file, out result);
        }
        #endregion
    }
}
