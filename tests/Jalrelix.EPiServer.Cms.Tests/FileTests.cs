/*
 * File jobs: file and folder events mirrored by the module (J2), the file indexer API (J6) and the
 * file and provider conventions (J7).
 */
using System.Linq;
using System.Web.Hosting;
using EPiServer.Web.Hosting;
using Jalrelix.Api;
using Jalrelix.EPiServer.Cms.Conventions;
using NUnit.Framework;
using static Jalrelix.EPiServer.Cms.Tests.Cms;

namespace Jalrelix.EPiServer.Cms.Tests
{
    /// <summary>
    /// Exercises file indexing through real file operations and through the file indexer API. Files
    /// are written via the CMS helpers into the visible Global and Documents providers. The tests
    /// wait with Eventually for background work, then check the index by document id or by virtual
    /// path. Other tests cover page files, which the file indexer refuses and the page indexer
    /// accepts, the Hidden provider, a full re-index, and how file and provider rules combine.
    /// </summary>
    public class FileTests
    {
        [Test]
        public void ChangedCopiedMovedAndDeletedFilesAreMirrored()
        {
            var path = "/Global/" + Unique("file") + ".txt";
            var file = Write(path);
            // The id is read from the file at the path before any copy or move happens.
            var id = FileId(path);
            Eventually(() => Indexed(id));

            file.CopyTo(path + ".copy");
            var copyId = FileId(path + ".copy");
            Eventually(() => Indexed(copyId));
            ((UnifiedFile)VirtualPathHandler.Instance.GetFile(path + ".copy")).MoveTo(path + ".moved");
            // After the move, the copy keeps its document id and only its VirtualPath field
            // changes. No hit may remain under the old copy path.
            Eventually(() => Hit(copyId).Document["VirtualPath"].ToString() == path + ".moved");
            Assert.That(EPiSearchClient.Instance.Search<UnifiedFile>().Filter(x => x.VirtualPath.Match(path + ".copy")).GetResult().Hits, Is.Empty);

            file.Delete();
            // Checked at once without Eventually, so removal must be done by the time Delete
            // returns.
            Assert.That(Indexed(id), Is.False);
        }

        [Test]
        public void PageFilesGoThroughThePageIndexer()
        {
            UnifiedFile file;
            PublishWithFile(Unique("Owner"), out file);
            DrainPageQueue();
            // Removes the file's document after the queue is drained, so only the later write can
            // bring it back.
            EPiSearchClient.Instance.Delete(typeof(UnifiedFile), FileId(file.VirtualPath));

            Write(file.VirtualPath, "changed");

            Eventually(() => Indexed(FileId(file.VirtualPath)));
            // The owning page's site id on the hit shows the write went through the page indexer
            // rather than the plain file route.
            Assert.That(Hit(FileId(file.VirtualPath)).Document["SiteId"].ToString(), Is.EqualTo("test"));
        }

        [Test]
        public void FolderCopyMoveAndDeleteReachEveryFileBelow()
        {
            var folder = Folder("/Global/" + Unique("folder") + "/").VirtualPath;
            Write(folder + "a.txt");
            Write(Folder(folder + "sub/").VirtualPath + "b.txt");
            var ids = new[] { FileId(folder + "a.txt"), FileId(folder + "sub/b.txt") };
            // Only the deeper file is awaited before the folder operations start.
            Eventually(() => Indexed(ids[1]));

            // Copies get documents under their new paths. The move keeps the original ids and only
            // updates their paths, as the wait on ids[1] shows.
            Folder(folder).CopyTo(folder.TrimEnd('/') + "-copy/");
            Eventually(() => Indexed(FileId(folder.TrimEnd('/') + "-copy/a.txt")) && Indexed(FileId(folder.TrimEnd('/') + "-copy/sub/b.txt")));
            var moved = folder.TrimEnd('/') + "-moved/";
            Folder(folder).MoveTo(moved);
            Eventually(() => Hit(ids[1]).Document["VirtualPath"].ToString() == moved + "sub/b.txt");

            Folder(moved).Delete();
            // Deleting the moved folder must remove both original documents, including the one in
            // the subfolder.
            Assert.That(ids.Any(Indexed), Is.False);
        }

        [Test]
        public void CheckedOutFilesAreSkippedUntilCheckedIn()
        {
            var path = "/Documents/" + Unique("manual") + ".txt";
            var file = (VersioningFile)Folder("/Documents/").CreateFile(path.Substring("/Documents/".Length));
            // Checked out before the write, so the draft content must stay out of the index until
            // CheckIn.
            file.CheckOut();
            Write(path, "draft");
            // The marker file in another provider is indexed after the draft write. Once the
            // marker appears, the draft's absence is taken as a real skip rather than a delay.
            var other = Write("/Global/" + Unique("marker") + ".txt");
            Eventually(() => Indexed(FileId(other.VirtualPath)));
            Assert.That(Indexed(FileId(path)), Is.False);

            file.CheckIn("done");

            Eventually(() => Indexed(FileId(path)));
        }

        [Test]
        public void IndexingADirectorySendsItsFilesInBatchesAndRefusesPageFiles()
        {
            var folder = Folder("/Global/" + Unique("batch") + "/");
            // Seven files are written straight to disk and an eighth is created in a subfolder,
            // giving the eight successful items. The last one is reached only through recursion.
            foreach (var name in new[] { "1", "2", "3", "4", "5", "6", "7" }) System.IO.File.WriteAllText(System.IO.Path.Combine(folder.LocalPath, name + ".txt"), name);
            Folder(folder.VirtualPath + "sub/").CreateFile("8.txt");

            var result = FileIndexer.Instance.Index(folder);

            Assert.That(result.Items.Count(x => x.Ok), Is.EqualTo(8));
            UnifiedFile pageFile;
            PublishWithFile(Unique("Owner"), out pageFile);
            // Both the single and the list overload refuse a file from a page folder.
            Assert.Throws<PageIndexerException>(() => FileIndexer.Instance.Index(pageFile));
            Assert.Throws<PageIndexerException>(() => FileIndexer.Instance.Index(new[] { pageFile }));
        }

        [Test]
        public void FilesOfProvidersHiddenFromTheFileManagerAreNotIndexed()
        {
            var hidden = Write("/Hidden/" + Unique("secret") + ".txt");

            Assert.That(FileIndexer.Instance.ShouldIndex(hidden), Is.False);
            // For a file the rules refuse, Index returns null rather than a result, and deleting
            // it must not throw.
            Assert.That(FileIndexer.Instance.Index(hidden), Is.Null);
            Assert.DoesNotThrow(() => hidden.Delete());
        }

        [Test]
        public void ReIndexTakesEveryFileOfTheVisibleProvidersButNotThePageFolders()
        {
            var hidden = Write("/Hidden/" + Unique("hidden") + ".txt");
            UnifiedFile pageFile;
            PublishWithFile(Unique("Owner"), out pageFile);
            // The expected count is every file on disk under the two visible providers, subfolders
            // included. Hidden files and page-folder files are not part of this sum.
            var expected = new[] { "/Global/", "/Documents/" }.Sum(x => System.IO.Directory.GetFiles(Folder(x).LocalPath, "*", System.IO.SearchOption.AllDirectories).Length);

            var result = FileIndexer.Instance.ReIndex();

            Assert.That(result.Message, Is.EqualTo("Reindexing completed"));
            Assert.That(result.IndexingCount, Is.EqualTo(expected));
            Assert.That(Indexed(FileId(hidden.VirtualPath)), Is.False);
        }

        [Test]
        public void LaterFileRulesAreAskedFirstAndFallBackToEarlierOnes()
        {
            var conventions = new DefaultFileIndexerConventions();
            var native = Write("/Global/" + Unique("rule") + ".txt");
            var versioning = Write("/Documents/" + Unique("rule") + ".txt");

            // The later rule, for VersioningFile, answers for a versioning file. A native file
            // falls back to the earlier rule and is refused, while fresh default conventions still
            // accept it.
            conventions.ForInstancesOf<UnifiedFile>().ShouldIndex(x => false);
            conventions.ForInstancesOf<VersioningFile>().ShouldIndex(x => true);

            Assert.That(conventions.ShouldIndexFileConvention.ShouldIndexFile(versioning), Is.True);
            Assert.That(conventions.ShouldIndexFileConvention.ShouldIndexFile(native), Is.False);
            Assert.That(new DefaultFileIndexerConventions().ShouldIndexFileConvention.ShouldIndexFile(native), Is.True);
        }

        [Test]
        public void TheProviderRuleReplacesThePreviousOne()
        {
            var conventions = new DefaultFileIndexerConventions();
            var provider = (VirtualPathProvider)Write("/Hidden/" + Unique("rule") + ".txt").Provider;
            Assert.That(conventions.ShouldIndexVPPConvention.ShouldIndex(provider), Is.False);

            // Of the two chained ShouldIndex calls, only the last stays in force. It accepts
            // versioning providers only, so the native Hidden provider is still refused.
            conventions.ForVPP().ShouldIndex(x => true).ShouldIndex(x => x is VirtualPathVersioningProvider);

            Assert.That(conventions.ShouldIndexVPPConvention.ShouldIndex(provider), Is.False);
            Assert.That(new VisibleInFilemanagerVPPIndexingConvention().ShouldIndex(provider), Is.False);
        }
    }
}
