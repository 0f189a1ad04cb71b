/*
 * Exercises the reader page on chapter A_001, with pages prepared by Phone.StartWithPages, plus
 * its error paths and chapter deletion. The arguments give each page's byte size, so the screen's
 * <image N bytes> shows which page is visible.
 */
using System;
using DBDataContext.Model;
using WindowsPhone;
using Xunit;

namespace RenvaVel.Tests
{
    public class ReadTests
    {
        /// <summary>
        /// Folder where StartWithPages puts A_001's page files.
        /// </summary>
        private const string Resource = "Shared/Download/renvavel/A_001/Resource";

        [Fact]
        public void ReadPagesInNameOrderWithGesturesAndResumeWhereLeft()
        {
            // Pages show in name order. Dragging left goes forward and stops at the last page,
            // dragging right goes back, and visiting another page and returning keeps the same
            // page.
            Device device = Phone.StartWithPages(10, 20, 30, 40);
            Assert.Contains("<image 10 bytes>", device.Run("tap Đọc"));
            Assert.Contains("<image 20 bytes>", device.Run("drag -100 0"));
            Assert.Contains("<image 30 bytes>", device.Run("drag -100 0"));
            Assert.Contains("<image 40 bytes>", device.Run("drag -100 0"));
            Assert.Contains("<image 40 bytes>", device.Run("drag -100 0"));
            Assert.Contains("<image 30 bytes>", device.Run("drag 100 0"));
            device.Run("tap about");
            Assert.Contains("<image 30 bytes>", device.Run("back"));

            // Pinch multiplies the scale, so 2 times 1.5 gives 3, while the 0.5 pinch leaves it at
            // 3. A drag while zoomed moves the image instead of turning the page, a tap resets the
            // move but keeps the scale, and a double tap clears the zoom so dragging turns pages
            // again.
            Assert.Contains("<image 30 bytes> scale 2 move 0,0", device.Run("pinch 2"));
            Assert.Contains("<image 30 bytes> scale 2 move 30,10", device.Run("drag 30 10"));
            Assert.Contains("<image 30 bytes> scale 3 move 30,10", device.Run("pinch 1.5"));
            Assert.Contains("<image 30 bytes> scale 3 move 30,10", device.Run("pinch 0.5"));
            Assert.Contains("<image 30 bytes> scale 3 move 0,0", device.Run("gesture tap"));
            Assert.Contains("<image 30 bytes>\n", device.Run("gesture doubletap"));
            Assert.Contains("<image 20 bytes>\n", device.Run("drag 100 0"));
            device.Run("pinch 2");
            device.Run("drag 5 5");
            // Hold also clears the zoom, as pinch, move and turn are all gone.
            Assert.Contains("<image 20 bytes>\n", device.Run("gesture hold"));
            device.Run("gesture doubletap");
            device.Run("drag -100 0");

            // After the double tap, the last left drag shows the 30-byte page, index 2. Going back
            // stores that index, and reopening resumes there.
            Assert.StartsWith("== MainPage ==", device.Run("back"));
            Assert.Equal(2, App.ViewModel.GetChapterByChapterFileName("A_001").CurrentIndex);
            Assert.Contains("<image 30 bytes>", device.Run("tap Đọc"));
        }

        [Fact]
        public void ReadErrorsReturnToMainPage()
        {
            // With no pages, opening the reader returns to the main page with an error message.
            Device device = Phone.StartWithPages();
            string screen = device.Run("tap Đọc");
            Assert.StartsWith("== MainPage ==", screen);
            Assert.Contains("! Gặp lỗi: ", screen);

            // A non-numeric chapterId in the query string is rejected, which also returns to the
            // main page.
            Phone.App.RootFrame.Navigate(new Uri("/ContentPage.xaml?mangaName=renvavel&chapterId=x&chapterFileName=A_001&curIndex=0", UriKind.Relative));
            screen = device.Run("wait 0");
            Assert.StartsWith("== MainPage ==", screen);
            Assert.Contains("! Mã chapter không phù hợp.", screen);
        }

        [Fact]
        public void DeleteRemovesTheChapterFilesAfterConfirming()
        {
            Device device = Phone.StartWithPages(10, 20);
            // The chapter file and the database state make A_001 look downloaded and read up to
            // index 1 before deleting.
            Phone.Store.CreateFile("Shared/Download/renvavel/A_001/A_001.htm").Dispose();
            Chapter chapter = App.ViewModel.GetChapterByChapterFileName("A_001");
            App.ViewModel.UpdateIsDownloadedByChapterId(chapter.ChapterId);
            App.ViewModel.UpdateCurrentIndexByChapterID(chapter.ChapterId, 1);

            Assert.Contains("? Bạn có chắc chắn muốn xóa nội dung này?", device.Run("tap Xóa"));
            device.Run("cancel");
            Assert.Equal(2, Phone.Store.GetFileNames(Resource + "/*").Length);
            Assert.Equal(1, chapter.IsDownloaded);

            device.Run("tap Xóa");
            device.Run("ok");
            Assert.False(Phone.Store.DirectoryExists("Shared/Download/renvavel/A_001"));
            // After a confirmed delete, the whole chapter folder is gone, and a fresh view model
            // reads back both IsDownloaded and CurrentIndex as zero.
            chapter = new DBViewModel.ViewModel.MangaForYouViewModel(Phone.Db).GetChaptersById(chapter.ChapterId);
            Assert.Equal(0, chapter.IsDownloaded + chapter.CurrentIndex);
        }
    }
}
