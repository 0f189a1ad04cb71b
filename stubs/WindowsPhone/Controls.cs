// Stand-in for Silverlight's controls, visual tree, images and transforms on the phone: only the
// controls and members that the app's code and XAML use.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// The children of a panel: each one added gets the panel as its parent.
    /// </summary>
    public class UIElementCollection : Collection<FrameworkElement>
    {
        private readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, FrameworkElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }

        internal override IList<FrameworkElement> VisualChildren
        {
            get { return Children; }
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        public Transform RenderTransform { get; set; }

        public event EventHandler<Input.GestureEventArgs> Tap;

        internal bool CanTap
        {
            get { return Tap != null; }
        }

        internal void RaiseTap()
        {
            Tap(this, new Input.GestureEventArgs());
        }
    }

    public class ContentControl : FrameworkElement
    {
        private object content;

        public ContentControl()
        {
            IsEnabled = true;
        }

        public bool IsEnabled { get; set; }

        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                if (value is FrameworkElement)
                {
                    Adopt((FrameworkElement)value);
                }
            }
        }

        internal override IList<FrameworkElement> VisualChildren
        {
            get { return content is FrameworkElement ? new[] { (FrameworkElement)content } : new FrameworkElement[0]; }
        }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public class CheckBox : ContentControl
    {
        private bool? isChecked = false;

        public event RoutedEventHandler Checked;

        public event RoutedEventHandler Unchecked;

        /// <summary>
        /// A change raises Checked or Unchecked.
        /// </summary>
        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                bool changed = isChecked != value;
                isChecked = value;
                // A null value raises Unchecked in this stub, whereas Silverlight's CheckBox
                // raises Indeterminate when IsChecked becomes null.
                RoutedEventHandler handler = value == true ? Checked : Unchecked;
                if (changed && handler != null)
                {
                    handler(this, new RoutedEventArgs());
                }
            }
        }
    }

    public class ListBoxItem : ContentControl
    {
    }

    public class ItemContainerGenerator
    {
        private readonly ItemsControl owner;

        internal ItemContainerGenerator(ItemsControl owner)
        {
            this.owner = owner;
        }

        public int IndexFromContainer(DependencyObject container)
        {
            return owner.Containers.IndexOf(container as FrameworkElement);
        }
    }

    /// <summary>
    /// Makes a ListBoxItem for each item of ItemsSource, whose data context is the item and whose
    /// content is a fresh copy of ItemTemplate; again when ItemsSource is set or its collection
    /// changes.
    /// </summary>
    public class ItemsControl : FrameworkElement
    {
        private IEnumerable itemsSource;
        private DataTemplate itemTemplate;
        internal readonly List<FrameworkElement> Containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            Items = new List<object>();
            ItemContainerGenerator = new ItemContainerGenerator(this);
        }

        public List<object> Items { get; private set; }

        public ItemContainerGenerator ItemContainerGenerator { get; private set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged -= SourceChanged;
                }
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged += SourceChanged;
                }
                Generate();
            }
        }

        public DataTemplate ItemTemplate
        {
            get { return itemTemplate; }
            set
            {
                itemTemplate = value;
                Generate();
            }
        }

        internal override IList<FrameworkElement> VisualChildren
        {
            get { return Containers; }
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Generate();
        }

        private void Generate()
        {
            Items.Clear();
            Containers.Clear();
            if (itemsSource == null)
            {
                return;
            }
            foreach (object item in itemsSource)
            {
                ListBoxItem container = new ListBoxItem();
                container.DataContext = item;
                container.Content = itemTemplate == null ? item : itemTemplate.LoadContent();
                Items.Add(item);
                Containers.Add(container);
                Adopt(container);
            }
        }
    }

    public class ListBox : ItemsControl
    {
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
    }
}

namespace System.Windows.Media
{
    /// <summary>
    /// Visual children here are the logical ones: a content control's content and an items
    /// control's containers come back directly, whereas in Silverlight the elements of the
    /// control's template lie in between.
    /// </summary>
    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            return ((FrameworkElement)reference).Parent;
        }

        public static int GetChildrenCount(DependencyObject reference)
        {
            return ((FrameworkElement)reference).VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((FrameworkElement)reference).VisualChildren[childIndex];
        }
    }

    public class ImageSource : DependencyObject
    {
    }

    public class Transform : DependencyObject
    {
    }

    public class CompositeTransform : Transform
    {
        public CompositeTransform()
        {
            ScaleX = ScaleY = 1;
        }

        public double ScaleX { get; set; }

        public double ScaleY { get; set; }

        public double TranslateX { get; set; }

        public double TranslateY { get; set; }

        public double Rotation { get; set; }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }

        /// <summary>
        /// The picture's bytes, kept as SetSource read them.
        /// </summary>
        internal byte[] Bytes;

        public void SetSource(Stream streamSource)
        {
            // Unlike Silverlight's BitmapImage, which decodes the stream as a picture, this stub
            // only copies the stream's bytes from its current position.
            MemoryStream copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Bytes = copy.ToArray();
        }
    }
}
