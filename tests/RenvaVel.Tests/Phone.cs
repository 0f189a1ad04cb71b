using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using DBDataContext.Model;
using DBViewModel.ViewModel;
using Microsoft.Phone.BackgroundTransfer;
using WindowsPhone;

namespace RenvaVel.Tests
{
    /// <summary>
    /// Starts the app on a new device over clean storage, with the content server stand-in running
    /// behind the proxy setting.
    /// </summary>
    internal static class Phone
    {
        public const string Db = "Data Source=isostore:Shared/Database/MangaForYou.sdf";

        public static int ServerPort { get; private set; }

        private static TcpListener silent;

        /// <summary>
        /// A port that takes connections and never answers, so transfers through it keep running.
        /// </summary>
        public static int SilentPort
        {
            get
            {
                if (silent == null)
                {
                    silent = new TcpListener(IPAddress.Loopback, 0);
                    silent.Start();
                }
                return ((IPEndPoint)silent.LocalEndpoint).Port;
            }
        }

        public static App App
        {
            get { return (App)System.Windows.Application.Current; }
        }

        public static IsolatedStorageFile Store
        {
            get { return IsolatedStorageFile.GetUserStoreForApplication(); }
        }

        /// <summary>
        /// setup, when given, changes the reference database before the app starts on it.
        /// </summary>
        public static Device Start(Action<MangaForYouViewModel> setup = null)
        {
            Serve();
            UseProxy(ServerPort);
            foreach (BackgroundTransferRequest request in BackgroundTransferService.Requests)
            {
                BackgroundTransferService.Remove(request);
            }
            Store.Remove();
            if (setup != null)
            {
                Store.CreateDirectory("Shared/Database");
                using (Stream output = Store.CreateFile("Shared/Database/MangaForYou.sdf"))
                {
                    output.Write(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Database/MangaForYou.sdf")));
                }
                MangaForYouViewModel viewModel = new MangaForYouViewModel(Db);
                setup(viewModel);
                viewModel.SaveChangesToDB();
            }
            return Launch();
        }

        public static Device Launch()
        {
            Device device = new Device();
            device.Launch(() => new App());
            return device;
        }

        /// <summary>
        /// Manga 1 in folder "renvavel" with chapter A_001 whose pages of the given sizes are in
        /// place (named 01.png, 02.png, ..., written last first).
        /// </summary>
        public static Device StartWithPages(params int[] sizes)
        {
            return Start(vm =>
            {
                vm.UpdateMangaFolderName(1, "renvavel");
                vm.InsertChapters(vm.GetMangaById(1), "A", 1, 1, "renvavel");
                Store.CreateDirectory("Shared/Download/renvavel/A_001/Resource");
                for (int i = sizes.Length; i >= 1; i--)
                {
                    using (Stream page = Store.CreateFile(string.Format("Shared/Download/renvavel/A_001/Resource/{0:D2}.png", i)))
                    {
                        page.Write(new byte[sizes[i - 1]]);
                    }
                }
            });
        }

        /// <summary>
        /// Points the web requests and transfers at the given port (one with no server: down).
        /// </summary>
        public static void UseProxy(int port)
        {
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
            WebRequest.DefaultWebProxy = HttpClient.DefaultProxy;
        }

        /// <summary>
        /// A download of the chapter (marked downloading) that completed while no page listened to
        /// it, as one left from an earlier visit or run.
        /// </summary>
        public static void Completed(string chapterFileName)
        {
            Chapter chapter = RenvaVel.App.ViewModel.GetChapterByChapterFileName(chapterFileName);
            RenvaVel.App.ViewModel.UpdateDownloadingById(chapter.ChapterId);
            string tag = chapter.ChapterId + "@renvavel@" + chapterFileName + ".zip";
            BackgroundTransferRequest request = new BackgroundTransferRequest(new Uri(chapter.ChapterFileLink))
            {
                DownloadLocation = new Uri("shared/transfers/" + tag, UriKind.Relative),
                Tag = tag
            };
            BackgroundTransferService.Add(request);
            SpinWait.SpinUntil(() => request.TransferStatus == TransferStatus.Completed, 10000);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Serve()
        {
            if (ServerPort != 0)
            {
                return;
            }
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RenvaVel.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            ServerPort = FreePort();
            Process server = Process.Start(new ProcessStartInfo("python3", "stubs/content-server.py " + ServerPort)
            {
                WorkingDirectory = root,
                RedirectStandardError = true
            });
            server.ErrorDataReceived += (sender, e) => { };
            server.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Kill();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", ServerPort).Dispose();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
