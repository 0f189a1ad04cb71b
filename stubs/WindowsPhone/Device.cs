// Stand-in for the phone itself: it launches the app, runs its one UI thread with a dispatcher,
// and is the screen and touch. After each input it prints the current page; every tappable thing
// carries a number. Commands: tap N|NAME, back, drag DX DY, pinch RATIO,
// gesture tap|doubletap|hold, network on|off, wait SECONDS, quit; a dialog waits for ok or cancel.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;

namespace WindowsPhone
{
    public class Device
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly ManualResetEventSlim dialogShown = new ManualResetEventSlim();
        private readonly SemaphoreSlim answered = new SemaphoreSlim(0);
        private readonly List<string> messages = new List<string>();
        private readonly List<KeyValuePair<string, Action>> tappables = new List<KeyValuePair<string, Action>>();
        private string dialog;
        private bool answer;
        private int operations;
        private Application app;
        private PhoneApplicationFrame frame;

        public static Device Current { get; private set; }

        public bool IsClosed { get; private set; }

        /// <summary>
        /// Starts the UI thread, creates the app on it, raises Launching and opens the page that
        /// the manifest's DefaultTask names. Returns the first screen.
        /// </summary>
        public string Launch(Func<Application> createApp)
        {
            Current = this;
            NetworkInterface.IsOn = true;
            Thread ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new Dispatcher(this));
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        // The app goes on after every exception in this stub, whatever the
                        // UnhandledException handlers do, whereas on the phone an exception that
                        // is left unhandled ends the app.
                        if (app != null)
                        {
                            app.RaiseUnhandledException(ex);
                        }
                        lock (messages)
                        {
                            messages.Add("unhandled exception: " + ex.Message);
                        }
                    }
                }
            });
            ui.IsBackground = true;
            ui.Start();
            string manifest = Path.Combine(AppContext.BaseDirectory, "Properties/WMAppManifest.xml");
            string page = XElement.Load(manifest).Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
            return Do(() =>
            {
                app = createApp();
                frame = (PhoneApplicationFrame)app.GetType().GetProperty("RootFrame").GetValue(app);
                // Only Launching is raised. This stub never raises Activated or Deactivated, which
                // the phone raises when the app goes to the background and comes back.
                PhoneApplicationService.Current.RaiseLaunching();
                frame.Navigate(new Uri("/" + page, UriKind.Relative));
            });
        }

        /// <summary>
        /// Carries out one command line and returns the screen after it.
        /// </summary>
        public string Run(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0] : "";
            string rest = command.Trim().Substring(verb.Length).Trim();
            if (IsClosed)
            {
                return "the app is closed";
            }
            if (dialog != null)
            {
                if (verb != "ok" && verb != "cancel")
                {
                    return Render() + "\n(answer ok or cancel)";
                }
                answer = verb == "ok";
                dialog = null;
                dialogShown.Reset();
                answered.Release();
                return Settle();
            }
            try
            {
                return Command(verb, rest, words);
            }
            catch (FormatException)
            {
                // A number the person typed is missing or not a number.
                return Usage;
            }
            catch (IndexOutOfRangeException)
            {
                return Usage;
            }
        }

        private string Command(string verb, string rest, string[] words)
        {
            switch (verb)
            {
                case "tap":
                    int number;
                    KeyValuePair<string, Action> target = int.TryParse(rest, out number) && number >= 1 && number <= tappables.Count
                        ? tappables[number - 1]
                        : tappables.FirstOrDefault(t => t.Key.Split('|').Contains(rest));
                    return target.Value == null ? "nothing to tap: " + rest : Do(target.Value);
                case "back":
                    return Do(() =>
                    {
                        if (frame.CanGoBack)
                        {
                            frame.GoBack();
                        }
                        else
                        {
                            Close();
                        }
                    });
                case "quit":
                    return Do(Close);
                case "drag":
                case "pinch":
                case "gesture":
                    GestureListener listener = Find<FrameworkElement>(frame.Page).Select(e => e.GestureListener).FirstOrDefault(l => l != null);
                    if (listener == null)
                    {
                        return "this page takes no gestures";
                    }
                    // Read here, on the input side, so a mistyped number is not the app's exception.
                    double first = verb == "gesture" ? 0 : Number(words[1]);
                    double second = verb == "drag" ? Number(words[2]) : 0;
                    if (verb == "gesture" && !new[] { "tap", "doubletap", "hold" }.Contains(rest))
                    {
                        return Usage;
                    }
                    return Do(() =>
                    {
                        if (verb == "drag")
                        {
                            listener.RaiseDrag(first, second);
                        }
                        else if (verb == "pinch")
                        {
                            listener.RaisePinch(first);
                        }
                        else
                        {
                            listener.RaiseGesture(rest);
                        }
                    });
                case "network":
                    NetworkInterface.IsOn = rest == "on";
                    return Settle();
                case "wait":
                    return Settle(DateTime.Now.AddSeconds(Number(rest)));
                default:
                    return Usage;
            }
        }

        private const string Usage = "commands: tap N|NAME, back, drag DX DY, pinch RATIO, gesture tap|doubletap|hold, network on|off, wait SECONDS, quit";

        internal MessageBoxResult ShowMessage(string text, bool okCancel)
        {
            // A message without Cancel is recorded and returns OK at once in this stub, while on
            // the phone a message box waits until the user dismisses it.
            if (!okCancel)
            {
                lock (messages)
                {
                    messages.Add(text);
                }
                return MessageBoxResult.OK;
            }
            dialog = text;
            dialogShown.Set();
            answered.Wait();
            return answer ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private void Close()
        {
            frame.Page.NavigatedFrom(new System.Windows.Navigation.NavigationEventArgs());
            PhoneApplicationService.Current.RaiseClosing();
            IsClosed = true;
        }

        private string Do(Action action)
        {
            queue.Add(action);
            return Settle();
        }

        /// <summary>
        /// Waits until the UI thread has nothing left to do (and, until the given time, no
        /// background operation is running), or shows a dialog, and gives the screen then.
        /// </summary>
        private string Settle(DateTime until = default(DateTime))
        {
            while (true)
            {
                string screen = null;
                bool abandoned = false;
                ManualResetEventSlim done = new ManualResetEventSlim();
                queue.Add(() =>
                {
                    // Left behind by a dialog, it must not take the screen's messages.
                    if (!abandoned && queue.Count == 0 && (Volatile.Read(ref operations) == 0 || DateTime.Now >= until))
                    {
                        screen = Render();
                    }
                    done.Set();
                });
                WaitHandle.WaitAny(new[] { done.WaitHandle, dialogShown.WaitHandle });
                if (!done.IsSet)
                {
                    abandoned = true;
                    return Render();
                }
                if (screen != null)
                {
                    return screen;
                }
                Thread.Sleep(10);
            }
        }

        private static IEnumerable<T> Find<T>(FrameworkElement element) where T : FrameworkElement
        {
            if (element is T)
            {
                yield return (T)element;
            }
            foreach (T child in element.VisualChildren.SelectMany(c => Find<T>(c)))
            {
                yield return child;
            }
        }

        private string Render()
        {
            List<string> lines = new List<string>();
            tappables.Clear();
            if (IsClosed)
            {
                lines.Add("(the app is closed)");
            }
            else if (frame != null && frame.Page != null)
            {
                lines.Add("== " + frame.Page.GetType().Name + " ==");
                Render(frame.Page, lines, null);
                if (frame.Page.ApplicationBar != null)
                {
                    lines.Add("app bar: " + string.Join(" ", frame.Page.ApplicationBar.Buttons.Cast<ApplicationBarIconButton>()
                        .Select(b => Tappable(b.Text, null, b.RaiseClick))));
                }
            }
            lock (messages)
            {
                lines.AddRange(messages.Select(m => "! " + m));
                messages.Clear();
            }
            if (dialog != null)
            {
                lines.Add("? " + dialog + " (ok / cancel)");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Visible parts in tree order, one a line; a list item's parts on one line.
        /// </summary>
        private void Render(FrameworkElement element, List<string> lines, List<string> line)
        {
            if (element.Visibility == Visibility.Collapsed)
            {
                return;
            }
            string part = null;
            if (element is TextBlock)
            {
                part = ((TextBlock)element).Text;
            }
            else if (element is Button)
            {
                Button button = (Button)element;
                part = Tappable(button.Content + (button.IsEnabled ? "" : " (disabled)"), button.Name, () =>
                {
                    if (button.IsEnabled)
                    {
                        button.RaiseClick();
                    }
                });
            }
            else if (element is CheckBox)
            {
                CheckBox box = (CheckBox)element;
                part = Tappable((box.IsChecked == true ? "[x] " : "[ ] ") + box.Content, box.Name, () => box.IsChecked = box.IsChecked != true);
            }
            else if (element is Image)
            {
                part = Describe((Image)element);
            }
            if (!string.IsNullOrEmpty(part))
            {
                if (line != null)
                {
                    line.Add(part);
                }
                else
                {
                    lines.Add(part);
                }
            }
            if (element is ListBoxItem)
            {
                List<string> item = new List<string>();
                foreach (FrameworkElement child in element.VisualChildren)
                {
                    Render(child, lines, item);
                }
                lines.Add("- " + string.Join(" ", item));
                return;
            }
            foreach (FrameworkElement child in element.VisualChildren)
            {
                Render(child, lines, line);
            }
        }

        private string Describe(Image image)
        {
            BitmapImage bitmap = image.Source as BitmapImage;
            if (bitmap == null)
            {
                return null;
            }
            string text = bitmap.Bytes != null ? "<image " + bitmap.Bytes.Length + " bytes>" : "<image " + bitmap.UriSource + ">";
            CompositeTransform transform = image.RenderTransform as CompositeTransform;
            if (transform != null && (transform.ScaleX != 1 || transform.TranslateX != 0 || transform.TranslateY != 0))
            {
                text += string.Format(CultureInfo.InvariantCulture, " scale {0} move {1},{2}", transform.ScaleX, transform.TranslateX, transform.TranslateY);
            }
            return image.CanTap ? Tappable(text, image.Name, image.RaiseTap) : text;
        }

        private string Tappable(string text, string name, Action tap)
        {
            tappables.Add(new KeyValuePair<string, Action>(text + "|" + name, tap));
            return "[" + tappables.Count + " " + text + "]";
        }

        /// <summary>
        /// The UI thread's dispatcher: work posted from any thread runs there in order. It counts
        /// the background operations (web requests, transfers) still running.
        /// </summary>
        private class Dispatcher : SynchronizationContext
        {
            private readonly Device device;

            public Dispatcher(Device device)
            {
                this.device = device;
            }

            /// <summary>
            /// Send is not overridden, so the base class runs its callback at once on the calling
            /// thread, while the phone's dispatcher context runs it on the UI thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                device.queue.Add(() => d(state));
            }

            public override void OperationStarted()
            {
                Interlocked.Increment(ref device.operations);
            }

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref device.operations);
            }
        }
    }
}
