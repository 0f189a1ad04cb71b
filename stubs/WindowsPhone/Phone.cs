// Stand-in for the phone's application frame, pages and navigation (Microsoft.Phone.Controls,
// System.Windows.Navigation) and its shell (Microsoft.Phone.Shell): application service events and
// the application bar.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationMode NavigationMode { get; internal set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public Exception Exception { get; internal set; }
    }

    public sealed class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; internal set; }
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        Landscape = 2,
        PortraitUp = 5
    }

    public class PhoneApplicationPage : ContentControl
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        public ApplicationBar ApplicationBar { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void NavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }
    }

    /// <summary>
    /// Shows one page at a time and keeps the pages before it. "/X.xaml?a=b" opens a new instance
    /// of the app's page class X; a navigation asked for inside a handler runs after it returns.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();
        private readonly SynchronizationContext ui = SynchronizationContext.Current;

        public PhoneApplicationFrame()
        {
            // Orientation never changes in this stub. On the phone it follows the way the device
            // is held, for pages that support that.
            Orientation = PageOrientation.PortraitUp;
        }

        public PageOrientation Orientation { get; private set; }

        public event EventHandler<NavigationEventArgs> Navigated;

        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        internal PhoneApplicationPage Page
        {
            get { return Content as PhoneApplicationPage; }
        }

        internal bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        public bool Navigate(Uri source)
        {
            ui.Post(state => Open(source), null);
            return true;
        }

        private void Open(Uri source)
        {
            string[] parts = source.OriginalString.Split('?');
            string name = parts[0].TrimStart('/').Replace(".xaml", "");
            // A page is matched by a class name equal to the whole path, so a page in a subfolder
            // such as /Views/A.xaml gives NavigationFailed here, whereas the phone finds pages by
            // their XAML path.
            Type type = Application.Current.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == name && typeof(PhoneApplicationPage).IsAssignableFrom(t));
            if (type == null)
            {
                if (NavigationFailed != null)
                {
                    NavigationFailed(this, new NavigationFailedEventArgs { Exception = new InvalidOperationException("No page " + source) });
                }
                return;
            }
            PhoneApplicationPage page = (PhoneApplicationPage)Activator.CreateInstance(type);
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext
            {
                QueryString = (parts.Length > 1 ? parts[1].Split('&') : new string[0])
                    .Select(pair => pair.Split('='))
                    .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "")
            };
            if (Page != null)
            {
                Page.NavigatedFrom(new NavigationEventArgs());
                backStack.Push(Page);
            }
            Show(page);
        }

        internal void GoBack()
        {
            PhoneApplicationPage previous = backStack.Pop();
            // The page being left gets NavigationMode New here. On the phone its OnNavigatedFrom
            // sees Back when the user goes back.
            Page.NavigatedFrom(new NavigationEventArgs());
            Show(previous, NavigationMode.Back);
        }

        private void Show(PhoneApplicationPage page, NavigationMode mode = NavigationMode.New)
        {
            Content = page;
            NavigationEventArgs args = new NavigationEventArgs { NavigationMode = mode };
            page.NavigatedTo(args);
            if (Navigated != null)
            {
                Navigated(this, args);
            }
            page.RaiseLoaded();
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            if (Launching != null)
            {
                Launching(this, new LaunchingEventArgs());
            }
        }

        internal void RaiseClosing()
        {
            if (Closing != null)
            {
                Closing(this, new ClosingEventArgs());
            }
        }
    }

    public class ApplicationBar
    {
        public ApplicationBar()
        {
            Buttons = new List<object>();
        }

        public IList<object> Buttons { get; private set; }
    }

    public class ApplicationBarIconButton
    {
        public string Text { get; set; }

        public Uri IconUri { get; set; }

        public event EventHandler Click;

        internal void RaiseClick()
        {
            Click(this, EventArgs.Empty);
        }
    }
}
