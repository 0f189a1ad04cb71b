/*
 * Wraps one LINQ to SQL data context, opened from a connection string, and exposes its manga and
 * chapter tables to bound UI through properties that raise change notifications. The load methods
 * replace AllMangas or AllChapters with a new collection, and the lookup methods return the first
 * matching row. Most update methods change a tracked entity and then call SubmitChanges at once,
 * so each call writes straight to the database. A chapter's download state is kept in
 * IsDownloaded: 0 to download, 2 downloading, 1 downloaded. Manga rows are parsed from
 * '@'-separated strings, and chapter rows are generated with zero-padded numbers. Every method
 * shares the same context, so entities returned by one method and edited by a caller are saved by
 * the next SubmitChanges from any method.
 */
using System;
using System.Linq;
using DBDataContext.Model;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Linq;

namespace DBViewModel.ViewModel
{
    public class MangaForYouViewModel : INotifyPropertyChanged
    {
        #region MangaForYouDataContext declare & initial

        //Khai bao 
        private MangaForYouDataContext MangaForYouDB;

        //Khoi tao ham khoi tao voi bien connectionString
        public MangaForYouViewModel(string connectionString)
        {
            //Khoi tao MangaForYouDataContext moi voi bien connectionString
            MangaForYouDB = new MangaForYouDataContext(connectionString);
        }

        #region SaveChangesToDB

        /// <summary>
        /// Writes every pending insert or change in the shared context, including edits a caller
        /// made directly to entities returned by the lookup methods.
        /// </summary>
        public void SaveChangesToDB()
        {
            MangaForYouDB.SubmitChanges();
        }

        #endregion

        #endregion

        #region Source

        /// <summary>
        /// These are backing fields for the bound properties. Assigning them directly would skip
        /// PropertyChanged, so the UI would not refresh.
        /// </summary>
        private ObservableCollection<Manga> _allMangas;
        private ObservableCollection<Chapter> _allChapters;
        private List<Chapter> _chaptersList;


        #endregion

        #region Properties

        #region INotify Members
 
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Setting a new collection raises PropertyChanged. Adding items to the current
        /// ObservableCollection raises only its own CollectionChanged.
        /// </summary>
        public ObservableCollection<Manga> AllMangas
        {
            get { return _allMangas; }
            set
            {
                _allMangas = value;
                NotifyPropertyChanged("AllMangas");
            }
        }

        public ObservableCollection<Chapter> AllChapters
        {
            get { return _allChapters; }
            set
            {
                _allChapters = value;
                NotifyPropertyChanged("AllChapters");
            }
        }

        public List<Chapter> ChaptersList
        {
            get { return _chaptersList; }
            set
            {
                _chaptersList = value;
                NotifyPropertyChanged("ChaptersList");
            }
        }

        #endregion

        #region Methods for get data from database

        #region Get All Mangas

        public void LoadAllMangas()
        {
            // The query runs when the ObservableCollection constructor enumerates it. Any failure
            // is swallowed, and AllMangas keeps its previous value, which is null if nothing was
            // loaded before.
            try
            {
                //Load danh sach tu DB vao Item[]
                IQueryable<Manga> mangasInDB = from Manga allMangas in MangaForYouDB.Mangas
                                               select allMangas;
                //Set Item[] cho AllMangaInDB
                AllMangas = new ObservableCollection<Manga>(mangasInDB);
            }
            catch { }
        }

        #endregion

        #region Get AllChapters

        public void LoadAllChapters()
        {
            try
            {
                //Load danh sach tu DB vao Item[]
                IQueryable<Chapter> chaptersInDB = from Chapter allChapters in MangaForYouDB.Chapters
                                                   select allChapters;
                //Set Item[] cho AllChapters
                AllChapters = new ObservableCollection<Chapter>(chaptersInDB);
            }
            catch { }
        }

        #endregion

        #region Get Manga default

        public Manga LoadMangaDefault()
        {
            Manga mangaTempDefault;
            try
            {
                // There is no orderby, so "first" is whatever row the database returns first. On
                // an empty table First throws, and the catch turns that into null.
                mangaTempDefault = (from Manga manga in MangaForYouDB.Mangas
                                    select manga).First();
            }
            catch
            { return null; }
            return mangaTempDefault;
        }

        #endregion

        #region GetChapterListByMangaId

        public void GetChapterListByMangaId(int mangaId)
        {
            // Results go into the same AllChapters property that LoadAllChapters fills, so the
            // last call wins. The sort is string order. Zero padding from InsertChapters keeps "X
            // 009" before "X 010", but "X 1000" sorts before "X 999".
            try
            {
                //Kiem tra, neu co trong Database thi lay ra
                IOrderedQueryable<Chapter> chapterInDB = from Chapter chapters in MangaForYouDB.Chapters
                                                         where chapters._mangaId == mangaId
                                                         orderby chapters.ChapterName
                                                         select chapters;
                //Gan vao collection chapters
                AllChapters = new ObservableCollection<Chapter>(chapterInDB);
            }
            catch { }
        }

        #endregion

        #region GetChaptersById

        public Chapter GetChaptersById(int chapterId)
        {
            // There is no try here, so a missing id makes First throw InvalidOperationException to
            // the caller.
            Chapter chapterInDB = (from Chapter chap in MangaForYouDB.Chapters
                                   where chap.ChapterId == chapterId
                                   select chap).First();
            return chapterInDB;
        }

        #endregion

        #region GetMangaById

        public Manga GetMangaById(int mangaId)
        {
            // A missing id throws InvalidOperationException, because no catch is present.
            Manga mangaInDB = (from Manga manga in MangaForYouDB.Mangas
                               where manga.MangaId == mangaId
                               select manga).First();
            return mangaInDB;
        }

        #endregion

        #endregion

        #region Get Chapter by ChapterId

        #region UpdateNeedToDownloadByChapterId

        /// <summary>
        /// Update IsDownloaded is 0: Need to download
        /// </summary>
        public bool UpdateNeedToDownloadByChapterId(int chapterId)
        {
            // Returns false when the id is not found or the save fails. If SubmitChanges throws,
            // the changed value stays pending in the context and is written by the next successful
            // SubmitChanges.
            try
            {
                //Kiem tra i, neu co trong Database thi lay ra
                Chapter chapterInDB = (from Chapter chap in MangaForYouDB.Chapters
                                       where chap.ChapterId == chapterId
                                       select chap).First();
                //Chap dang o trang thai chuan bi download
                chapterInDB.IsDownloaded = 0;
                //save changed DB
                MangaForYouDB.SubmitChanges();
                return true;
            }
            catch { return false; }
        }

        #endregion

        #region UpdateDownloadingById

        /// <summary>
        /// Update IsDonwloaded is 2 : Downloading
        /// </summary>
        public bool UpdateDownloadingById(int chapterId)
        {
            // Sets state 2. Chapters left in state 2 are not picked up again by
            // GetFirstIsNotDownloadedChapter, which looks only for 0.
            try
            {
                //Kiem tra i, neu co trong Database thi lay ra
                Chapter chapterInDB = (from Chapter chap in MangaForYouDB.Chapters
                                       where chap.ChapterId == chapterId
                                       select chap).First();
                //Chap dang download, status = 2
                chapterInDB.IsDownloaded = 2;
                //save changed DB
                MangaForYouDB.SubmitChanges();
                return true;
            }
            catch { return false; }
        }

        #endregion

        #region UpdateIsDownloadedByChapterId

        /// <summary>
        /// Update IsDonwloaded is 1 : Downloaded
        /// </summary>
        public bool UpdateIsDownloadedByChapterId(int chapterId)
        {
            // Sets state 1. This has the same effect as UpdateChapterByChapterFileName, but the
            // row is found by id.
            try
            {
                //Kiem tra i, neu co trong Database thi lay ra
                Chapter chapterInDB = (from Chapter chap in MangaForYouDB.Chapters
                                       where chap.ChapterId == chapterId
                                       select chap).First();
                //Chap da download xong, status = 1
                chapterInDB.IsDownloaded = 1;
                //save changed DB
                MangaForYouDB.SubmitChanges();
                return true;
            }
            catch { return false; }
        }

        #endregion

        #endregion

        #region GetChapterByChapterFileName

        public Chapter GetChapterByChapterFileName(string tag)
        {
            // The tag is compared with names built by InsertChapters as prefix_NNN, for example
            // "P_007". Returns null when nothing matches.
            try
            {
                //Kiem tra i, neu co trong Database thi lay ra
                Chapter chapterInDB = (from Chapter chap in MangaForYouDB.Chapters
                                       where chap.ChapterFileName == tag
                                       select chap).First();
                return chapterInDB;
            }
            catch { return null; }
        }

        #endregion

        #region Update chapter by Chapter Name

        public bool UpdateChapterByChapterFileName(string tag)
        {
            // If several chapters share a file name, only the first one returned is marked
            // downloaded.
            try
            {
                //Kiem tra i, neu co trong Database thi lay ra
                Chapter chapterInDB = (from Chapter chap in MangaForYouDB.Chapters
                                       where chap.ChapterFileName == tag
                                       select chap).First();
                //Chap da download xong, status = 1
                chapterInDB.IsDownloaded = 1;
                //save changed DB
                MangaForYouDB.SubmitChanges();
                return true;
            }
            catch { return false; }
        }

        #endregion

        #region UpdateCurrentIndexByChapterID

        //Hàm cập nhật vị trí trang đang đọc của chapter
        public void UpdateCurrentIndexByChapterID(int chapterId, int curIndex)
        {
            // Saves the reading position. Failures are silent, and the caller cannot tell whether
            // the position was stored.
            try
            {
                //Kiểm tra nếu có chapter đó rồi thì lấy ra
                Chapter chapterInDB = (from Chapter chap in MangaForYouDB.Chapters
                                       where chap.ChapterId == chapterId
                                       select chap).First();
                //Luu vi tri trang hien tai
                chapterInDB.CurrentIndex = curIndex;
                //save changed DB
                MangaForYouDB.SubmitChanges();
            }
            catch { }
        }

        #endregion

        #region Get GetFirstIsNotDownloadedChapter

        public Chapter GetFirstIsNotDownloadedChapter()
        {
            // Finds chapters in state 0 that belong to a manga with IsAutoDownload set. Without an
            // orderby, which matching chapter comes first depends on the database. Returns null
            // when none is found.
            try
            {                
                //Get chapter dau tien chua download cua manga tu dong download
                var chapterInDB = (from chap in MangaForYouDB.Chapters //Tu bang Chapter
                                  join c in MangaForYouDB.Mangas  //Join voi bang Manga
                                  on chap._mangaId equals c.MangaId //Dieu kien bang nhau
                                  where chap.IsDownloaded == 0 && c.IsAutoDownload == true //Find theo dieu kien nay
                                  select chap).First(); //Chi select bang Chapter

                //Tra ve chapter
                return chapterInDB;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Get List Manga, Chapter, insert OnSubmit database

        #region InsertNewMangaIntoDatabase

        public void InsertNewMangaIntoDatabase(string query, ref int countUpdatedMangas)
        {
            string[] mangaFields = query.Split('@');

            Manga newManga = new Manga();

            newManga.Name = mangaFields[0];
            // Boolean.Parse accepts only "true" or "false" in any case. Other text throws a
            // FormatException, and a string with fewer than seven fields throws an
            // IndexOutOfRangeException. Neither is caught here.
            newManga.IsCompleted = Boolean.Parse(mangaFields[1]);
            newManga.ImageName = mangaFields[2];
            newManga.Description = mangaFields[3];
            newManga.FolderName = mangaFields[4];
            newManga.IsAutoDownload = Boolean.Parse(mangaFields[5]);
            newManga.DataLinkDownload = mangaFields[6];

            //Check nếu database chưa có Manga đó thì mới thêm mới
            List<Manga> sqlResult = MangaForYouDB.Mangas.Where(m => m.DataLinkDownload == newManga.DataLinkDownload).ToList();

            // A manga counts as already present when its DataLinkDownload matches an existing row.
            // In that case nothing is inserted and the counter is left as it was.
            if (sqlResult.Count == 0)
            {
                MangaForYouDB.Mangas.InsertOnSubmit(newManga);
                MangaForYouDB.SubmitChanges();
                // The counter is passed by ref, so a caller can total the new mangas across many
                // calls.
                countUpdatedMangas ++;
            }
        }

        #endregion                

        #region GetChapterList, insertOnSubmit()...

        /// <summary>
        /// Insert list of chapters
        /// </summary>
        public void InsertChapters(Manga manga, string prefix, int startNum, int endNum, string strFolderName)
        {
            // The range is inclusive. When startNum is greater than endNum no chapter is added,
            // but SubmitChanges still runs.
            for (int i = startNum; i <= endNum; i++)
            {
                //Create new chap
                Chapter newChapter = new Chapter();
                // The manga must already be saved, or MangaId will not yet hold its database key.
                newChapter._mangaId = manga.MangaId;
                //ES.Northwind_88_001
                newChapter.ChapterFileName = prefix + "_" + i.ToString("D3");
                // "D3" pads to at least three digits. With prefix "P" and i = 7, the file name is
                // "P_007", the name is "P 007", and the link ends in "/P_007.zip". A value of 1234
                // stays "1234". The folder name is copied into the link at insert time.
                newChapter.ChapterFileLink = string.Format("http://files.example/manga/{0}/{1}_{2}.zip", strFolderName, prefix, i.ToString("D3"));
                //ES.Northwind 88 001
                newChapter.ChapterName = prefix + " " + i.ToString("D3");
                newChapter.CurrentIndex = 0;
                newChapter.IsDownloaded = 0;

                //Them moi vao Datacontext
                MangaForYouDB.Chapters.InsertOnSubmit(newChapter);
            }
            // All chapters are queued first and written in a single SubmitChanges. There is no
            // duplicate check, so running the same range twice inserts the rows again.
            MangaForYouDB.SubmitChanges();
        }

        #endregion

        #endregion

        #region GetFirstMangaHasAutoDownload

        public Manga GetFirstMangaHasAutoDownload()
        {
            try
            {                
                // Returns null when no manga has auto download turned on. Otherwise it returns the
                // first one the database yields.
                var mangaInDB = (from m in MangaForYouDB.Mangas where m.IsAutoDownload==true select m).First();
                return mangaInDB;
            }
            catch
            {
                return null;
            }
        }

        #endregion        

        #region UpdateIsAutoDownloadByMangaId

        public void UpdateIsAutoDownloadByMangaId(int mangaId, bool value)
        {            
          // There is no try, so an unknown id throws InvalidOperationException before any change
          // is made.
          var mangaInDB = (from m in MangaForYouDB.Mangas 
                           where m.MangaId == mangaId select m).First();
          mangaInDB.IsAutoDownload = value;
          MangaForYouDB.SubmitChanges();
        }

        #endregion

        #region UpdateMangaFolderName

        public void UpdateMangaFolderName(int mangaID, string strFolderName)
        {
            var mangaInDB = (from m in MangaForYouDB.Mangas
                             where m.MangaId == mangaID
                             select m).First();
            // Only the manga row changes. Chapter links already built by InsertChapters still
            // contain the old folder name.
            mangaInDB.FolderName = strFolderName;
            MangaForYouDB.SubmitChanges();
        }

        #endregion
    }
}
