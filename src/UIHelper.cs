/*
 * Static helpers that search the visual tree through VisualTreeHelper. Two methods search downward
 * for a named element, and FindAnchestor searches upward for the nearest element of a type.
 * MainPage uses FindAnchestor to get from a pressed button to its ListBoxItem.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

public class UIHelper
{
    /// <summary>
    /// Visits every descendant and overwrites tb on each match, so the last matching TextBlock in
    /// depth-first order wins. If none matches, tb comes back unchanged.
    /// </summary>
    public static TextBlock GetTextBlockByName(FrameworkElement element, string name, ref TextBlock tb)
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < childrenCount; i++)
        {
            FrameworkElement child = VisualTreeHelper.GetChild(element, i) as FrameworkElement;
            if (child != null)
            {
                //Check name
                if (child.GetType().Name == "TextBlock" & child.Name == name)
                {
                    tb = child as TextBlock;
                }

                GetTextBlockByName(child, name, ref tb);
            }
        }

        return tb;
    }

    // Finding the first child with the given name.
    public static void GetChildByName<T>(FrameworkElement parent, string name, ref T control) where T : FrameworkElement
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            FrameworkElement child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
            if (child != null)
            {
                // The first named match in depth-first order ends the search at this level. If it
                // is not a T, the as-cast leaves control null.
                if (child.Name == name)
                {
                    control = child as T;
                    return;
                }
                else
                {
                    GetChildByName<T>(child, name, ref control);
                    // Stop once a child further down was found, so a later one does not replace it.
                    if (control != null)
                    {
                        return;
                    }
                }
            }
        }
    }


    /// <summary>
    /// The starting element itself is tested first, so a T passed in is returned as is. Null is
    /// returned when the walk passes the root.
    /// </summary>
    public static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
    {
        do
        {
            if (current is T)
            {
                return (T)current;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        while (current != null);
        return null;
    }
}
