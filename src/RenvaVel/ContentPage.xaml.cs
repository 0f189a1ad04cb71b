/*
 * Shows a downloaded chapter one image at a time from isolated storage and saves the reading
 * position. OnNavigatedTo reads the manga, chapter and starting index from the query string, sorts
 * the image names in the chapter's Resource folder, and loads the current image through
 * SetSourceForImage. Swipes in portrait change index through the move methods, which reload the
 * image. Once a pinch has started, drags pan the image instead, until a double tap or a new
 * navigation ends that mode. OnNavigatedFrom stores index for chapterId through the view model.
 */
using Microsoft.Phone.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RenvaVel
{
    public partial class ContentPage : PhoneApplicationPage
    {
        private string strMangaName = "";
        private string strChapterFileName = "";
        private string path = "";
        private string searchPattern = "";
        private string[] listFileNames;
        /// <summary>
        /// Zero-based position in listFileNames of the page being shown. While the list is not
        /// empty, the move methods keep it between 0 and the last index.
        /// </summary>
        private int index;
        private int chapterId;
        private double imgWidth = 480;
        private double imgHeight = 696;
        private byte[] data = null;

        public ContentPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs args)
        {
            // mangaName and chapterFileName must be in the query string. They are read before the
            // try below, so a missing key is not caught here.
            IDictionary<String, String> dicVariable = this.NavigationContext.QueryString;
            this.strMangaName = dicVariable["mangaName"];
            this.strChapterFileName = dicVariable["chapterFileName"];
            try
            {
                // curIndex and chapterId are both parsed inside one try, so if either is missing
                // or not a number, the page resets the index to 0 and leaves for MainPage. Coming
                // back to this page keeps the page being read.
                this.index = args.NavigationMode == System.Windows.Navigation.NavigationMode.Back ? this.index : Int32.Parse(dicVariable["curIndex"]);
                this.chapterId = Int32.Parse(dicVariable["chapterId"]);
            }
            catch
            {
                this.index = 0;
                MessageBox.Show("Mã chapter không phù hợp.");
                var myUri = string.Format("/MainPage.xaml");
                this.NavigationService.Navigate(new Uri(myUri, UriKind.RelativeOrAbsolute));
                return;
            }
            // This is the folder WorkWithZipFile writes images into. With mangaName "MangaA" and
            // chapterFileName "chap12" it is "Shared/Download/MangaA/chap12/Resource/".
            path = "Shared/Download/" + strMangaName + "/" + strChapterFileName + "/Resource/";
            searchPattern = path + "*";
            try
            {
                using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // GetFileNames returns bare file names with no folder, which is why
                    // SetSourceForImage puts path in front again. This call gives no fixed order,
                    // so the names are sorted and pages are shown in name order.
                    listFileNames = storeFile.GetFileNames(searchPattern).OrderBy(name => name, StringComparer.Ordinal).ToArray();
                }
                // If no images are listed, listFileNames[index] throws inside SetSourceForImage,
                // which then shows the error and goes to MainPage.
                SetSourceForImage();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gặp lỗi: " + ex.Message);
            }

            // Cleared so that swipes turn pages again when the page is opened.
            this.isPinching = false;
        }

        /// <summary>
        /// Reads listFileNames[index] from path into data, closes the file, and decodes the image
        /// from a MemoryStream over those bytes. Any failure, including an index out of range,
        /// shows the message and navigates to MainPage.
        /// </summary>
        private void SetSourceForImage()
        {
            try
            {
                using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (IsolatedStorageFileStream isoFileStream = storeFile.OpenFile(path + listFileNames[index], FileMode.Open, FileAccess.Read))
                    {
                        data = new byte[isoFileStream.Length];
                        isoFileStream.Read(data, 0, data.Length);
                        isoFileStream.Close();
                        var memoryFileStream = new MemoryStream(data);
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.SetSource(memoryFileStream);
                        img.Height = imgHeight;
                        img.Width = imgWidth;
                        img.Source = bitmapImage;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gặp lỗi: " + ex.Message);

                var myUri = string.Format("/MainPage.xaml");
                this.NavigationService.Navigate(new Uri(myUri, UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// base.OnNavigatedFrom runs inside the try, after the save. If saving throws, it is
        /// skipped and only the message is shown.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                App.ViewModel.UpdateCurrentIndexByChapterID(chapterId, index);
                base.OnNavigatedFrom(e);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Steps forward and reloads. Past the end, it undoes the step without reloading: with 10
        /// images and index 9, index becomes 10, fails the test and is set back to 9.
        /// </summary>
        private void MoveToNextPage()
        {
            this.index++;
            if (this.index < listFileNames.Count())
            {
                SetSourceForImage();
            }
            else
            {
                this.index = listFileNames.Count() - 1;
            }
        }

        /// <summary>
        /// At index 0 the step goes to -1 and is set back to 0 with no reload.
        /// </summary>
        private void MoveToPreviousPage()
        {
            this.index--;
            if (this.index >= 0)
            {
                SetSourceForImage();
            }
            else
            {
                this.index = 0;
            }
        }

        /// <summary>
        /// Pages turn only when no pinch has started and the frame is PortraitUp. Every other
        /// orientation, and a drag with no horizontal change, does nothing.
        /// </summary>
        private void gl_DragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
            if (!isPinching)
            {
                switch ((Application.Current.RootVisual as PhoneApplicationFrame).Orientation)
                {
                    case PageOrientation.PortraitUp:
                        if (e.HorizontalChange > 0) //Gesture that goes from left to right
                        {
                            MoveToPreviousPage();
                        }
                        if (e.HorizontalChange < 0) //Gesture that goes from right to left
                        {
                            MoveToNextPage();
                        }
                        break;
                    case PageOrientation.Landscape:
                        break;
                }
            }
        }

        #region Transition_zoom_pinch_hold
        private double initialAngle;
        /// <summary>
        /// The scale at the start of the current pinch. OnPinchDelta multiplies it by the pinch's
        /// distance ratio.
        /// </summary>
        private double initialScale;
        private double ratioScale;
        /// <summary>
        /// Set by OnPinchStarted and cleared only by OnDoubleTap and OnNavigatedTo. While it is
        /// set, drags pan the image and swipes do not turn pages.
        /// </summary>
        private bool isPinching;

        private void OnTap(object sender, GestureEventArgs e)
        {
            this.transform.TranslateX = this.transform.TranslateY = 0;
        }

        /// <summary>
        /// Resets zoom and leaves pinch mode, so swipes turn pages again. The pan offset is kept.
        /// </summary>
        private void OnDoubleTap(object sender, GestureEventArgs e)
        {
            this.transform.ScaleX = this.transform.ScaleY = 1;
            this.isPinching = false;
        }

        /// <summary>
        /// Resets pan, zoom and rotation but leaves isPinching set, so swipes still do not turn
        /// pages after a pinch.
        /// </summary>
        private void OnHold(object sender, GestureEventArgs e)
        {
            this.transform.TranslateX = this.transform.TranslateY = 0;
            this.transform.ScaleX = this.transform.ScaleY = 1;
            this.transform.Rotation = 0;
        }

        private void OnDragStarted(object sender, DragStartedGestureEventArgs e) { }

        /// <summary>
        /// Panning happens only after a pinch has started. Each delta adds the drag's movement to
        /// the current offset.
        /// </summary>
        private void OnDragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            if (this.isPinching)
            {
                this.transform.TranslateX += e.HorizontalChange;
                this.transform.TranslateY += e.VerticalChange;
            }
        }

        private void OnDragCompleted(object sender, DragCompletedGestureEventArgs e) { }

        private void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            this.isPinching = true;
            this.initialScale = this.transform.ScaleX;
        }

        /// <summary>
        /// Only ratios above 1 are applied, so a pinch can only zoom in from its starting scale.
        /// With initialScale 1.5 and a ratio of 2, the scale becomes 3; a ratio of 0.8 leaves the
        /// last scale unchanged.
        /// </summary>
        private void OnPinchDelta(object sender, PinchGestureEventArgs e)
        {
            if (e.DistanceRatio > 1)
            {
                this.transform.ScaleX = this.transform.ScaleY = this.initialScale * e.DistanceRatio;
            }
        }

        private void OnPinchCompleted(object sender, PinchGestureEventArgs e)
        {
        }

        private void OnFlick(object sender, FlickGestureEventArgs e) { }

        #endregion

        #region MenuEvent

        /// <summary>
        /// Xử lý nhấn nút Home
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void homePageButton_Click(object sender, EventArgs e)
        {
            // Each menu handler navigates by relative URI. Leaving this page runs OnNavigatedFrom,
            // which saves index.
            var myUri = string.Format("/MainPage.xaml");
            this.NavigationService.Navigate(new Uri(myUri, UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Xử lý nhấn nút Download
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void downloadPageButton_Click(object sender, EventArgs e)
        {
            var myUri = string.Format("/DownloadPage.xaml");
            this.NavigationService.Navigate(new Uri(myUri, UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Xử lý nhấn nút About
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void aboutPageButton_Click(object sender, EventArgs e)
        {
            var myUri = string.Format("/AboutPage.xaml");
            this.NavigationService.Navigate(new Uri(myUri, UriKind.RelativeOrAbsolute));
        }
        #endregion
    }
}
