/*
 * Shows one manga's details and chapter list from the shared App.ViewModel, and manages chapter
 * downloads through the phone's BackgroundTransferService. OnNavigatedTo loads manga 1 and picks
 * up any queued requests. The download button queues a request whose Tag packs
 * "chapterId@folderName@fileName". On each status change, ProcessTransfer splits that Tag back
 * apart and either marks and unzips the chapter or resets it through DownloadError. Other handlers
 * open, delete or refresh chapters, or cancel every request before going home. The manga field
 * filled in OnNavigatedTo supplies the folder name and feed address those handlers use.
 */
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;
using DBDataContext.Model;
using System;
using System.Net;
using System.Xml.Linq;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Windows.Media;

namespace RenvaVel
{
    public partial class MainPage : PhoneApplicationPage
    {
        #region Private Variable
        /// <summary>
        /// Set when a feed refresh starts so further taps on the download icon are ignored. It is
        /// set back to false in the catch blocks of imgDownloadIcon_Tap and
        /// client_DownloadStringCompleted.
        /// </summary>
        private bool isUpdating;
        /// <summary>
        /// Starts as an empty Manga and is replaced in OnNavigatedTo. Its FolderName goes into
        /// request tags and content-page URLs, and its DataLinkDownload is the feed address.
        /// </summary>
        DBDataContext.Model.Manga manga = new DBDataContext.Model.Manga();
        #endregion
        public MainPage()
        {
            InitializeComponent();
            // XAML bindings on this page read from the shared view model. If the database setup in
            // the App constructor threw, App.ViewModel is still null here, and the later page code
            // fails inside its own catch blocks.
            DataContext = App.ViewModel;
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        // Load data for the ViewModel Items
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The "no data" panel is visible only while AllChapters is empty; a successful feed
            // refresh in client_DownloadStringCompleted hides it again.
            try
            {
                // get number of chapter.
                if (App.ViewModel.AllChapters.Count == 0)
                {
                    stkNoData.Visibility = Visibility.Visible;
                }
                else
                {
                    stkNoData.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gặp lỗi: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on every navigation to this page, including returning from ContentPage, so the
        /// chapter list, manga details and transfer handling are refreshed each time.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs args)
        {
            try
            {
                // default information.
                int mangaId = 1;
                // The chapter list for the manga is loaded into the view model before the manga
                // record itself is read.
                App.ViewModel.GetChapterListByMangaId(mangaId);
                manga = App.ViewModel.GetMangaById(mangaId);
                this.txtMangaName.Text = manga.Name;
                this.txtDescription.Text = manga.Description;
                if (manga.IsCompleted == false)
                {
                    this.txtIsCompleted.Text = "Trạng thái: Đang tiến hành.";
                }
                else
                {
                    this.txtIsCompleted.Text = "Trạng thái: Hoàn thành.";
                }
                // Downloads still queued from an earlier visit or run are picked up again.
                InitialTransferStatusCheck();
            }
            catch (OutOfMemoryException memory)
            {
                MessageBox.Show(memory.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        // This code updates the application according to the BackgroundFileTransferRequest
        void InitialTransferStatusCheck()
        {
            // Each currently queued request is disposed first. The loop then enumerates the
            // service again, attaching both handlers and running ProcessTransfer once, so a
            // request that finished or stalled while the page was away is handled now.
            UpdateRequestsList();

            foreach (var transfer in BackgroundTransferService.Requests)
            {
                // Handle status changes.
                transfer.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);

                // Handle transfer progress changes.
                transfer.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);

                // Handle the transfer.
                ProcessTransfer(transfer);
            }
        }

        // Handle background transfer status changes.
        void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            // Every status change is routed to ProcessTransfer with the request that raised it, so
            // completion and waiting states are handled in one place.
            ProcessTransfer(e.Request);
        }

        // Handle background transfer progress changes.
        void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
        }

        // Dispose the current request objects.
        void UpdateRequestsList()
        {
            if (BackgroundTransferService.Requests.Count() > 0)
            {
                // Disposes each request object returned by the service; the requests stay queued
                // in the service.
                foreach (BackgroundTransferRequest item in BackgroundTransferService.Requests)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Only disposes the current request objects through UpdateRequestsList; no control on the
        /// page is changed here.
        /// </summary>
        void UpdateUI()
        {
            UpdateRequestsList();
        }

        // remove transfer request.
        void RemoveTransferRequest(string transferID)
        {
            // Use Find to retrieve the request from the service.
            BackgroundTransferRequest transferToRemove = BackgroundTransferService.Find(transferID);

            // Remove from service and update display.
            if (transferToRemove != null)
            {
                // Find returns null for an unknown ID, in which case nothing happens. A failure
                // while removing is shown and swallowed.
                try
                {
                    // The status handler is detached before removal so no further status events
                    // reach ProcessTransfer for this request.
                    transferToRemove.TransferStatusChanged -= transfer_TransferStatusChanged;
                    BackgroundTransferService.Remove(transferToRemove);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        // Update the UI based on the status of our requests.
        void ProcessTransfer(BackgroundTransferRequest transfer)
        {
            // States other than the five listed here, such as transferring or plain waiting, are
            // ignored, and the request stays queued.
            switch (transfer.TransferStatus)
            {
                case TransferStatus.Completed:
                    // If the status code of a completed transfer is 200 or 206, the
                    // transfer was successful
                    if (transfer.StatusCode == 200 || transfer.StatusCode == 206)
                    {
                        string[] arrChapter = transfer.Tag.Split('@');
                        int chapterId = int.Parse(arrChapter[0]);
                        string chapterLink = arrChapter[1];
                        string fileName = arrChapter[2].Substring(0, arrChapter[2].LastIndexOf("."));

                        // update the chapter and remove the transfer object from the queue
                        DBDataContext.Model.Chapter chapter = App.ViewModel.GetChaptersById(chapterId);
                        // Chapters in any other IsDownloaded state are neither updated nor
                        // unzipped, but their request is still removed below.
                        if (chapter.IsDownloaded == 2) // IsDownload = 2, when processing download.
                        {
                            // WorkWithZipFile receives the whole Tag, which is also the file name
                            // the download was saved under in shared/transfers.
                            App.ViewModel.UpdateIsDownloadedByChapterId(chapter.ChapterId);

                            // uncompress Zip
                            MangaForYou.Class.ISHelper.WorkWithZipFile(transfer.Tag);
                        }


                        // Both successful and failed completions remove the request, which frees
                        // one of the three download slots counted in downloadChapter. A failed one
                        // also puts the chapter back to "need to download".
                        RemoveTransferRequest(transfer.RequestId);
                        RemoveDownloadActionFromList(transfer.RequestId);
                    }
                    else
                    {
                        // An error status, or 0 when the connection failed. A cancelled request
                        // raises no event.
                        DownloadError(transfer, 0);
                    }
                    break;

                // Each waiting state shows a message and then goes through DownloadError. That
                // resets the chapter and removes the request, so no download is left waiting for
                // power or a network.
                case TransferStatus.WaitingForExternalPower:
                    MessageBox.Show("The request is waiting for external power to be connected.");
                    DownloadError(transfer, 0);
                    break;

                case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                    MessageBox.Show("The request is waiting for the device to be connected to external power because the user has enabled Battery Saver mode on this device");
                    DownloadError(transfer, 0);
                    break;

                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                    MessageBox.Show("This device does not have wifi or network connection.");
                    DownloadError(transfer, 0);
                    break;

                case TransferStatus.WaitingForWiFi:
                    MessageBox.Show("This device does not have wifi or  network connection.");
                    DownloadError(transfer, 0);
                    break;
            }

        }

        /// <summary>
        /// Reads the chapter ID from the Tag, marks that chapter as needing download again, and
        /// removes the request. The index argument is not read. If parsing the Tag throws, the
        /// message is shown, and the request is neither reset nor removed.
        /// </summary>
        private void DownloadError(BackgroundTransferRequest transfer, int index)
        {
            try
            {
                string[] arrChapter = transfer.Tag.Split('@');
                int chapterId = int.Parse(arrChapter[0]);
                string chapterLink = arrChapter[1];
                string fileName = arrChapter[2].Substring(0, arrChapter[2].LastIndexOf("."));

                // Update the error of download chapter.
                App.ViewModel.UpdateNeedToDownloadByChapterId(chapterId);

                // Remove transfer request.
                RemoveTransferRequest(transfer.RequestId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        // Download chapter via BackgroundFileTransferRequest
        private bool downloadChapter(DBDataContext.Model.Chapter chapter)
        {
            // Counts every request in the service, whatever its state, so requests still waiting
            // also take one of the three slots. With exactly three queued, the chapter is refused
            // and the caller gets false.
            if (BackgroundTransferService.Requests.Count() == 3)
            {
                MessageBox.Show("Chỉ có thể download cùng lúc 3 chapter. Vui lòng chờ.");
                return false;
            }

            // Create a request 
            string chapterLink = chapter.ChapterFileLink;
            // The link is escaped with Uri.EscapeUriString before becoming the request address.
            Uri downloadRequestPath = new Uri(Uri.EscapeUriString(chapterLink), UriKind.RelativeOrAbsolute);
            BackgroundTransferRequest request = new BackgroundTransferRequest(downloadRequestPath);

            request.Method = "GET";

            string tagRequest = chapterLink.Substring(chapterLink.LastIndexOf("/") + 1);
            string filePathToSave = String.Format("{0}@{1}@{2}", chapter.ChapterId, manga.FolderName, tagRequest);

            // Configure download location
            Uri downloadLocation = new Uri(@"shared/transfers/" + filePathToSave, UriKind.RelativeOrAbsolute);
            // Saving under shared/transfers keeps downloads in the folder that
            // App.DeleteAllZipFiles empties. The file name is the same string as the Tag, which is
            // how ProcessTransfer finds the zip again.
            request.DownloadLocation = downloadLocation;

            // Set identity for background download
            request.Tag = filePathToSave;

            // Allow the download on cellular network and on battery.
            request.TransferPreferences = TransferPreferences.AllowCellularAndBattery;

            // ProcessTransfer runs once right after queueing, so a request the service already
            // reports in a waiting state is handled without waiting for a status event.
            try
            {
                // Add request to queue
                BackgroundTransferService.Add(request);

                // Handle status changes.
                request.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);

                // Handle transfer progress changes.
                request.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);


                // Handle the transfer.
                ProcessTransfer(request);

                // True tells btnDownload_Click to mark the chapter as downloading.
                return true;
            }
            catch (Exception)
            {
                // If anything in the try throws, the first queued request with the same RequestUri
                // is removed, and false stops the caller from marking the chapter as downloading.
                foreach (BackgroundTransferRequest existingRequest in BackgroundTransferService.Requests)
                {
                    if (existingRequest.RequestUri == request.RequestUri)
                    {
                        BackgroundTransferService.Remove(existingRequest);
                        break;
                    }
                }
                return false;
            }
        }

        private string GetFileNameFromFile(string fileName)
        {
            try
            {
                int lastIndexOfPath = 0;
                int lastIndexOfFileName = 0;
                int lastIndexOfDot = 0;
                lastIndexOfPath = fileName.LastIndexOf("/");
                lastIndexOfFileName = fileName.LastIndexOf("@");
                lastIndexOfDot = fileName.LastIndexOf(".");
                return fileName.Substring(0, lastIndexOfPath + 1) + fileName.Substring(lastIndexOfFileName + 1, lastIndexOfDot - lastIndexOfFileName - 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // Reached only after Substring threw; the caller gets null once the message has been
            // shown.
            return null;
        }

        /// <summary>
        /// Same computation as GetFileNameFromFile: the path up to the last "/" plus the text
        /// between the last "@" and the last ".".
        /// </summary>
        private string GetPathOfChapterFromRequestTag(string fileName)
        {
            try
            {
                int lastIndexOfPath = 0;
                int lastIndexOfFileName = 0;
                int lastIndexOfDot = 0;
                lastIndexOfPath = fileName.LastIndexOf("/");
                lastIndexOfFileName = fileName.LastIndexOf("@");
                lastIndexOfDot = fileName.LastIndexOf(".");
                return fileName.Substring(0, lastIndexOfPath + 1) + fileName.Substring(lastIndexOfFileName + 1, lastIndexOfDot - lastIndexOfFileName - 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the text between the last "/" and the last "@". For example,
        /// "shared/transfers/12@abc" gives "12". The last "@" must come after the last "/".
        /// </summary>
        private string GetMangaNameFromRequestTag(string fileName)
        {
            try
            {
                int lastIndexOfPath = 0;
                int lastIndexOfFileName = 0;
                lastIndexOfPath = fileName.LastIndexOf("/");
                lastIndexOfFileName = fileName.LastIndexOf("@");
                return fileName.Substring(lastIndexOfPath + 1, lastIndexOfFileName - lastIndexOfPath - 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // Reached only when the "@" comes before the last "/" or is missing; the caller then
            // gets null after the message.
            return null;
        }

        private void RemoveDownloadActionFromList(string requestId)
        {
        }

        // Walk through all child controls of the element
        private List<FrameworkElement> GetChildren(FrameworkElement element, ref List<FrameworkElement> list)
        {
            // Recurses depth-first into each FrameworkElement child. A child that is not a
            // FrameworkElement is skipped together with its descendants.
            int childrenCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childrenCount; i++)
            {
                FrameworkElement child = VisualTreeHelper.GetChild(element, i) as FrameworkElement;
                if (child != null)
                {
                    GetChildren(child, ref list);
                }
            }
            return list;
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // While the App-wide automatic download mode is on, manual downloads are refused. The
            // flag is cleared when the app closes and when leaving through the app bar home
            // button.
            if (((App)(App.Current)).isAutoDownload)
            {
                MessageBox.Show("Bạn đang ở chế độ tải tự động nên không thể tải nội dung này.");
                return;
            }

            // NetworkInterfaceType.None means no connection is available, so no request is queued.
            if (NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.None)
            {
                MessageBox.Show("Bạn không có kết nối internet. Vui lòng thử lại.");
                return;
            }

            try
            {
                // Get index.
                var btnDownload = (Button)sender;
                // Walks up from the pressed button to its ListBoxItem, whose position gives the
                // bound Chapter. An index of -1 makes Items[index] throw, which the catch below
                // reports.
                var item = UIHelper.FindAnchestor<ListBoxItem>(btnDownload);
                var index = ListChapter.ItemContainerGenerator.IndexFromContainer(item);

                // Get selected chapter.
                Chapter chapter = (Chapter)ListChapter.Items[index];

                // checking
                if (chapter.IsDownloaded == 0) //never download
                {
                    // Confirm before download
                    MessageBoxResult result = MessageBox.Show("Bạn có muốn tải nội dung này?", "Xác nhận", MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.OK)
                    {
                        // call start dowload
                        if(downloadChapter(chapter))
                        {
                            // The chapter is flagged only after the request was queued
                            // successfully. ProcessTransfer unzips only chapters whose
                            // IsDownloaded is 2.
                            App.ViewModel.UpdateDownloadingById(chapter.ChapterId);
                        }
                        else
                        {
                            MessageBox.Show("Không thể tải nội dung này. Vui lòng thử lại.");
                        }
                       
                    }
                }
                else
                {
                    // Reached for any chapter whose IsDownloaded is not 0, for example one already
                    // downloaded or with a download in progress.
                    MessageBox.Show("Logic was wrong");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi xảy ra khi download: " + ex.Message);
            }
        }

        private void btnMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get selected manga.
                var btnMove = (Button)sender;
                // The button's Tag is converted to text and parsed, so it may hold either a number
                // or numeric text.
                int chapterId = int.Parse(btnMove.Tag.ToString());

                // Get maxCurrentIndex.
                Chapter chapter = App.ViewModel.GetChaptersById(chapterId);

                // Move to content panel.
                string url = string.Format("/ContentPage.xaml?mangaName={0}&chapterId={1}&chapterFileName={2}&curIndex={3}", manga.FolderName, chapter.ChapterId, chapter.ChapterFileName, chapter.CurrentIndex);
                // The query string carries the manga folder name, chapter ID, chapter file name
                // and saved reading position to ContentPage.xaml.
                this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi xảy ra khi chuyển trang: " + ex.Message);
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Confirm before delete
                MessageBoxResult result = MessageBox.Show("Bạn có chắc chắn muốn xóa nội dung này?", "Xác nhận", MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    var btnDelete = (Button)sender;
                    // Unlike btnMove_Click, this cast needs the Tag to hold a boxed int. Any other
                    // type throws InvalidCastException, which the catch below reports.
                    int chapterId = (int)btnDelete.Tag;

                    // Get selected chapter.
                    Chapter chapter = App.ViewModel.GetChaptersById(chapterId);

                    // Delete files
                    string mangaFolderName = manga.FolderName;
                    string chapterFileName = chapter.ChapterFileName;
                    // Files are deleted before the database is touched. If DeleteFiles throws, for
                    // example because the folder is missing, the chapter's state and reading
                    // position stay unchanged.
                    DeleteFiles(mangaFolderName, chapterFileName);

                    // Update need to download to true and isDownload to 0
                    App.ViewModel.UpdateNeedToDownloadByChapterId(chapterId);

                    //Update the maxCurrentIndex
                    App.ViewModel.UpdateCurrentIndexByChapterID(chapterId, 0);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi xảy ra khi xóa dữ liệu: " + ex.Message);
            }
        }

        // Deletes the old files.
        private void DeleteFiles(string mangaFolderName, string chapterFileName)
        {
            // Get information about Manga folder.
            using (IsolatedStorageFile isoFileStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // remove the files of the chapter folder
                string parentPath = String.Format("Shared/Download/{0}/{1}", mangaFolderName, chapterFileName);
                // Files directly inside Shared/Download/{folder}/{chapter file name} are deleted
                // first.
                var fileNames = isoFileStorage.GetFileNames(parentPath + "/*");
                foreach (string allfileName in fileNames)
                {
                    isoFileStorage.DeleteFile(parentPath + "/" + allfileName);
                }

                // remove the child directoryInfo folder
                foreach (var directory in FindingExistingFilesAndDirectories.GetAllDirectories(parentPath + "/*", isoFileStorage))
                {
                    // Each returned name is joined onto parentPath, so the names are used as
                    // relative to the chapter folder. Only one level of subfolders is emptied.
                    // DeleteDirectory needs an empty directory, so a deeper nested folder makes it
                    // throw into btnDelete_Click's catch.
                    fileNames = isoFileStorage.GetFileNames(parentPath + '/' + directory + "/*");
                    foreach (string allfileName in fileNames)
                    {
                        isoFileStorage.DeleteFile(parentPath + '/' + directory + '/' + allfileName);
                    }

                    isoFileStorage.DeleteDirectory(parentPath + '/' + directory);
                }

                // Delete the chapter directory
                isoFileStorage.DeleteDirectory(parentPath);

                // Close the isolated storage file
                isoFileStorage.Dispose();
            }
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            // Cancel leaves all requests and the auto-download flag as they are and stays on the
            // page.
            MessageBoxResult result = MessageBox.Show("All requests will be removed when you go back Home Page, do you really want to go?", "Confirm", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                //try to cancel all background transfer request.
                // DownloadError removes each one and puts its chapter back to "need to download",
                // and an automatic download in progress ends with them.
                foreach (BackgroundTransferRequest request in BackgroundTransferService.Requests)
                {
                    DownloadError(request, 0);
                }
                ((App)(App.Current)).isAutoDownload = false;

                // goto Homepage
                string url = string.Format("/DirectoryPage.xaml");
                this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
        }

        private void downloadPageButton_Click(object sender, EventArgs e)
        {
            // goto download page
            string url = string.Format("/DownloadPage.xaml");
            this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
        }

        private void aboutPageButton_Click(object sender, EventArgs e)
        {
            // goto about page
            string url = string.Format("/AboutPage.xaml");
            this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
        }

        private void imgDownloadIcon_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                // Ignores taps while a refresh started earlier is still marked as running.
                if (isUpdating) { return; }

                isUpdating = true;
                WebClient client = new WebClient();
                client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(client_DownloadStringCompleted);
                // The feed address comes from the manga loaded in OnNavigatedTo.
                Uri url = new Uri(manga.DataLinkDownload, UriKind.RelativeOrAbsolute);
                client.DownloadStringAsync(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gặp lỗi: " + ex.Message);
                isUpdating = false;
            }
        }

        void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                // parse 
                string strXmlData = e.Result;
                // Reading e.Result throws when the download failed. The catch then shows the error
                // and allows another tap.
                XDocument xdoc = XDocument.Parse(strXmlData);
                // The feed needs a Setting/MangaFolderName element, and First throws without one.
                // Each Chapters/ChapterGroup needs StartNumber, EndNumber and Prefix children. For
                // example, Prefix "Chap", StartNumber 1 and EndNumber 10 become one
                // InsertChapters(manga, "Chap", 1, 10, folderName) call.
                var chapters = xdoc.Descendants("Chapters").Descendants("ChapterGroup").ToList();
                XElement folderNameElement = xdoc.Descendants("Setting").Descendants("MangaFolderName").First();
                string folderName = folderNameElement.Value;

                // update new FolderName
                App.ViewModel.UpdateMangaFolderName(manga.MangaId, folderName);

                int start;
                int end;
                string prefix;
                // insert new data.
                foreach (var chapter in chapters)
                {
                    start = 0;
                    end = 0;
                    prefix = "";
                    // A non-numeric bound makes int.Parse throw, which stops the loop. Groups
                    // processed before it are already inserted, and the folder name is already
                    // updated.
                    start = int.Parse(chapter.Element("StartNumber").Value);
                    end = int.Parse(chapter.Element("EndNumber").Value);
                    prefix = chapter.Element("Prefix").Value;
                    App.ViewModel.InsertChapters(manga, prefix, start, end, folderName);
                }
                // The chapter list is reloaded from the view model so the page shows the inserted
                // chapters.
                App.ViewModel.GetChapterListByMangaId(manga.MangaId);
                stkNoData.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                isUpdating = false;
            }
        }
    }
}
