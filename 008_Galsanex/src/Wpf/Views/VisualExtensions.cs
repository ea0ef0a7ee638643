/*
 * Searches the visual tree below an element, applying templates along the way so that controls not
 * yet templated expose their parts. GetDescendantByType returns the first depth-first match of
 * exactly T within a depth limit, while GetDescendantsByType collects matches of T or its
 * subclasses at any depth. GetBounds maps an element's layout box into another visual's
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galsanex.Wpf.Views;

namespace Galsanex.Wpf.Views {
    public static class VisualExtensions {

        public static T GetDescendantByType<T>(this Visual element, int maxDepth = 15) where T : class {
            return GetDescendantByType<T>(element, 0, maxDepth);
        }

        /// <summary>
        /// Depth starts at 0 on the start element, so with maxDepth 15 nothing at depth 15 or
        /// deeper is examined; only the exact type T matches, not its subclasses.
        /// </summary>
        private static T GetDescendantByType<T>(this DependencyObject element, int currentDepth, int maxDepth = 15) where T : class {
            if (element == null || currentDepth >= maxDepth)
                return null;

            if (element.GetType() == typeof(T))
                return element as T;

            var foundElement = default(T);
            try {
                // An untemplated control has no visual children, so its template is applied first;
                // any exception thrown there is ignored.
                if (element is FrameworkElement visual2)
                    visual2.ApplyTemplate();
            } catch (Exception) { }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++) {
                var visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType<T>(visual, currentDepth + 1, maxDepth);
                if (foundElement != null)
                    break;
            }

            return foundElement;
        }

        public static IList<T> GetDescendantsByType<T>(this Visual element) where T : class {
            var children = new List<T>();

            if (element == null) return children;

            try {
                // A match is returned without searching beneath it, so matches nested inside it
                // are not collected.
                if (element.GetType() == typeof(T) || element.GetType().IsSubclassOf(typeof(T))) {
                    children.Add((T)(object)element);
                    return children;
                }
                if (element is FrameworkElement visual) visual.ApplyTemplate();
            } catch (Exception) { }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++) {
                var visual = VisualTreeHelper.GetChild(element, i) as Visual;
                var items = GetDescendantsByType<T>(visual);
                if (items != null)
                    children.AddRange(items);
            }

            return children;
        }

        /// <summary>
        /// The element's layout rectangle in the coordinates of <paramref name="relativeTo"/>.
        /// </summary>
        public static Rect GetBounds(this FrameworkElement element, Visual relativeTo) {
            // ActualWidth and ActualHeight are zero before layout; TransformToVisual throws when
            // the two visuals share no common ancestor.
            return element.TransformToVisual(relativeTo).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        }
    }
}
