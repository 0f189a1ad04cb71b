/*
 * Drives the download page through the simulated device. It covers the list of queued background
 * transfers with a cancel button on each row, the per-manga auto-download checkbox, and the
 * auto-download button, which fetches each undownloaded chapter in turn until all are done, one
 * fails, or the start is refused. Every test starts from DownloadTests.StartWithFeed, so manga 1's
 * chapters are loaded. On the download page, button 2 is auto-download, 3 is the manga checkbox,
 * and 4 onward cancel transfers. Results are checked on the screen text and through App.ViewModel,
 * Phone.App.isAutoDownload and BackgroundTransferService.Requests.
 */
using System.Linq;
using DBViewModel.ViewModel;
using Microsoft.Phone.BackgroundTransfer;
using WindowsPhone;
using Xunit;

namespace RenvaVel.Tests
{
    public class DownloadPageTests
    {
        [Fact]
        public void TransferListAndCancel()
        {
            Device device = DownloadTests.StartWithFeed();
            // With the proxy on SilentPort, queued transfers never progress, so both rows stay at
            // Transferring 0 / 0 while the page is inspected.
            Phone.UseProxy(Phone.SilentPort);
            // On the main page, buttons 1 and 4 are the download buttons of A_001 and A_002, and
            // each is confirmed with ok, which queues two background requests.
            device.Run("tap 1");
            device.Run("ok");
            device.Run("tap 4");
            device.Run("ok");
            // Setting the flag by hand makes the page open in auto-download mode, so the
            // auto-download button is shown disabled.
            Phone.App.isAutoDownload = true;

            string screen = device.Run("tap tải về");
            Assert.Contains("[2 Tự động tải (disabled)]", screen);
            Assert.Contains("- 1@renvavel@A_001.zip Transferring 0 / 0 [4 Hủy]\n- 2@renvavel@A_002.zip Transferring 0 / 0 [5 Hủy]\napp bar", screen);
            Assert.DoesNotContain("Không có nội dung đang tải.", screen);

            // Cancelling a transfer asks for confirmation first, and answering cancel leaves both
            // rows in place.
            Assert.Contains("? Bạn có chắc chắn muốn xóa nội dung này?", device.Run("tap 4"));
            Assert.Contains("[4 Hủy]\n- 2@renvavel", device.Run("cancel"));
            device.Run("tap 4");
            // Confirming removes the A_001 request. The chapter stays undownloaded, one request
            // remains, and the auto-download flag is cleared, so button 2 is enabled and the
            // checkbox shows again as button 3.
            screen = device.Run("ok");
            Assert.Contains("[2 Tự động tải]\n- [3 [ ] renvavel]\n- 2@renvavel@A_002.zip Transferring 0 / 0 [4 Hủy]\napp bar", screen);
            Assert.Equal(0, App.ViewModel.GetChapterByChapterFileName("A_001").IsDownloaded);
            Assert.False(Phone.App.isAutoDownload);
            Assert.Single(BackgroundTransferService.Requests);

            // Cancelling the last transfer leaves only the empty-list message.
            device.Run("tap 4");
            Assert.Contains("Không có nội dung đang tải.", device.Run("ok"));
        }

        [Fact]
        public void ChoosingMangaForAutoDownloadIsStored()
        {
            Device device = DownloadTests.StartWithFeed();
            // Toggling checkbox 3 writes manga 1's IsAutoDownload at once, which is checked
            // through a fresh view model over Phone.Db rather than App.ViewModel's cached entity.
            Assert.Contains("- [3 [ ] renvavel]", device.Run("tap tải về"));
            Assert.Contains("- [3 [x] renvavel]", device.Run("tap 3"));
            Assert.True(new MangaForYouViewModel(Phone.Db).GetMangaById(1).IsAutoDownload);

            // Reopening the page must show the stored value, and unchecking then stores false.
            device.Run("back");
            Assert.Contains("- [3 [x] renvavel]", device.Run("tap tải về"));
            Assert.Contains("- [3 [ ] renvavel]", device.Run("tap 3"));
            Assert.False(new MangaForYouViewModel(Phone.Db).GetMangaById(1).IsAutoDownload);
        }

        [Fact]
        public void AutoDownloadTakesEveryChapterOneAtATime()
        {
            Device device = DownloadTests.StartWithFeed();
            // B_002 is marked downloaded beforehand, so auto-download has only A_001 to A_003 and
            // B_001 left to fetch.
            App.ViewModel.UpdateIsDownloadedByChapterId(App.ViewModel.GetChapterByChapterFileName("B_002").ChapterId);
            device.Run("tap tải về");
            device.Run("tap 3");
            // Button 2 works only after the manga is checked with button 3, and it asks for
            // confirmation before starting.
            Assert.Contains("? Bạn có muốn tự động tải tất cả các nội dung?", device.Run("tap 2"));
            string started = device.Run("ok");
            // The completion message can appear in the reply to ok or during the wait, so both
            // screens are searched.
            string screen = device.Run("wait 20");

            Assert.Contains("[2 Tự động tải]\n", screen);
            Assert.Contains("! Đã tải tất cả nội dung.", started + screen);
            Assert.Contains("Không có nội dung đang tải.", screen);
            Assert.False(Phone.App.isAutoDownload);
            App.ViewModel.LoadAllChapters();
            Assert.All(App.ViewModel.AllChapters, c => Assert.Equal(1, c.IsDownloaded));
            foreach (string chapter in new[] { "A_001", "A_002", "A_003", "B_001" })
            {
                // Each unpacked chapter holds three page files in its Resource folder.
                Assert.Equal(3, Phone.Store.GetFileNames("Shared/Download/renvavel/" + chapter + "/Resource/*").Length);
            }
        }

        [Fact]
        public void AutoDownloadGoesOnFromADownloadThatCompletedWhileThePageWasClosed()
        {
            Device device = DownloadTests.StartWithFeed();
            // Manga 1 is marked for auto-download, and A_001 is reported completed while the page
            // is closed with the flag still set. Opening the page must pick up that completion and
            // go on with the remaining chapters.
            App.ViewModel.UpdateIsAutoDownloadByMangaId(1, true);
            App.ViewModel.UpdateIsDownloadedByChapterId(App.ViewModel.GetChapterByChapterFileName("B_002").ChapterId);
            Phone.Completed("A_001");
            Phone.App.isAutoDownload = true;
            string screen = device.Run("tap tải về") + device.Run("wait 20");
            Assert.Contains("! Đã tải tất cả nội dung.", screen);
            App.ViewModel.LoadAllChapters();
            Assert.All(App.ViewModel.AllChapters, c => Assert.Equal(1, c.IsDownloaded));

            device.Run("back");
            Phone.Completed("A_001");
            Phone.App.isAutoDownload = true;
            // Same setup without network: opening the page reports the missing connection and
            // leaves auto-download mode instead of continuing.
            device.Run("network off");
            screen = device.Run("tap tải về");
            Assert.Contains("[2 Tự động tải]\n", screen);
            Assert.Contains("! Bạn không có kết nối internet. Vui lòng thử lại.", screen);
            Assert.False(Phone.App.isAutoDownload);
        }

        [Fact]
        public void AutoDownloadEndsWhenADownloadFails()
        {
            Device device = DownloadTests.StartWithFeed();
            device.Run("tap tải về");
            device.Run("tap 3");
            // Through a free port the first transfer fails, so the run stops with A_001
            // undownloaded and button 2 enabled again.
            Phone.UseProxy(Phone.FreePort());
            device.Run("tap 2");
            device.Run("ok");
            Assert.Contains("[2 Tự động tải]\n", device.Run("wait 10"));
            Assert.Equal(0, App.ViewModel.GetChapterByChapterFileName("A_001").IsDownloaded);

            // B_002 also fails against the normal server, as DownloadErrors shows. This run
            // therefore downloads B_001, stops at B_002 and ends without the all-done message.
            Phone.UseProxy(Phone.ServerPort);
            device.Run("tap 2");
            string screen = device.Run("ok") + device.Run("wait 20");
            Assert.Contains("[2 Tự động tải]\n", screen);
            Assert.Contains("Không có nội dung đang tải.", screen);
            Assert.DoesNotContain("Đã tải tất cả nội dung.", screen);
            Assert.False(Phone.App.isAutoDownload);
            Assert.Equal(0, App.ViewModel.GetChapterByChapterFileName("B_002").IsDownloaded);
            Assert.Equal(1, App.ViewModel.GetChapterByChapterFileName("B_001").IsDownloaded);
        }

        [Fact]
        public void AutoDownloadRefusals()
        {
            Device device = DownloadTests.StartWithFeed();
            // Auto-download is refused while a manual transfer is queued, so the A_001 transfer is
            // cancelled through its row button before trying again.
            Phone.UseProxy(Phone.SilentPort);
            device.Run("tap 1");
            device.Run("ok");
            device.Run("tap tải về");
            device.Run("tap 2");
            Assert.Contains("! Vui lòng xóa các nội dung đang tải để thực hiện việc tự động tải.", device.Run("ok"));
            device.Run("tap Hủy");
            device.Run("ok");

            // Without network, the start is refused with the connection message.
            device.Run("network off");
            device.Run("tap 2");
            Assert.Contains("! Bạn không có kết nối internet. Vui lòng thử lại.", device.Run("ok"));
            device.Run("network on");

            // With no manga checked, the run finishes at once with the all-done message and the
            // page unchanged.
            device.Run("tap 2");
            Assert.Contains("[2 Tự động tải]\n- [3 [ ] renvavel]\nKhông có nội dung đang tải.\napp bar: [4 home] [5 download] [6 about]\n! Đã tải tất cả nội dung.", device.Run("ok"));

            // Once the manga is checked, the run stays in progress behind the silent proxy, the
            // button is disabled and the flag stays set. Back on the main page, a manual download
            // tap on button 4 is refused.
            device.Run("tap 3");
            device.Run("tap 2");
            Assert.Contains("[2 Tự động tải (disabled)]", device.Run("ok"));
            Assert.True(Phone.App.isAutoDownload);
            device.Run("back");
            Assert.Contains("! Bạn đang ở chế độ tải tự động nên không thể tải nội dung này.", device.Run("tap 4"));
        }
    }
}
