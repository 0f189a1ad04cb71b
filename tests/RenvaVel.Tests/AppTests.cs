/*
 * Drives the app end to end through a Device that takes text commands such as tap, back, ok,
 * cancel, quit and wait, and returns the screen as text. Assertions check that text together with
 * isolated storage, App.ViewModel, Phone.App and the BackgroundTransferService queue. These are
 * static and shared across tests, and each test starts the phone before it sets or reads them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;
using WindowsPhone;
using Xunit;

namespace RenvaVel.Tests
{
    public class AppTests
    {
        [Fact]
        public void StartCopiesTheReferenceDatabaseOnceAndShowsMangaOne()
        {
            Device device = Phone.Start();
            string screen = device.Run("wait 0");
            Assert.True(Phone.Store.FileExists("Shared/Database/MangaForYou.sdf"));
            Assert.True(Phone.Store.DirectoryExists("Shared/Download"));
            Assert.Contains("== MainPage ==\nRenvaVel\nTrạng thái: Đang tiến hành.\nMột bộ truyện", screen);
            Assert.Contains("Chưa có dữ liệu. Chạm vào biểu tượng để cập nhật.\n[1 <image /Images/download.png>]", screen);

            // Changed in the copied database so that the relaunch shows whether the copy happens
            // only once: a second copy would put back the reference folder name and the last
            // assertion would fail.
            App.ViewModel.UpdateMangaFolderName(1, "kept");
            Assert.Equal("(the app is closed)", device.Run("quit"));
            Phone.Launch();
            Assert.Equal("kept", App.ViewModel.GetMangaById(1).FolderName);
        }

        [Fact]
        public void NavigationBetweenPages()
        {
            Device device = Phone.StartWithPages(10, 20);
            Phone.UseProxy(Phone.SilentPort);
            App.ViewModel.UpdateDownloadingById(1);
            // A queued transfer and the auto-download flag are the state that going back to the
            // home page has to clear.
            BackgroundTransferService.Add(new BackgroundTransferRequest(new Uri("http://files.example/manga/renvavel/A_001.zip")) { DownloadLocation = new Uri("shared/transfers/1@renvavel@A_001.zip", UriKind.Relative), Tag = "1@renvavel@A_001.zip" });
            Phone.App.isAutoDownload = true;

            Assert.Contains("? All requests will be removed when you go back Home Page, do you really want to go?", device.Run("tap trang chủ"));
            // Cancel keeps the current page and leaves the queued request in place.
            Assert.StartsWith("== MainPage ==", device.Run("cancel"));
            Assert.Single(BackgroundTransferService.Requests);
            device.Run("tap trang chủ");
            // Ok goes on to DirectoryPage after removing every request, setting IsDownloaded of
            // chapter 1 back to 0 and turning auto-download off.
            Assert.Equal("== DirectoryPage ==\ndanh mục\n- RenvaVel", device.Run("ok"));
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal(0, App.ViewModel.GetChaptersById(1).IsDownloaded);
            Assert.False(Phone.App.isAutoDownload);
            Assert.StartsWith("== MainPage ==", device.Run("back"));

            Assert.Contains("== DownloadPage ==\ntải về", device.Run("tap tải về"));
            Assert.Contains("Không có nội dung đang tải.", device.Run("tap download"));
            Assert.StartsWith("== AboutPage ==\nRenvaVel\nĐọc truyện", device.Run("tap about"));
            device.Run("back");
            Assert.StartsWith("== MainPage ==", device.Run("tap home"));
            Assert.StartsWith("== AboutPage ==", device.Run("tap giới thiệu"));
            device.Run("back");

            Assert.StartsWith("== ContentPage ==", device.Run("tap Đọc"));
            Assert.StartsWith("== DownloadPage ==", device.Run("tap download"));
            device.Run("back");
            Assert.StartsWith("== AboutPage ==", device.Run("tap about"));
            device.Run("back");
            Assert.StartsWith("== MainPage ==", device.Run("tap home"));
        }

        [Fact]
        public void BackOnTheFirstPageClosesTheAppAndEndsAutoDownload()
        {
            Device device = Phone.Start();
            Phone.App.isAutoDownload = true;
            // Back on the first page closes the app and must also switch off auto-download.
            Assert.Equal("(the app is closed)", device.Run("back"));
            Assert.True(device.IsClosed);
            Assert.False(Phone.App.isAutoDownload);
        }

        [Fact]
        public void AnExceptionAHandlerLetsOutReachesTheApp()
        {
            Device device = Phone.Start();
            BackgroundTransferRequest request = new BackgroundTransferRequest(new Uri("http://files.example/manga/renvavel/A_001.zip"))
            {
                DownloadLocation = new Uri("shared/transfers/99@renvavel@A_001.zip", UriKind.Relative),
                Tag = "99@renvavel@A_001.zip"
            };
            BackgroundTransferService.Add(request);
            // Waits up to 10 seconds for the transfer; the stub marks a failed download Completed
            // too, so the wait ends either way.
            SpinWait.SpinUntil(() => request.TransferStatus == TransferStatus.Completed, 10000);
            Exception seen = null;
            // Subscribed after the transfer has finished, so what is recorded comes from the tap
            // below.
            Application.Current.UnhandledException += (sender, e) => seen = e.ExceptionObject;

            // The device writes an escaped exception on the screen as well as passing it to
            // UnhandledException; the message is the one LINQ's First or Single gives for an empty
            // sequence.
            Assert.Contains("! unhandled exception: Sequence contains no elements", device.Run("tap tải về"));
            Assert.IsType<InvalidOperationException>(seen);
        }
    }
}
