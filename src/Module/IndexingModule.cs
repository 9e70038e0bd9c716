/*
 * Mirrors CMS page and file events into the search index: page create, check-in, save and publish,
 * and file check-in, change, copy and move all index the item, while page and file deletes remove
 * it. When an indexer reports itself invisible, items to be indexed are queued instead, and a
 * thread-pool wait drains the queue in batches whenever it is signalled and every five seconds.
 * Each delete first takes the queue's lock and drains the queue, so a background drain and a
 * delete never run at the same time. Directory events walk the tree below the directory and apply
 * the file operation to each file found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Web.Hosting;
using log4net;
using Jalrelix.Api;

namespace Jalrelix.EPiServer.Cms.Module
{
    /// <summary>
    /// The initialization engine runs this after the web initialization module; Initialize wires up
    /// the handlers and Uninitialize removes the same set.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(global::EPiServer.Web.InitializationModule))]
    public class IndexingModule : IInitializableModule
    {
        /// <summary>
        /// Shared by every handler; failures are logged here before being rethrown or swallowed.
        /// </summary>
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Pages waiting to be indexed while the page indexer is invisible; 1000 is only the
        /// initial capacity, not a limit. The queue object also serves as the lock that serialises
        /// draining and deleting.
        /// </summary>
        private static readonly Queue<PageData> pageIndexingQueue = new Queue<PageData>(1000);
        /// <summary>
        /// Starts unsignaled; a Set wakes the registered wait so the queue drains without waiting
        /// out the five-second timeout, and as an AutoResetEvent each Set releases one callback.
        /// </summary>
        private static readonly AutoResetEvent pageIndexQueuePing = new AutoResetEvent(false);
        /// <summary>
        /// Kept so Uninitialize can cancel the periodic wait; this is an instance field while the
        /// queue it serves is static.
        /// </summary>
        private RegisteredWaitHandle pageIndexQueueEventHandle;

        /// <summary>
        /// File counterpart of the page queue, with its own lock, event and wait handle used the
        /// same way.
        /// </summary>
        private static readonly Queue<UnifiedFile> fileIndexingQueue = new Queue<UnifiedFile>(1000);
        private static readonly AutoResetEvent fileIndexQueuePing = new AutoResetEvent(false);
        private RegisteredWaitHandle fileIndexQueueEventHandle;

        public void Initialize(global::EPiServer.Framework.Initialization.InitializationEngine context)
        {
            // Conventions go onto the shared client before any handler is registered, so the first
            // event already indexes with them.
            CmsClientConventions.ApplyCmsConventions(EPiSearchClient.Instance);
            RegisterEventHandlersForIndexing();
        }

        private void RegisterEventHandlersForIndexing()
        {
            DataFactory.Instance.CreatedPage += DataFactory_CreatedPage;
            DataFactory.Instance.SavedPage += DataFactory_SavedPage;
            DataFactory.Instance.DeletingPage += DataFactory_DeletingPage;
            DataFactory.Instance.DeletingPageLanguage += DataFactory_DeletingPageLanguage;
            DataFactory.Instance.MovedPage += DataFactory_MovedPage;
            // Check-in reuses the created-page handler, which fetches the page again and indexes
            // it.
            DataFactory.Instance.CheckedInPage += DataFactory_CreatedPage;
            DataFactory.Instance.PublishedPage += DataFactory_PublishedPage;
            // executeOnlyOnce is false and the timeout is 5000 ms, so IndexPageQueue runs on every
            // signal and also every five seconds without one, retrying whatever is still queued.
            pageIndexQueueEventHandle = ThreadPool.RegisterWaitForSingleObject(pageIndexQueuePing, IndexPageQueue, null, 5000, false);

            UnifiedFile.UnifiedFileCheckedIn += Instance_IndexUnifiedFile;
            UnifiedFile.UnifiedFileChanged += Instance_IndexUnifiedFile;
            UnifiedFile.UnifiedFileCopied += Instance_IndexUnifiedFile;
            // Hooked to the deleting event, before removal, so GetFile can still walk to the file
            // and its index entry can be removed.
            UnifiedFile.UnifiedFileDeleting += Instance_DeleteUnifiedFile;
            UnifiedFile.UnifiedFileMoved += Instance_IndexUnifiedFile;
            UnifiedDirectory.UnifiedDirectoryCopied += Instance_IndexUnifiedDirectory;
            UnifiedDirectory.UnifiedDirectoryDeleting += Instance_DeleteUnifiedDirectory;
            UnifiedDirectory.UnifiedDirectoryMoved += Instance_IndexUnifiedDirectory;
            fileIndexQueueEventHandle = ThreadPool.RegisterWaitForSingleObject(fileIndexQueuePing, IndexFileQueue, null, 5000, false);
        }

        /// <summary>
        /// The page is reloaded from its reference in the event args and handed to Index, which
        /// either indexes it now or queues it.
        /// </summary>
        private static void DataFactory_CreatedPage(object sender, PageEventArgs e)
        {
            var page = DataFactory.Instance.GetPage(e.PageLink);
            Index(page);
        }

        private static void DataFactory_SavedPage(object sender, PageEventArgs e)
        {
            var page = DataFactory.Instance.GetPage(e.PageLink);
            Index(page);
        }

        private static void DataFactory_PublishedPage(object sender, PageEventArgs e)
        {
            var page = DataFactory.Instance.GetPage(e.PageLink);
            Index(page);
        }

        /// <summary>
        /// Removes every language version: each branch is fetched with its own language selector
        /// and deleted separately.
        /// </summary>
        private static void DataFactory_DeletingPage(object sender, PageEventArgs e)
        {
            var allLanguages = DataFactory.Instance.GetLanguageBranches(e.PageLink);
            foreach (var language in allLanguages)
            {
                var page = DataFactory.Instance.GetPage(language.PageLink, new LanguageSelector(language.LanguageBranch));
                Delete(page);
            }
        }

        /// <summary>
        /// The args are cast to PageLanguageEventArgs to read the single branch being removed, so
        /// only that language version is deleted.
        /// </summary>
        private static void DataFactory_DeletingPageLanguage(object sender, PageEventArgs e)
        {
            var page = DataFactory.Instance.GetPage(e.PageLink, new LanguageSelector(((PageLanguageEventArgs)e).LanguageBranch));
            Delete(page);
        }

        private static void DataFactory_MovedPage(object sender, PageEventArgs e)
        {
            // Moves between different page providers, or onto a provider entry point, are ignored,
            // so nothing is indexed or removed for them.
            if (DataFactory.Instance.GetPageProvider(e.PageLink).ProviderKey != DataFactory.Instance.GetPageProvider(e.TargetLink).ProviderKey
                || DataFactory.Instance.ProviderMap.IsEntryPoint(e.TargetLink))
            {
                return;
            }
            var allLanguages = DataFactory.Instance.GetLanguageBranches(e.PageLink);
            foreach (var language in allLanguages)
            {
                var page = DataFactory.Instance.GetPage(language.PageLink, new LanguageSelector(language.LanguageBranch));
                // A move can change whether a page belongs in the index, so each language version
                // is checked again: indexed if it should be, otherwise removed.
                PageIndexer.Instance.TryShouldIndex(page, out var shouldIndex);
                if (shouldIndex)
                {
                    Index(page);
                }
                else
                {
                    // TryDelete ignores the outcome and, unlike Delete, neither takes the queue
                    // lock nor drains the queue.
                    TryDelete(page);
                }
            }
        }

        private static void Instance_IndexUnifiedDirectory(object sender, UnifiedVirtualPathEventArgs e)
        {
            // A non-empty NewVirtualPath wins so the item is looked up at its new location;
            // otherwise VirtualPath is used.
            var virtualPath = string.IsNullOrEmpty(e.NewVirtualPath) ? e.VirtualPath : e.NewVirtualPath;
            var directory = GetDirectory(virtualPath);
            // GetDirectory logs and returns null when the path can't be walked, and the event is
            // then ignored.
            if (directory != null)
            {
                Index(directory);
            }
        }

        private static void Instance_IndexUnifiedFile(object sender, UnifiedVirtualPathEventArgs e)
        {
            var virtualPath = string.IsNullOrEmpty(e.NewVirtualPath) ? e.VirtualPath : e.NewVirtualPath;
            var file = GetFile(virtualPath);
            if (file != null)
            {
                Index(file);
            }
        }

        /// <summary>
        /// Uses the same path choice as the index handlers and removes every file beneath the
        /// directory.
        /// </summary>
        private static void Instance_DeleteUnifiedDirectory(object sender, UnifiedVirtualPathEventArgs e)
        {
            var virtualPath = string.IsNullOrEmpty(e.NewVirtualPath) ? e.VirtualPath : e.NewVirtualPath;
            var directory = GetDirectory(virtualPath);
            if (directory != null)
            {
                Delete(directory);
            }
        }

        private static void Instance_DeleteUnifiedFile(object sender, UnifiedVirtualPathEventArgs e)
        {
            var virtualPath = string.IsNullOrEmpty(e.NewVirtualPath) ? e.VirtualPath : e.NewVirtualPath;
            var file = GetFile(virtualPath);
            if (file != null)
            {
                Delete(file);
            }
        }

        /// <summary>
        /// Detaches exactly the handlers added in RegisterEventHandlersForIndexing, including the
        /// created handler on check-in, so no event indexes after shutdown.
        /// </summary>
        public void Uninitialize(global::EPiServer.Framework.Initialization.InitializationEngine context)
        {
            DataFactory.Instance.CreatedPage -= DataFactory_CreatedPage;
            DataFactory.Instance.SavedPage -= DataFactory_SavedPage;
            DataFactory.Instance.DeletingPage -= DataFactory_DeletingPage;
            DataFactory.Instance.DeletingPageLanguage -= DataFactory_DeletingPageLanguage;
            DataFactory.Instance.MovedPage -= DataFactory_MovedPage;
            DataFactory.Instance.CheckedInPage -= DataFactory_CreatedPage;
            DataFactory.Instance.PublishedPage -= DataFactory_PublishedPage;
            // The handle is null if the wait was never registered.
            if (pageIndexQueueEventHandle != null)
            {
                // Stops the periodic callback; anything still queued at this point is not drained
                // here.
                pageIndexQueueEventHandle.Unregister(pageIndexQueuePing);
            }

            UnifiedFile.UnifiedFileCheckedIn -= Instance_IndexUnifiedFile;
            UnifiedFile.UnifiedFileChanged -= Instance_IndexUnifiedFile;
            UnifiedFile.UnifiedFileCopied -= Instance_IndexUnifiedFile;
            UnifiedFile.UnifiedFileDeleting -= Instance_DeleteUnifiedFile;
            UnifiedFile.UnifiedFileMoved -= Instance_IndexUnifiedFile;
            UnifiedDirectory.UnifiedDirectoryCopied -= Instance_IndexUnifiedDirectory;
            UnifiedDirectory.UnifiedDirectoryDeleting -= Instance_DeleteUnifiedDirectory;
            UnifiedDirectory.UnifiedDirectoryMoved -= Instance_IndexUnifiedDirectory;
            if (fileIndexQueueEventHandle != null)
            {
                fileIndexQueueEventHandle.Unregister(fileIndexQueuePing);
            }
        }

        /// <summary>
        /// Required by IInitializableModule; nothing is preloaded.
        /// </summary>
        public void Preload(string[] parameters)
        {
        }

        /// <summary>
        /// Indexes one page at once, or queues it while the page indexer is invisible; a direct
        /// failure is logged with the page link and rethrown to the code that raised the event.
        /// </summary>
        private static void Index(PageData page)
        {
            if (PageIndexer.Instance.Invisible)
            {
                // Taken under the queue's lock: a drain running on the thread pool must not see
                // the queue change under it.
                lock (pageIndexingQueue)
                {
                    pageIndexingQueue.Enqueue(page);
                }
                // Wakes the background drain at once instead of waiting for the timeout.
                pageIndexQueuePing.Set();
                return;
            }

            try
            {
                PageIndexer.Instance.Index(page);
            }
            catch (Exception ex)
            {
                logger.Error($"An exception occured while indexing (PageData): {page.PageLink}. {ex.ExplainIndexException()}.", ex);
                throw;
            }
        }

        /// <summary>
        /// Under the queue lock, pending queued pages are indexed first and only then is this page
        /// removed, so a queued copy can't be indexed after its deletion; the lock is re-entrant,
        /// so the drain inside runs under the same hold.
        /// </summary>
        private static void Delete(PageData page)
        {
            try
            {
                Monitor.Enter(pageIndexingQueue);
                IndexPageQueue();

                PageIndexer.Instance.Delete(page);
            }
            catch (Exception ex)
            {
                // A 404 from the index is logged but swallowed; any other error is rethrown after
                // logging.
                logger.Error($"An exception occured while deleting (PageData): {page.PageLink}. {ex.ExplainDeleteException(page.GetType(), page.GetIndexId())}.", ex);

                // If it's a 404 error we know the index is missing the page.
                if (!ex.Is404())
                {
                    throw;
                }
            }
            finally
            {
                Monitor.Exit(pageIndexingQueue);
            }
        }

        private static void TryDelete(PageData page)
        {
            PageIndexer.Instance.TryDelete(page, out var _);
        }

        /// <summary>
        /// Thread-pool callback for both signals and timeouts; TryEnter skips this run when a
        /// delete or an earlier drain holds the lock, and the next signal or timeout tries again.
        /// </summary>
        private static void IndexPageQueue(object state, bool timedOut)
        {
            if (Monitor.TryEnter(pageIndexingQueue))
            {
                try
                {
                    IndexPageQueue();
                }
                finally
                {
                    Monitor.Exit(pageIndexingQueue);
                }
            }
        }

        /// <summary>
        /// The caller must hold the queue lock. Each pass moves queued pages into a list and
        /// indexes them in one call; a failed batch is logged and dropped, not queued again, and
        /// the loop runs until the queue is empty.
        /// </summary>
        private static void IndexPageQueue()
        {
            while (pageIndexingQueue.Any())
            {
                var pages = new List<PageData>();
                for (var i = 0; i < pageIndexingQueue.Count; i++)
                {
                    pages.Add(pageIndexingQueue.Dequeue());
                }

                try
                {
                    PageIndexer.Instance.Index(pages);
                }
                catch (Exception ex)
                {
                    logger.Error($"An exception occured while indexing (PageData). {ex.ExplainIndexException()}.", ex);
                }
            }
        }

        /// <summary>
        /// Checked-out versioning files are skipped outright, neither indexed nor queued. Whether
        /// to queue is decided by FileIndexer.Invisible even for page files, which are then sent to
        /// PageIndexer when indexed directly.
        /// </summary>
        private static void Index(UnifiedFile file)
        {
            // If the file is checked out, don't index
            if (file.TryAsVersioningFile(out var versioningFile) && versioningFile.IsCheckedOut)
            {
                return;
            }

            if (FileIndexer.Instance.Invisible)
            {
                // Taken under the queue's lock: a drain running on the thread pool must not see
                // the queue change under it.
                lock (fileIndexingQueue)
                {
                    fileIndexingQueue.Enqueue(file);
                }
                fileIndexQueuePing.Set();
                return;
            }

            try
            {
                if (file.IsPageFile())
                {
                    PageIndexer.Instance.Index(file);
                }
                else
                {
                    FileIndexer.Instance.Index(file);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"An exception occured while indexing (UnifiedFile): {file.PermanentLinkVirtualPath}. {ex.ExplainIndexException()}.", ex);
                throw;
            }
        }

        /// <summary>
        /// Same drain-then-delete order as the page Delete, under the file queue lock, and a 404 is
        /// tolerated in the same way.
        /// </summary>
        private static void Delete(UnifiedFile file)
        {
            try
            {
                Monitor.Enter(fileIndexingQueue);
                IndexFileQueue();

                if (file.IsPageFile())
                {
                    PageIndexer.Instance.Delete(file);
                }
                else
                {
                    FileIndexer.Instance.Delete(file);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"An exception occured while deleting (UnifiedFile): {file.PermanentLinkVirtualPath}. {ex.ExplainDeleteException(file.GetType(), file.GetIndexId())}.", ex);

                // If it's a 404 error we know the index is missing the file.
                if (!ex.Is404())
                {
                    throw;
                }
            }
            finally
            {
                Monitor.Exit(fileIndexingQueue);
            }
        }

        private static void IndexFileQueue(object state, bool timedOut)
        {
            if (Monitor.TryEnter(fileIndexingQueue))
            {
                try
                {
                    IndexFileQueue();
                }
                finally
                {
                    Monitor.Exit(fileIndexingQueue);
                }
            }
        }

        /// <summary>
        /// Each batch is split between the two indexers by IsPageFile; if the page indexer throws,
        /// the file part of that batch is skipped and the whole batch is only logged.
        /// </summary>
        private static void IndexFileQueue()
        {
            while (fileIndexingQueue.Any())
            {
                var files = new List<UnifiedFile>();
                for (var i = 0; i < fileIndexingQueue.Count; i++)
                {
                    files.Add(fileIndexingQueue.Dequeue());
                }

                try
                {
                    PageIndexer.Instance.Index(files.Where(x => x.IsPageFile()));
                    FileIndexer.Instance.Index(files.Where(x => !x.IsPageFile()));
                }
                catch (Exception ex)
                {
                    logger.Error($"An exception occured while indexing (UnifiedFile). {ex.ExplainIndexException()}.", ex);
                }
            }
        }

        /// <summary>
        /// Depth-first: the files of each subdirectory are indexed before this directory's own
        /// files, and directories are never indexed themselves, only files.
        /// </summary>
        private static void Index(UnifiedDirectory directory)
        {
            foreach (var subDirectory in directory.GetDirectories())
            {
                Index(subDirectory);
            }
            foreach (var file in directory.GetFiles())
            {
                Index(file);
            }
        }

        /// <summary>
        /// Each file goes through Delete, which takes the file queue lock and drains the queue
        /// again; a non-404 failure ends the walk and leaves the remaining files in place.
        /// </summary>
        private static void Delete(UnifiedDirectory directory)
        {
            foreach (var subDirectory in directory.GetDirectories())
            {
                Delete(subDirectory);
            }
            foreach (var file in directory.GetFiles())
            {
                Delete(file);
            }
        }

        /// <summary>
        /// Walks the virtual path one segment at a time from the root directory named by the first
        /// segment, setting BypassAccessCheck on each directory before listing it. For "/A/B/c.pdf"
        /// the segments are A, B and c.pdf: start at "/A/", descend into B, then pick the file
        /// c.pdf.
        /// </summary>
        private static UnifiedFile GetFile(string path)
        {
            // Ex: virtualPath = "/EPiSearch/File/3.1e6c5540c7474a55bdd02c860763a531.pdf";
            try
            {
                var splitPath = path.Substring(1).Split('/');
                var directory = (UnifiedDirectory)GenericHostingEnvironment.Instance.VirtualPathProvider.GetDirectory("/" + splitPath[0] + "/");
                for (var i = 1; i < splitPath.Length - 1; i++)
                {
                    directory.BypassAccessCheck = true;
                    // Names are compared case-sensitively; when no child matches, First throws,
                    // and that exception or a failed cast is logged and turned into a null result.
                    directory = directory.GetDirectories().Where(d => d.Name == splitPath[i]).First();
                }
                directory.BypassAccessCheck = true;
                return directory.GetFiles().Where(f => f.Name == splitPath[splitPath.Length - 1]).First();
            }
            catch (Exception ex)
            {
                logger.Error($"An exception occured while getting file (UnifiedFile). {path}.", ex);
            }

            return null;
        }

        /// <summary>
        /// Same walk as GetFile, except that the last segment is not descended into: "/A/B/" splits
        /// into A, B and an empty segment, which yields directory B.
        /// </summary>
        private static UnifiedDirectory GetDirectory(string path)
        {
            try
            {
                var splitPath = path.Substring(1).Split('/');
                var directory = (UnifiedDirectory)GenericHostingEnvironment.Instance.VirtualPathProvider.GetDirectory("/" + splitPath[0] + "/");
                for (var i = 1; i < splitPath.Length - 1; i++)
                {
                    directory.BypassAccessCheck = true;
                    directory = directory.GetDirectories().Where(d => d.Name == splitPath[i]).First();
                }
                directory.BypassAccessCheck = true;

                return directory;
            }
            catch (Exception ex)
            {
                logger.Error($"An exception occured while getting directroy (UnifiedDirectory). {path}.", ex);
            }

            return null;
        }
    }
}
