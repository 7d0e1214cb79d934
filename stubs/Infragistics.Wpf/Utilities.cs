// Stand-in for Infragistics.Windows.Utilities: visual-tree helpers.
using System;
using System.Windows;
using System.Windows.Media;

namespace Infragistics.Windows
{
    public static class Utilities
    {
        /// <summary>
        /// Nearest ancestor (or the element itself) of the given type; with allowSubclassesOfType
        /// false only the exact type counts. Null when there is none.
        /// </summary>
        public static DependencyObject GetAncestorFromType(DependencyObject descendant, Type type, bool allowSubclassesOfType)
        {
            DependencyObject current = descendant;
            while (current != null)
            {
                Type t = current.GetType();
                if (t == type || (allowSubclassesOfType && type.IsAssignableFrom(t)))
                    return current;
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
