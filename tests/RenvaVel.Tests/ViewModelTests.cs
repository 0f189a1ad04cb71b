/*
 * Tests MangaForYouViewModel directly against a database file in isolated storage. Parallel test
 * runs are disabled because every test shares that store and the app's static state. Fresh wipes
 * the store so each test starts from an empty database, and AddManga inserts a manga through
 * InsertNewMangaIntoDatabase's @-separated field string and finds it again by its link. Writes are
 * checked by opening a second view model on the same file.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using DBDataContext.Model;
using DBViewModel.ViewModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvaVel.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// Connection string for the test database, where the isostore: prefix places the file
        /// inside isolated storage.
        /// </summary>
        private const string Db = "Data Source=isostore:Test/MangaForYou.sdf";

        private static MangaForYouViewModel Fresh()
        {
            // Removing the whole user store deletes the database file, so the new view model works
            // on an empty database.
            IsolatedStorageFile.GetUserStoreForApplication().Remove();
            return new MangaForYouViewModel(Db);
        }

        private static Manga AddManga(MangaForYouViewModel vm, string link, bool auto)
        {
            int count = 0;
            // Fields are name, completed flag, image, description, folder, auto-download flag and
            // link, in that order. bool's True/False text is accepted, and the link also serves as
            // the unique key used to find the row.
            vm.InsertNewMangaIntoDatabase("Name " + link + "@false@img.png@desc@folder" + link + "@" + auto + "@" + link, ref count);
            vm.LoadAllMangas();
            return vm.AllMangas.Single(m => m.DataLinkDownload == link);
        }

        [Fact]
        public void Browse()
        {
            MangaForYouViewModel vm = Fresh();
            Manga first = AddManga(vm, "a", false);
            Manga second = AddManga(vm, "b", true);
            // Chapters are inserted out of order, yet the per-manga list comes back sorted. Names
            // use a space where file names use an underscore, and numbers are padded to three
            // digits.
            vm.InsertChapters(first, "B", 1, 2, first.FolderName);
            vm.InsertChapters(first, "A", 1, 2, first.FolderName);
            vm.InsertChapters(second, "C", 1, 1, second.FolderName);

            vm.GetChapterListByMangaId(first.MangaId);
            Assert.Equal(new[] { "A 001", "A 002", "B 001", "B 002" }, vm.AllChapters.Select(c => c.ChapterName));
            vm.LoadAllChapters();
            Assert.Equal(5, vm.AllChapters.Count);
            Assert.Equal(first.MangaId, vm.LoadMangaDefault().MangaId);
            Assert.Equal("b", vm.GetMangaById(second.MangaId).DataLinkDownload);
            Chapter c001 = vm.GetChapterByChapterFileName("C_001");
            // Lookups return the same tracked instance, so Assert.Same holds.
            Assert.Same(c001, vm.GetChaptersById(c001.ChapterId));
            Assert.Same(second, vm.GetFirstMangaHasAutoDownload());
            // The first manga's four chapters are also undownloaded, yet C_001 of the
            // auto-download manga is returned. Once C_001 is marked downloading, none is left.
            Assert.Same(c001, vm.GetFirstIsNotDownloadedChapter());

            vm.UpdateDownloadingById(c001.ChapterId);
            Assert.Null(vm.GetFirstIsNotDownloadedChapter());
        }

        [Fact]
        public void BrowseEmptyOrUnknown()
        {
            MangaForYouViewModel vm = Fresh();
            Assert.Null(vm.LoadMangaDefault());
            Assert.Null(vm.GetFirstMangaHasAutoDownload());
            Assert.Null(vm.GetFirstIsNotDownloadedChapter());
            Assert.Null(vm.GetChapterByChapterFileName("A_001"));
            // Id lookups throw InvalidOperationException for a missing row, while file-name
            // lookups and first-match queries return null.
            Assert.Throws<InvalidOperationException>(() => vm.GetChaptersById(1));
            Assert.Throws<InvalidOperationException>(() => vm.GetMangaById(1));
        }

        [Fact]
        public void ChangesAreStoredAndSeenByANewViewModel()
        {
            MangaForYouViewModel vm = Fresh();
            Manga manga = AddManga(vm, "a", false);
            vm.InsertChapters(manga, "A", 1, 4, "f");
            vm.LoadAllChapters();
            int[] ids = vm.AllChapters.Select(c => c.ChapterId).ToArray();

            // Each update returns true when the row exists. Downloading sets IsDownloaded to 2 and
            // downloaded sets 1. Need-to-download resets it to 0, so ids[2] goes from 2 back to 0,
            // and the file-name update sets A_004 to 1, giving 2, 1, 0, 1.
            Assert.True(vm.UpdateDownloadingById(ids[0]));
            Assert.True(vm.UpdateIsDownloadedByChapterId(ids[1]));
            Assert.True(vm.UpdateDownloadingById(ids[2]));
            Assert.True(vm.UpdateNeedToDownloadByChapterId(ids[2]));
            Assert.True(vm.UpdateChapterByChapterFileName("A_004"));
            vm.UpdateCurrentIndexByChapterID(ids[1], 5);
            vm.UpdateIsAutoDownloadByMangaId(manga.MangaId, true);
            vm.UpdateMangaFolderName(manga.MangaId, "renvavel");
            // An edit made directly on a tracked entity is also stored once SaveChangesToDB runs.
            manga.Description = "changed";
            vm.SaveChangesToDB();

            // A second view model on the same file sees every change, so they were written and not
            // only cached.
            MangaForYouViewModel again = new MangaForYouViewModel(Db);
            again.LoadAllChapters();
            Assert.Equal(new[] { 2, 1, 0, 1 }, again.AllChapters.Select(c => c.IsDownloaded));
            Assert.Equal(5, again.GetChaptersById(ids[1]).CurrentIndex);
            Manga stored = again.GetMangaById(manga.MangaId);
            Assert.True(stored.IsAutoDownload);
            Assert.Equal("renvavel", stored.FolderName);
            Assert.Equal("changed", stored.Description);
        }

        [Fact]
        public void ChangesToUnknownIdsAreRefused()
        {
            MangaForYouViewModel vm = Fresh();
            // For an unknown id, boolean updates return false, the index update does nothing, and
            // manga updates throw.
            Assert.False(vm.UpdateNeedToDownloadByChapterId(9));
            Assert.False(vm.UpdateDownloadingById(9));
            Assert.False(vm.UpdateIsDownloadedByChapterId(9));
            Assert.False(vm.UpdateChapterByChapterFileName("A_009"));
            vm.UpdateCurrentIndexByChapterID(9, 1);
            Assert.Throws<InvalidOperationException>(() => vm.UpdateIsAutoDownloadByMangaId(9, true));
            Assert.Throws<InvalidOperationException>(() => vm.UpdateMangaFolderName(9, "x"));
        }

        [Fact]
        public void Insert()
        {
            MangaForYouViewModel vm = Fresh();
            int count = 0;
            // count rises only when a row is inserted. Here true in the second field sets
            // IsCompleted, and the fifth field becomes FolderName.
            vm.InsertNewMangaIntoDatabase("One@true@one.png@first@one@false@http://files.example/one.xml", ref count);
            Assert.Equal(1, count);
            vm.LoadAllMangas();
            Manga manga = vm.AllMangas.Single();
            Assert.True(manga.IsCompleted);
            Assert.Equal("one", manga.FolderName);

            vm.InsertChapters(manga, "A", 7, 9, "one");
            MangaForYouViewModel again = new MangaForYouViewModel(Db);
            again.GetChapterListByMangaId(manga.MangaId);
            Assert.Equal(new[] { "A_007", "A_008", "A_009" }, again.AllChapters.Select(c => c.ChapterFileName));
            Assert.Equal(new[] { "A 007", "A 008", "A 009" }, again.AllChapters.Select(c => c.ChapterName));
            Assert.Equal("http://files.example/manga/one/A_007.zip", again.AllChapters[0].ChapterFileLink);
            Assert.All(again.AllChapters, c => Assert.Equal(0, c.IsDownloaded + c.CurrentIndex));
            Assert.Equal(3, again.AllChapters.Select(c => c.ChapterId).Distinct().Count());
        }

        [Fact]
        public void InsertRefusesDuplicatesAndBadQueries()
        {
            MangaForYouViewModel vm = Fresh();
            int count = 0;
            // A second manga with the same link is skipped without error, leaving count at 1. A
            // query with six fields throws IndexOutOfRangeException and a non-boolean flag throws
            // FormatException, and neither adds a row.
            vm.InsertNewMangaIntoDatabase("One@true@one.png@first@one@false@link", ref count);
            vm.InsertNewMangaIntoDatabase("Two@false@two.png@second@two@true@link", ref count);
            Assert.Equal(1, count);
            Assert.Throws<IndexOutOfRangeException>(() => vm.InsertNewMangaIntoDatabase("Three@false@x@y@z@true", ref count));
            Assert.Throws<FormatException>(() => vm.InsertNewMangaIntoDatabase("Three@yes@x@y@z@true@other", ref count));
            vm.LoadAllMangas();
            Assert.Single(vm.AllMangas);
        }

        [Fact]
        public void ReferenceDatabaseHoldsMangaOne()
        {
            // Copies the database shipped with the tests to the path the Db connection string
            // uses, then checks its seeded manga 1.
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            store.Remove();
            // A new store handle is taken after Remove before the folder is created.
            store = IsolatedStorageFile.GetUserStoreForApplication();
            store.CreateDirectory("Test");
            using (Stream output = store.CreateFile("Test/MangaForYou.sdf"))
            {
                output.Write(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Database/MangaForYou.sdf")));
            }
            MangaForYouViewModel vm = new MangaForYouViewModel(Db);
            Manga manga = vm.LoadMangaDefault();
            Assert.Equal(1, manga.MangaId);
            Assert.Equal("RenvaVel", manga.Name);
            Assert.False(manga.IsAutoDownload);
            Assert.Equal("http://files.example/manga/renvavel.xml", manga.DataLinkDownload);
        }
    }
}
