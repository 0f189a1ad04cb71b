using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using DBDataContext.Model;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using System.Linq;
using System.IO.IsolatedStorage;
using System.IO;

namespace RenvaVel
{
    public partial class App : Application
    {
        /// <summary>
        /// When true, manual downloads from the chapter list are refused. It is reset when the app
        /// closes.
        /// </summary>
        public bool isAutoDownload = false;
        public PhoneApplicationFrame RootFrame { get; private set; }

        #region View Model

        // The view model
        private static DBViewModel.ViewModel.MangaForYouViewModel _viewModel = null;
        /// <summary>
        /// This is null if the view model failed to build in the constructor. Pages that read it
        /// will then throw.
        /// </summary>
        public static DBViewModel.ViewModel.MangaForYouViewModel ViewModel
        {
            get
            {
                return _viewModel;
            }
        }
        #endregion

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Prevent the screen from turning off while under the debugger by disabling
                // the application's idle detection.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

            // Database
            MoveReferenceDatabase();
            // The path must match the file that MoveReferenceDatabase writes.
            string connectionDb = "Data Source=isostore:Shared/Database/MangaForYou.sdf";
            try
            {
                // Create the database
                _viewModel = new DBViewModel.ViewModel.MangaForYouViewModel(connectionDb);

                // Query the database and load all manga
                _viewModel.LoadAllMangas();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Copies the bundled database into isolated storage on first run and makes sure the
        /// download folder exists.
        /// </summary>
        public static void MoveReferenceDatabase()
        {
            try
            {
                IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication();

                //create Shared/Download folder if it does not exist
                if (!isfStore.DirectoryExists("/Shared/Download"))
                {
                    isfStore.CreateDirectory("/Shared/Download");
                }

                //get pictures database from xap file
                using (Stream input = GetResourceStream(new Uri("Database/MangaForYou.sdf", UriKind.Relative)).Stream)
                {
                    //if the db file does not exist, create Shared/Database folder and save db
                    if (!isfStore.FileExists("Shared/Database/MangaForYou.sdf"))
                    {
                        isfStore.CreateDirectory("/Shared/Database");
                        //Save DB to IsolatedStorage
                        if (!isfStore.FileExists("Shared/Database/MangaForYou.sdf"))
                        {
                            using (IsolatedStorageFileStream output = isfStore.CreateFile("Shared/Database/MangaForYou.sdf"))
                            {
                                // The stream is copied in 4096-byte chunks until Read returns 0.
                                byte[] readBuffer = new byte[4096];
                                int bytesRead = -1;
                                while ((bytesRead = input.Read(readBuffer, 0, readBuffer.Length)) > 0)
                                {
                                    output.Write(readBuffer, 0, bytesRead);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        #region Remove detail
        private void RemoveAllBackgroundRequests()
        {
            //delete all pending transfer request
            try
            {
                foreach (var existedTransfer in Microsoft.Phone.BackgroundTransfer.BackgroundTransferService.Requests)
                {
                    Microsoft.Phone.BackgroundTransfer.BackgroundTransferService.Remove(existedTransfer);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error happed when try to remove background transfer request(s). " + ex.Message);
            }
        }

        //remove all transfer zip file or uncompleted download file(s).
        private void DeleteAllZipFiles()
        {
            try
            {
                using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Background downloads are stored under shared/transfers, so this clears both
                    // finished and partial archives.
                    string[] fileNames = isfStore.GetFileNames("shared/transfers/*");
                    foreach (string file in fileNames)
                    {
                        isfStore.DeleteFile("shared/transfers/" + file);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error happened when try to delete zip file(s). Error:" + ex.Message);
            }
        }
        #endregion

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // Automatic download mode is not kept across runs.
            isAutoDownload = false;
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
