using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using DBDataContext.Model;
using MangaForYou.Class;
using Microsoft.Phone.Net.NetworkInformation;

namespace RenvaVel
{
    public partial class DownloadPage : PhoneApplicationPage
    {
        public DownloadPage()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Disposes every request object the service currently hands out, before the code reads
        /// Requests again.
        /// </summary>
        private void UpdateRequestsList()
        {
            if (BackgroundTransferService.Requests != null)
            {
                foreach (var item in BackgroundTransferService.Requests)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Thay doi thong tin hien thi tren trang Download
        /// </summary>
        void UpdateUI()
        {
            // UpdateUI runs on every progress event. Each call first disposes the request objects,
            // then rebinds the list to Requests.
            UpdateRequestsList();

            if (BackgroundTransferService.Requests.Count() > 0)
            {
                EmptyTextBlock.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                EmptyTextBlock.Visibility = System.Windows.Visibility.Visible;
            }
            TransferListBox.ItemsSource = BackgroundTransferService.Requests;
        }

        #region detect the announcement of power limitations

        bool WaitingForExternalPower;
        bool WaitingForExternalPowerDueToBatterySaverMode;
        bool WaitingForNonVoiceBlockingNetwork;
        bool WaitingForWiFi;
        #endregion

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // By default, we'll assume we can restart aborted transfers and that we're not waiting for external power or WiFi
            WaitingForExternalPower = false;
            WaitingForExternalPowerDueToBatterySaverMode = false;
            WaitingForNonVoiceBlockingNetwork = false;
            WaitingForWiFi = false;

            // In manual mode, status handlers are reattached and power or network warnings are
            // shown. In auto mode, only progress handlers are attached, and ProcessTransfer runs
            // once per request to pick up any that finished while the page was closed.
            if (!((App)Application.Current).isAutoDownload)
            {
                InitialTransferStatusCheck();
            }
            else
            {
                // Loaded comes after this, so manga is loaded here for a chain that goes on below.
                manga = App.ViewModel.LoadMangaDefault();
                UpdateRequestsList();

                foreach (var item in BackgroundTransferService.Requests)
                {
                    item.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>
                    (transfer_TransferProgressChanged);
                    ProcessTransfer(item);
                }
            }
            // The auto-download button stays off while a chain of downloads is running.
            btnAction.IsEnabled = !((App)Application.Current).isAutoDownload;
            UpdateUI();
        }

        #region TransferStatusChanged
        /// <summary>
        /// Xử lý trạng thái của Request khi thay đổi
        /// </summary>
        private void InitialTransferStatusCheck()
        {
            UpdateRequestsList();

            // Loop through any existing transfers, reconnect the status changed handler and check the status
            foreach (var transfer in BackgroundTransferService.Requests)
            {
                transfer.TransferStatusChanged += new
                    EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                // Add the progress changed handler as well
                transfer.TransferProgressChanged += new
                    EventHandler<BackgroundTransferEventArgs>
                    (transfer_TransferProgressChanged);

                ProcessTransfer(transfer);
            }

            // Check if we have to tell the user about a power limitation
            if (WaitingForExternalPower)
            {
                MessageBox.Show("You have one or more file transfers waiting for external power. Connect your device to external power to continue transferring.");
            }
            if (WaitingForExternalPowerDueToBatterySaverMode)
            {
                MessageBox.Show("You have one or more file transfers waiting for external power. Connect your device to external power or disable Battery Saver Mode to continue transferring.");
            }
            if (WaitingForNonVoiceBlockingNetwork)
            {
                MessageBox.Show("You have one or more file transfers waiting for a network that supports simultaneous voice and data.");
            }
            if (WaitingForWiFi)
            {
                MessageBox.Show("You have one or more file transfers waiting for a WiFi connection. Connect your device to a WiFi network to continue transferring.");

            }
        }

        /// <summary>
        /// Kiem tra transfer request dua vao status va thuc hien cac thao tac lien quan
        /// </summary>
        /// <param name="transfer"></param>
        private void ProcessTransfer(BackgroundTransferRequest transfer)
        {
            switch (transfer.TransferStatus)
            {
                case TransferStatus.Completed:
                    // If the status code of a completed transfer is 200 or 206, the
                    // transfer was successful
                    if (transfer.StatusCode == 200 || transfer.StatusCode == 206)
                    {
                        string[] requestTag = transfer.Tag.Split('@');
                        int intChapterId = Int32.Parse(requestTag[0]);
                        string strMangaFolderName = requestTag[1];
                        // The chapter folder name is the zip name without its last extension, so
                        // "ch12.zip" becomes "ch12".
                        string strChapterFolderName = requestTag[2].Substring(0, requestTag[2].LastIndexOf("."));

                        Chapter chapter = App.ViewModel.GetChaptersById(intChapterId);
                        //Kiem tra chapter da duoc download hay chua
                        if (chapter.IsDownloaded == 2)
                        {
                            //Thay doi trang thai chapter trong Database
                            App.ViewModel.UpdateIsDownloadedByChapterId(chapter.ChapterId);
                            //Tiến hanh giai nen
                            ISHelper.WorkWithZipFile(transfer.Tag);
                        }
                        //Xóa yêu cầu tải tương ứng
                        RemoveTransferRequest(transfer.RequestId);

                        //Tự động tải chapter tiếp theo
                        if (((App)Application.Current).isAutoDownload)
                        {
                            // The next chapter in the chain is only queued from this Completed
                            // branch. A failed transfer, a cancel, or no network ends the chain and
                            // the automatic download mode.
                            NetworkInterfaceType type = NetworkInterface.NetworkInterfaceType;
                            if (type == NetworkInterfaceType.None)
                            {
                                MessageBox.Show("Bạn không có kết nối internet. Vui lòng thử lại.");
                                ((App)Application.Current).isAutoDownload = false;
                                btnAction.IsEnabled = true;
                            }
                            else
                            {
                                //Chọn chapter để tải
                                Chapter chapter2Download = App.ViewModel.GetFirstIsNotDownloadedChapter();
                                if (chapter2Download != null)
                                {
                                    if (downloadChapter(chapter2Download))
                                    {
                                        //Thay đổi trạng thái của Chapter trong DB
                                        App.ViewModel.UpdateDownloadingById(chapter2Download.ChapterId);
                                    }
                                    else
                                    {
                                        MessageBox.Show("Không thể tải nội dung này. Vui lòng thử lại.");
                                        ((App)Application.Current).isAutoDownload = false;
                                    }
                                }
                                else
                                {
                                    MessageBox.Show("Đã tải tất cả nội dung.");
                                    ((App)Application.Current).isAutoDownload = false;
                                }
                                btnAction.IsEnabled = !((App)Application.Current).isAutoDownload;
                            }
                        }
                    }
                    else
                    {
                        // An error status, or 0 when the connection failed: remove the transfer
                        // request in order to make room in the queue for more transfers, put the
                        // chapter back to "need to download" and end an automatic download.
                        DownloadError(transfer);
                        ((App)Application.Current).isAutoDownload = false;
                        btnAction.IsEnabled = true;
                    }
                    break;
                case TransferStatus.Paused:
                    break;
                case TransferStatus.Transferring:
                    break;
                case TransferStatus.WaitingForExternalPower:
                    // All four Waiting states are handled alike: the chapter goes back to "need to
                    // download" and the request is removed. Because of this, the warning flags in
                    // InitialTransferStatusCheck are never set to true here.
                    DownloadError(transfer);
                    break;
                case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                    DownloadError(transfer);
                    break;
                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                    DownloadError(transfer);
                    break;
                case TransferStatus.WaitingForWiFi:
                    DownloadError(transfer);
                    break;
            }
        }

        /// <summary>
        /// Xử lý lỗi khi Download
        /// </summary>
        /// <param name="transfer"></param>
        private void DownloadError(BackgroundTransferRequest transfer)
        {
            // Any error parsing the tag or updating the status shows a message, and the request is
            // then left in the queue.
            try
            {
                string[] requestTag = transfer.Tag.Split('@');
                int intChapterId = Int32.Parse(requestTag[0]);
                string strMangaFolderName = requestTag[1];
                string strChapterFolderName = requestTag[2].Substring(0, requestTag[2].LastIndexOf("."));

                //Thay đổi trạng thái của chapter trong DB
                App.ViewModel.UpdateNeedToDownloadByChapterId(intChapterId);
                //Xóa yêu cầu tải tương ứng
                RemoveTransferRequest(transfer.RequestId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles the TransferStatusChanged event.
        /// </summary>
        void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            // Status changes can change the queue, so the list is rebuilt after each one.
            ProcessTransfer(e.Request);
            UpdateUI();
        }

        /// <summary>
        /// Handles the TransferProgressChanged event.
        /// </summary>
        void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            UpdateUI();
        }


        #endregion

        #region DetectDataInProgress
        /// <summary>
        /// Remove the background transfer request that has the given Request ID.
        /// </summary>
        /// <param name="transferID">ID of the tranfer request to remove.</param>
        private void RemoveTransferRequest(string transferID)
        {
            // Use Find to retrieve the request from the transfer service.
            BackgroundTransferRequest transferToRemove = BackgroundTransferService.Find(transferID);

            // Try to remove the transfer from the background transfer service.
            try
            {
                // Find returns null once the request has already been removed, for example when a
                // Completed event arrives twice. In that case nothing is done.
                if (transferToRemove != null)
                {
                    BackgroundTransferService.Remove(transferToRemove);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion

        #region MenuEvent
        private void CancelButton_Click(object sender, EventArgs e)
        {
            try
            {
                MessageBoxResult result = MessageBox.Show("Bạn có chắc chắn muốn xóa nội dung này?", "Xác nhận", MessageBoxButton.OKCancel);

                if (result == MessageBoxResult.OK)
                {
                    // The button's Tag holds the RequestId. If no queued request matches it, tag
                    // stays empty, the parse below throws, and the empty catch drops the cancel
                    // without a word.
                    string requestID = (sender as Button).Tag as string;
                    string tag = "";
                    foreach (var item in BackgroundTransferService.Requests)
                    {
                        if (item.RequestId == requestID)
                        {
                            tag = item.Tag;
                            break;
                        }
                    }
                    string[] requestTag = tag.Split('@');
                    int intChapterId = Int32.Parse(requestTag[0]);
                    string strMangaFolderName = requestTag[1];
                    string strChapterFolderName = requestTag[2].Substring(0, requestTag[2].LastIndexOf("."));

                    //Thay đổi trạng thái của chapter trong DB
                    App.ViewModel.UpdateNeedToDownloadByChapterId(intChapterId);
                    //Xóa yêu cầu tải tương ứng
                    RemoveTransferRequest(requestID);
                    UpdateUI();
                    ((App)Application.Current).isAutoDownload = false;
                    btnAction.IsEnabled = true;
                }
            }
            catch (Exception)
            {
            }
        }

        #region MenuClicked
        private void homePageButton_Click(object sender, EventArgs e)
        {
            var myUri = string.Format("/MainPage.xaml");
            this.NavigationService.Navigate(new Uri(myUri, UriKind.RelativeOrAbsolute));
        }

        private void downloadPageButton_Click(object sender, EventArgs e)
        {
        }

        private void aboutPageButton_Click(object sender, EventArgs e)
        {
            var myUri = string.Format("/AboutPage.xaml");
            this.NavigationService.Navigate(new Uri(myUri, UriKind.RelativeOrAbsolute));
        }
        #endregion
        #endregion

        #region Define_AutoDownload_Module

        private Manga manga;
        List<int> lstMangaId = new List<int>();

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                manga = App.ViewModel.LoadMangaDefault();
                MangaListBox.ItemsSource = App.ViewModel.AllMangas;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void chkDownload_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckBox chkDownload = (CheckBox)sender;
                int intMangaId = Int32.Parse(chkDownload.Tag.ToString());
                lstMangaId.Add(intMangaId);
                App.ViewModel.UpdateIsAutoDownloadByMangaId(intMangaId, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void imgDownloadIcon_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
        }

        private void chkDownload_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckBox chkDownload = (CheckBox)sender;
                int intMangaId = Int32.Parse(chkDownload.Tag.ToString());
                lstMangaId.Remove(intMangaId);
                App.ViewModel.UpdateIsAutoDownloadByMangaId(intMangaId, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnAction_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Bạn có muốn tự động tải tất cả các nội dung?", "Xác nhận", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                NetworkInterfaceType type = NetworkInterface.NetworkInterfaceType;
                if (type == NetworkInterfaceType.None)
                {
                    MessageBox.Show("Bạn không có kết nối internet. Vui lòng thử lại.");
                }
                else
                {
                    // Auto-download only starts with an empty queue, so the single chain of
                    // one-at-a-time requests is the only work in progress.
                    if (BackgroundTransferService.Requests.Count() > 0)
                    {
                        MessageBox.Show("Vui lòng xóa các nội dung đang tải để thực hiện việc tự động tải.");
                    }
                    else
                    {
                        try
                        {
                            //Bat co cho viec bat dau download tu dong
                            ((App)Application.Current).isAutoDownload = true;

                            //Chọn chapter để tải
                            Chapter chapter2Download = App.ViewModel.GetFirstIsNotDownloadedChapter();
                            if (chapter2Download != null)
                            {
                                if (downloadChapter(chapter2Download))
                                {
                                    //Thay đổi trạng thái của Chapter trong DB
                                    App.ViewModel.UpdateDownloadingById(chapter2Download.ChapterId);
                                }
                                else
                                {
                                    MessageBox.Show("Không thể tải nội dung này. Vui lòng thử lại.");
                                    ((App)Application.Current).isAutoDownload = false;
                                }
                            }
                            else
                            {
                                MessageBox.Show("Đã tải tất cả nội dung.");
                                ((App)Application.Current).isAutoDownload = false;
                            }
                            btnAction.IsEnabled = !((App)Application.Current).isAutoDownload;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the service will not take the request. manga comes from
        /// PhoneApplicationPage_Loaded, and its FolderName goes into the tag, so every chapter
        /// queued here is stored under that one manga folder.
        /// </summary>
        private bool downloadChapter(Chapter chapter)
        {
            // nguon Internet
            string strAbsoluteLink = chapter.ChapterFileLink;
            Uri transferUri = new Uri(Uri.EscapeUriString(strAbsoluteLink), UriKind.RelativeOrAbsolute);
            // muc tieu IS
            BackgroundTransferRequest transferRequest = new BackgroundTransferRequest(transferUri);
            transferRequest.Method = "GET";
            string strRelativeLink = strAbsoluteLink.Substring(strAbsoluteLink.LastIndexOf("/") + 1);

            //Luu tru thong tin ChapterId, MangaFolderName, ChapterFolderName
            string strTag = chapter.ChapterId + "@" + manga.FolderName + "@" + strRelativeLink;
            // The download path is built from the tag, so WorkWithZipFile can find the zip again
            // from the tag alone, under shared/transfers/{tag}.
            Uri downloadLocation = new Uri("shared/transfers/" + strTag, UriKind.RelativeOrAbsolute);
            transferRequest.DownloadLocation = downloadLocation;

            transferRequest.Tag = strTag;
            transferRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
            try
            {
                // Handlers are added only after Add works. The ProcessTransfer call that follows
                // handles a request that is already in a final state.
                BackgroundTransferService.Add(transferRequest);
                transferRequest.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>
                    (transfer_TransferStatusChanged);
                transferRequest.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>
                    (transfer_TransferProgressChanged);
                ProcessTransfer(transferRequest);
                return true;
            }
            catch
            {
                // Cleanup searches the queue by RequestUri and removes the first request that
                // matches.
                foreach (var item in BackgroundTransferService.Requests)
                {
                    if (item.RequestUri == transferRequest.RequestUri)
                    {
                        BackgroundTransferService.Remove(item);
                        break;
                    }
                }
                return false;
            }
        }
        #endregion
    }
}
