// Stand-in for Silverlight's System.Windows on the phone: elements, data context and bindings,
// Application, MessageBox and data templates. Only what the app's code and XAML use.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using WindowsPhone;

namespace System.Windows
{
    public class DependencyObject
    {
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;
        private readonly List<Binding> bindings = new List<Binding>();
        internal Dictionary<string, object> NameScope;
        internal GestureListener GestureListener;

        public string Name { get; set; }

        public object Tag { get; set; }

        /// <summary>
        /// Width and Height start at 0 here, unlike Silverlight, where an unset size is NaN.
        /// </summary>
        public double Width { get; set; }

        public double Height { get; set; }

        public FrameworkElement Parent { get; private set; }

        public event RoutedEventHandler Loaded;

        /// <summary>
        /// The element's own data context, or else its nearest parent's.
        /// </summary>
        public object DataContext
        {
            get { return hasDataContext ? dataContext : (Parent == null ? null : Parent.DataContext); }
            set
            {
                dataContext = value;
                hasDataContext = true;
                Refresh();
            }
        }

        public object FindName(string name)
        {
            for (FrameworkElement element = this; element != null; element = element.Parent)
            {
                object found;
                if (element.NameScope != null)
                {
                    return element.NameScope.TryGetValue(name, out found) ? found : null;
                }
            }
            return null;
        }

        internal virtual IList<FrameworkElement> VisualChildren
        {
            get { return new FrameworkElement[0]; }
        }

        internal void Adopt(FrameworkElement child)
        {
            child.Parent = this;
            child.Refresh();
        }

        internal void AddBinding(PropertyInfo property, string path)
        {
            bindings.Add(new Binding(this, property, path));
        }

        internal void RaiseLoaded()
        {
            if (Loaded != null)
            {
                Loaded(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Applies the bindings of this element and of the children that inherit its data context.
        /// </summary>
        internal void Refresh()
        {
            foreach (Binding binding in bindings)
            {
                binding.Apply();
            }
            foreach (FrameworkElement child in VisualChildren)
            {
                if (!child.hasDataContext)
                {
                    child.Refresh();
                }
            }
        }
    }

    /// <summary>
    /// {Binding Path}: reads Path from the element's data context, again when the data context
    /// changes and when the source raises PropertyChanged for Path.
    /// </summary>
    internal class Binding
    {
        private readonly FrameworkElement target;
        private readonly PropertyInfo property;
        private readonly string path;
        private INotifyPropertyChanged source;

        public Binding(FrameworkElement target, PropertyInfo property, string path)
        {
            this.target = target;
            this.property = property;
            this.path = path;
        }

        public void Apply()
        {
            object context = target.DataContext;
            if (source != context)
            {
                if (source != null)
                {
                    source.PropertyChanged -= SourceChanged;
                }
                source = context as INotifyPropertyChanged;
                if (source != null)
                {
                    source.PropertyChanged += SourceChanged;
                }
            }
            // Path is taken as one property name: a dotted path gives null here, unlike
            // Silverlight, which follows each step of it.
            PropertyInfo read = context == null ? null : context.GetType().GetProperty(path);
            object value = read == null ? null : read.GetValue(context);
            if (property.PropertyType == typeof(string) && value != null)
            {
                value = value.ToString();
            }
            property.SetValue(target, value);
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == path)
            {
                Apply();
            }
        }
    }

    public class DataTemplate : DependencyObject
    {
        internal XElement Content;
        internal object Root;

        public DependencyObject LoadContent()
        {
            return (DependencyObject)XamlLoader.Create(Content, Root, new Dictionary<string, object>());
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            ApplicationLifetimeObjects = new List<object>();
            Host = new SilverlightHost();
        }

        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }

        public IList ApplicationLifetimeObjects { get; private set; }

        public SilverlightHost Host { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void RaiseUnhandledException(Exception exception)
        {
            if (UnhandledException != null)
            {
                UnhandledException(this, new ApplicationUnhandledExceptionEventArgs { ExceptionObject = exception });
            }
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>
        /// Opens a content file of the app (copied beside it), or gives null when there is none.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string file = Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString.TrimStart('/'));
            return File.Exists(file) ? new StreamResourceInfo { Stream = File.OpenRead(file) } : null;
        }
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        OK,
        Cancel
    }

    /// <summary>
    /// Shows the text on the device's screen; OKCancel waits for the person's answer.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        /// <summary>
        /// The caption is dropped and only the text and the presence of Cancel reach the device,
        /// unlike the phone, which shows the caption as a title; with no Device the text goes to
        /// the console and OK comes back without waiting.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            if (Device.Current == null)
            {
                Console.WriteLine(messageBoxText);
                return MessageBoxResult.OK;
            }
            return Device.Current.ShowMessage(messageBoxText, button == MessageBoxButton.OKCancel);
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public IO.Stream Stream { get; internal set; }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public SilverlightHost()
        {
            Settings = new Settings();
        }

        public Settings Settings { get; private set; }
    }

    public class Settings
    {
        /// <summary>
        /// Has no effect in this stub, unlike the phone, where it shows the frame rate counters on
        /// screen.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }
}
