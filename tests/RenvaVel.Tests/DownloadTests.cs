/*
 * Covers the main page's chapter download flow. Tapping the download icon fetches the feed and
 * fills the chapter list, and a confirmed download tap queues a background transfer whose zip is
 * unpacked under Shared/Download/<folder>/<chapter>. The tests also cover refusals, failed
 * transfers, the limit of three transfers at once, and transfers that complete while the app is
 * closed. StartWithFeed is shared with DownloadPageTests, and State reads a chapter's stored
 * IsDownloaded value, where 1 means downloaded and 0 not.
 */
using System.Linq;
using DBDataContext.Model;
using Microsoft.Phone.BackgroundTransfer;
using WindowsPhone;
using Xunit;

namespace RenvaVel.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Launches the app, taps the download icon and waits, so manga 1's chapters exist in
        /// App.ViewModel before the caller continues.
        /// </summary>
        internal static Device StartWithFeed()
        {
            Device device = Phone.Start();
            device.Run("tap imgDownloadIcon");
            device.Run("wait 10");
            return device;
        }

        private static int State(string chapterFileName)
        {
            return App.ViewModel.GetChapterByChapterFileName(chapterFileName).IsDownloaded;
        }

        [Fact]
        public void FeedFillsTheChapterList()
        {
            Device device = StartWithFeed();
            string screen = device.Run("wait 0");
            // Every chapter row gets three numbered buttons (download, read, delete), so the fifth
            // chapter, B_002, gets 13 to 15.
            Assert.Contains("- A_001 [1 Tải về] [2 Đọc] [3 Xóa]\n- A_002", screen);
            Assert.Contains("- B_002 [13 Tải về] [14 Đọc] [15 Xóa]\napp bar", screen);
            Assert.DoesNotContain("Chưa có dữ liệu", screen);
            // Loading the feed leaves manga 1 with the folder name renvavel, which the download
            // paths below use.
            Assert.Equal("renvavel", App.ViewModel.GetMangaById(1).FolderName);
        }

        [Fact]
        public void FeedErrorsShowAndASecondTapTriesAgain()
        {
            // With that link, the feed load shows the raised exception's message and inserts no
            // chapters.
            Device device = Phone.Start(vm => vm.GetMangaById(1).DataLinkDownload = "http://files.example/manga/nofolder.xml");
            Assert.Contains("! Sequence contains no elements", device.Run("tap imgDownloadIcon") + device.Run("wait 10"));
            Assert.Null(App.ViewModel.GetChapterByChapterFileName("A_001"));

            // A fresh start with the proxy on a free port makes the feed request fail and shows an
            // error line and the no-data text. After the server is restored, a second tap loads
            // the list.
            device = Phone.Start();
            Phone.UseProxy(Phone.FreePort());
            string screen = device.Run("tap imgDownloadIcon") + device.Run("wait 10");
            Assert.Contains("\n! ", screen);
            Assert.Contains("Chưa có dữ liệu", screen);
            Phone.UseProxy(Phone.ServerPort);
            device.Run("tap imgDownloadIcon");
            Assert.Contains("- A_001 [", device.Run("wait 10"));
        }

        [Fact]
        public void DownloadUnpacksTheChapterToRead()
        {
            Device device = StartWithFeed();
            Assert.Contains("? Bạn có muốn tải nội dung này?", device.Run("tap 1"));
            device.Run("ok");
            device.Run("wait 10");
            Assert.Equal(1, State("A_001"));
            // After a completed download the request is gone, and only the page images and the
            // chapter's htm file remain, with nothing else left at the folder or download root.
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal(new[] { "01.png", "02.png", "03.png" }, Phone.Store.GetFileNames("Shared/Download/renvavel/A_001/Resource/*").OrderBy(n => n));
            Assert.Equal(new[] { "A_001.htm" }, Phone.Store.GetFileNames("Shared/Download/renvavel/A_001/*"));
            Assert.Empty(Phone.Store.GetFileNames("Shared/Download/renvavel/*"));
            Assert.Empty(Phone.Store.GetFileNames("Shared/Download/*"));
            // Button 2 opens the reader on the first page, which is 528 bytes.
            Assert.Contains("<image 528 bytes>", device.Run("tap 2"));
        }

        [Fact]
        public void DownloadErrors()
        {
            Device device = StartWithFeed();
            device.Run("tap 1");
            // Answering cancel to the confirmation leaves the chapter undownloaded.
            device.Run("cancel");
            Assert.Equal(0, State("A_001"));

            // Without network the tap is refused before any confirmation, and no request is
            // queued.
            device.Run("network off");
            Assert.Contains("! Bạn không có kết nối internet. Vui lòng thử lại.", device.Run("tap 1"));
            device.Run("network on");
            Assert.Empty(BackgroundTransferService.Requests);

            // B_002's transfer fails against the server, its request is removed, and the chapter
            // is offered for download again.
            device.Run("tap 13");
            device.Run("ok");
            device.Run("wait 10");
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal(0, State("B_002"));
            Assert.Contains("? Bạn có muốn tải nội dung này?", device.Run("tap 13"));
            device.Run("cancel");

            // A failed connection through a free port likewise leaves no request and no downloaded
            // flag.
            Phone.UseProxy(Phone.FreePort());
            device.Run("tap 1");
            device.Run("ok");
            device.Run("wait 10");
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal(0, State("A_001"));

            // With transfers held by the silent proxy, A_001, A_002 and A_003 fill the limit. The
            // fourth, B_001 on button 10, is then refused with the limit message and is not
            // queued.
            Phone.UseProxy(Phone.SilentPort);
            foreach (string button in new[] { "tap 1", "tap 4", "tap 7" })
            {
                device.Run(button);
                device.Run("ok");
            }
            device.Run("tap 10");
            Assert.Contains("! Chỉ có thể download cùng lúc 3 chapter. Vui lòng chờ.", device.Run("ok"));
            Assert.Equal(3, BackgroundTransferService.Requests.Count());
            Assert.Equal(0, State("B_001"));
        }

        [Fact]
        public void StartPicksUpADownloadThatCompletedMeanwhile()
        {
            Device device = StartWithFeed();
            // A_001's transfer completes while the app quits, and the next launch must unpack it,
            // set its flag and remove the request.
            Phone.Completed("A_001");
            device.Run("quit");
            Phone.Launch();
            Assert.Equal(1, State("A_001"));
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal(3, Phone.Store.GetFileNames("Shared/Download/renvavel/A_001/Resource/*").Length);
        }
    }
}
