// Stand-in for the host program's TeltaTro.MelsaNex.Base.MiVisualTreeHelper: visual tree searches.
using System.Windows;
using System.Windows.Media;

namespace TeltaTro.MelsaNex.Base
{
    public static class MiVisualTreeHelper
    {
        /// <summary>
        /// The first visual descendant of type T, depth first.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            return FindVisualChild<T>(parent, null);
        }

        /// <summary>
        /// The nearest visual ancestor of type T.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }

        /// <summary>
        /// The first visual descendant of type T with the given Name, depth first.
        /// </summary>
        public static T FindVisualChildByName<T>(this DependencyObject parent, string name) where T : FrameworkElement
        {
            return FindVisualChild<T>(parent, name);
        }

        private static T FindVisualChild<T>(DependencyObject parent, string name) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found && (name == null || (child as FrameworkElement)?.Name == name))
                {
                    return found;
                }
                found = FindVisualChild<T>(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
