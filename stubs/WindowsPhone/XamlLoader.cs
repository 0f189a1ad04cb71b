// Stand-in for the phone's XAML parser (Application.LoadComponent): builds the element tree of an
// embedded .xaml, sets attributes, wires events to the root object and registers x:Name. What
// changes nothing here (styles, resources, layout, attached layout properties) is left out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace WindowsPhone
{
    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Media", "System.Windows.Media.Imaging" };

        /// <summary>
        /// Loads "/Assembly;component/Path.xaml" from the component's assembly into the component.
        /// </summary>
        public static void Load(object component, Uri resourceLocator)
        {
            string location = resourceLocator.OriginalString;
            string resource = location.Substring(location.IndexOf(";component/") + ";component/".Length);
            XElement root;
            using (Stream stream = component.GetType().Assembly.GetManifestResourceStream(resource))
            {
                root = XElement.Load(stream);
            }
            Dictionary<string, object> names = new Dictionary<string, object>();
            if (component is FrameworkElement)
            {
                ((FrameworkElement)component).NameScope = names;
            }
            Fill(component, root, component, names);
        }

        public static object Create(XElement element, object root, Dictionary<string, object> names)
        {
            // An element whose type is not found reaches CreateInstance as null and throws
            // ArgumentNullException, whereas the phone's parser throws a XamlParseException.
            object created = Activator.CreateInstance(TypeOf(element.Name));
            Fill(created, element, root, names);
            return created;
        }

        private static Type TypeOf(XName name)
        {
            string space = name.NamespaceName;
            IEnumerable<string> spaces = space.StartsWith("clr-namespace:")
                ? new[] { space.Substring("clr-namespace:".Length).Split(';')[0] }
                : PresentationNamespaces;
            foreach (string candidate in spaces)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(candidate + "." + name.LocalName);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        private static void Fill(object target, XElement element, object root, Dictionary<string, object> names)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                if (attribute.Name == X + "Name")
                {
                    names[attribute.Value] = target;
                    if (target is FrameworkElement)
                    {
                        ((FrameworkElement)target).Name = attribute.Value;
                    }
                }
                else if (attribute.Name.Namespace == XNamespace.None && !attribute.Name.LocalName.Contains("."))
                {
                    SetAttribute(target, attribute.Name.LocalName, attribute.Value, root);
                }
            }
            foreach (XElement child in element.Elements())
            {
                string local = child.Name.LocalName;
                if (local.Contains("."))
                {
                    SetPropertyElement(target, child, root, names);
                }
                else if (target is DataTemplate)
                {
                    ((DataTemplate)target).Content = child;
                    ((DataTemplate)target).Root = root;
                }
                else
                {
                    AddChild(target, Create(child, root, names));
                }
            }
        }

        private static void SetAttribute(object target, string name, string value, object root)
        {
            EventInfo handler = target.GetType().GetEvent(name);
            if (handler != null)
            {
                MethodInfo method = root.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, root, method));
                return;
            }
            PropertyInfo property = target.GetType().GetProperty(name);
            if (property == null || value.StartsWith("{StaticResource"))
            {
                return;
            }
            // Only the bare form {Binding Name} is understood: {Binding Path=Name} makes the path
            // Path=Name, which reads null, and options such as Mode or Converter are not parsed,
            // unlike Silverlight.
            if (value.StartsWith("{Binding"))
            {
                ((FrameworkElement)target).AddBinding(property, value.Substring("{Binding".Length).TrimEnd('}').Trim());
                return;
            }
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object converted;
            if (type == typeof(string) || type == typeof(object))
            {
                converted = value;
            }
            else if (type.IsEnum)
            {
                converted = Enum.Parse(type, value);
            }
            else if (type == typeof(Uri))
            {
                converted = new Uri(value, UriKind.RelativeOrAbsolute);
            }
            else if (type == typeof(ImageSource))
            {
                converted = new BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute));
            }
            else
            {
                // Other types go through Convert.ChangeType, which throws for a type with no
                // IConvertible conversion from text, whereas XAML uses the type's converter.
                converted = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            property.SetValue(target, converted);
        }

        /// <summary>
        /// Owner.Property: a collection property gets the children added, another property the
        /// first child; an attached one goes to Owner.SetProperty. Unknown ones are left out.
        /// </summary>
        private static void SetPropertyElement(object target, XElement element, object root, Dictionary<string, object> names)
        {
            string local = element.Name.LocalName;
            string name = local.Substring(local.IndexOf('.') + 1);
            PropertyInfo property = target.GetType().GetProperty(name);
            Type owner = TypeOf(element.Name.Namespace + local.Substring(0, local.IndexOf('.')));
            MethodInfo attached = owner == null ? null : owner.GetMethod("Set" + name, BindingFlags.Static | BindingFlags.Public);
            if (property == null && attached == null)
            {
                return;
            }
            List<object> values = element.Elements().Select(e => Create(e, root, names)).ToList();
            if (attached != null)
            {
                attached.Invoke(null, new[] { target, values[0] });
            }
            else if (typeof(IList).IsAssignableFrom(property.PropertyType) && property.GetValue(target) != null)
            {
                foreach (object value in values)
                {
                    ((IList)property.GetValue(target)).Add(value);
                }
            }
            else
            {
                property.SetValue(target, values[0]);
            }
        }

        /// <summary>
        /// The child's place is chosen by the parent's type, not by a content property as in XAML:
        /// any other parent throws on the ContentControl cast.
        /// </summary>
        private static void AddChild(object target, object child)
        {
            if (target is Panel)
            {
                ((Panel)target).Children.Add((FrameworkElement)child);
            }
            else if (target is ApplicationBar)
            {
                ((ApplicationBar)target).Buttons.Add(child);
            }
            else
            {
                ((ContentControl)target).Content = child;
            }
        }
    }
}
