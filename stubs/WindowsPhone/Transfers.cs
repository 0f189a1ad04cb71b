// Stand-in for the phone's background transfers (Microsoft.Phone.BackgroundTransfer) and network
// state (Microsoft.Phone.Net.NetworkInformation). A transfer is a real HTTP GET on a background
// thread whose body is written to isolated storage; its events reach the handlers on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None,
        Wireless80211
    }

    public static class NetworkInterface
    {
        internal static bool IsOn = true;

        /// <summary>
        /// Only Wireless80211 or None, switched by IsOn, unlike the phone, which reports the
        /// interface actually in use.
        /// </summary>
        public static NetworkInterfaceType NetworkInterfaceType
        {
            get { return IsOn ? NetworkInterfaceType.Wireless80211 : NetworkInterfaceType.None; }
        }
    }
}

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferStatus
    {
        None,
        Transferring,
        WaitingForWiFi,
        WaitingForExternalPower,
        WaitingForExternalPowerDueToBatterySaverMode,
        WaitingForNonVoiceBlockingNetwork,
        Paused,
        Completed
    }

    public enum TransferPreferences
    {
        None,
        AllowCellularAndBattery
    }

    public sealed class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferRequest Request { get; internal set; }
    }

    public sealed class BackgroundTransferRequest : IDisposable
    {
        internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();

        public BackgroundTransferRequest(Uri requestUri)
        {
            RequestUri = requestUri;
            RequestId = Guid.NewGuid().ToString();
        }

        public string RequestId { get; private set; }

        public Uri RequestUri { get; private set; }

        /// <summary>
        /// Ignored by this stub, which always sends a GET, unlike the phone's service, which also
        /// runs POST requests.
        /// </summary>
        public string Method { get; set; }

        public Uri DownloadLocation { get; set; }

        public string Tag { get; set; }

        /// <summary>
        /// Ignored here: a request starts transferring at once and never enters a waiting status,
        /// whereas the phone holds a request without AllowCellularAndBattery until Wi-Fi and
        /// external power are present.
        /// </summary>
        public TransferPreferences TransferPreferences { get; set; }

        public TransferStatus TransferStatus { get; internal set; }

        public int StatusCode { get; internal set; }

        public long BytesReceived { get; internal set; }

        public long TotalBytesToReceive { get; internal set; }

        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;

        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;

        internal void Raise(bool status)
        {
            EventHandler<BackgroundTransferEventArgs> handler = status ? TransferStatusChanged : TransferProgressChanged;
            if (handler != null)
            {
                handler(this, new BackgroundTransferEventArgs { Request = this });
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The queue of transfers. Requests gives a snapshot, so a request can be removed while it is
    /// enumerated.
    /// </summary>
    public static class BackgroundTransferService
    {
        private static readonly List<BackgroundTransferRequest> requests = new List<BackgroundTransferRequest>();

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get
            {
                lock (requests)
                {
                    return requests.ToList();
                }
            }
        }

        public static BackgroundTransferRequest Find(string requestId)
        {
            return Requests.FirstOrDefault(r => r.RequestId == requestId);
        }

        /// <summary>
        /// No checks are made here, unlike the phone, which throws when the download location is
        /// outside shared/transfers.
        /// </summary>
        public static void Add(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                requests.Add(request);
            }
            request.TransferStatus = TransferStatus.Transferring;
            SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
            ui.OperationStarted();
            Task.Run(() => Download(request, ui));
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            request.Cancel.Cancel();
            lock (requests)
            {
                requests.Remove(request);
            }
        }

        private static void Download(BackgroundTransferRequest request, SynchronizationContext ui)
        {
            int statusCode = 0;
            try
            {
                using (HttpClient client = new HttpClient())
                using (HttpResponseMessage response = client.GetAsync(request.RequestUri, HttpCompletionOption.ResponseHeadersRead, request.Cancel.Token).Result)
                {
                    statusCode = (int)response.StatusCode;
                    long total = response.Content.Headers.ContentLength ?? -1;
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (Stream body = response.Content.ReadAsStream())
                    {
                        string location = request.DownloadLocation.OriginalString.TrimStart('/');
                        store.CreateDirectory(Path.GetDirectoryName(location));
                        using (Stream file = store.CreateFile(location))
                        {
                            byte[] buffer = new byte[8192];
                            long received = 0;
                            int read;
                            while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                file.Write(buffer, 0, read);
                                received += read;
                                long now = received;
                                Post(ui, request, () => { request.BytesReceived = now; request.TotalBytesToReceive = total; }, false);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // A failed or cancelled download still ends as Completed with StatusCode 0 and records
            // no error, whereas the phone's request also reports a TransferError.
            Post(ui, request, () => { request.StatusCode = statusCode; request.TransferStatus = TransferStatus.Completed; }, true);
            ui.OperationCompleted();
        }

        /// <summary>
        /// Changes the request and raises its event on the UI thread, unless it was removed.
        /// </summary>
        private static void Post(SynchronizationContext ui, BackgroundTransferRequest request, Action change, bool status)
        {
            ui.Post(state =>
            {
                if (!request.Cancel.IsCancellationRequested)
                {
                    change();
                    request.Raise(status);
                }
            }, null);
        }
    }
}
