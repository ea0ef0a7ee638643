/*
 * Extension helpers for Xamarin.Forms elements, in three groups. One computes an element's
 * position on screen by adding offsets up the parent chain until it reaches a page, then applies
 * that page's bar offsets from PageNavigationBehavior. One walks the RealParent chain to find an
 * enclosing page or navigation page. One finds, adds or removes behaviors and effects by type and
 * an optional predicate.
 */
using System;
using System.Linq;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Galsanex
{
    public static class VisualElementExtensions
    {
        /// <summary>
        /// Returns Point.Zero for an element that is null, has a NaN size or has a negative size.
        /// </summary>
        public static Point GetScreenCoordinates(this VisualElement visualElement)
        {
            if (visualElement == null)
            {
                return Point.Zero;
            }

            if (Double.IsNaN(visualElement.Height) == true || Double.IsNaN(visualElement.Width) == true)
            {
                return Point.Zero;
            }

            if (visualElement.Height < 0 || visualElement.Width < 0)
            {
                return Point.Zero;
            }

            var currentParentView = visualElement.Parent;

            // Starts from the element's position inside its direct parent.
            var finalCoord = new Point(visualElement.X, visualElement.Y);

            // Each View ancestor adds its own position, and the first Page ends the walk. For
            // example, a button at (10,20) in a layout at (0,100) on a normal page at (0,0), with
            // a navigation bar offset of 44 and a status bar offset of 20, ends at (10,184).
            while (currentParentView != null)
            {
                // Add Parent View's Position
                var currentParentElement = currentParentView as View;
                if (currentParentElement != null)
                {
                    finalCoord = finalCoord.Offset(currentParentElement.X, currentParentElement.Y);
                }

                var page = currentParentView as Page;
                if (page != null)
                {
                    finalCoord = finalCoord.Offset(page.X, page.Y);

                    var popupPage = page as PopupPage;
                    if (popupPage == null)
                    {
                        finalCoord = finalCoord.Offset(0, PageNavigationBehavior.GetTopNavigationBarOffset(page));
                        finalCoord = finalCoord.Offset(0, PageNavigationBehavior.GetTopStatusBarOffset(page));
                    }
                    else
                    {
                        // On popup pages the status bar offset is subtracted instead, and no
                        // navigation bar offset is added.
                        finalCoord = finalCoord.Offset(0, -PageNavigationBehavior.GetTopStatusBarOffset(page));
                    }

                    return finalCoord;
                }

                currentParentView = currentParentView.Parent;
            }

            // Reached only when no Page ancestor exists, so the result is relative to the topmost
            // element.
            return finalCoord;
        }

        public static Rect GetScreenRect(this VisualElement visualElement)
        {
            var pos = visualElement.GetScreenCoordinates();
            // Point.IsEmpty is true for (0,0), so an element computed to sit exactly at the origin
            // also gets Rect.Zero.
            if (pos.IsEmpty == true)
            {
                return Rect.Zero;
            }

            // Negative positions and sizes are clamped to 0.
            return new Rect(Math.Max(0, pos.X), Math.Max(0, pos.Y), Math.Max(0, visualElement.Width), Math.Max(0, visualElement.Height));
        }

        /// <summary>
        /// Returns the nearest ancestor of type T, never the element itself, or default once the
        /// chain ends. The recursion passes only non-null parents.
        /// </summary>
        public static T FindParentOfType<T>(this Element element) where T : Element
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            var parent = element.RealParent;
            if (parent != null)
            {
                var match = parent as T;
                if (match != null)
                {
                    return match;
                }
            }
            else
            {
                return default;
            }

            return FindParentOfType<T>(element.RealParent);
        }

        /// <summary>
        /// Returns the nearest NavigationPage ancestor. At a FlyoutPage ancestor it returns the
        /// Detail when that is a NavigationPage, and otherwise keeps climbing.
        /// </summary>
        public static NavigationPage FindNavigationPage(this Element element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            var parent = element.RealParent;
            if (parent != null)
            {
                var page = parent as NavigationPage;
                if (page != null)
                {
                    return page;
                }

                var flyout = parent as FlyoutPage;
                if (flyout != null)
                {
                    return flyout.Detail as NavigationPage ?? FindNavigationPage(element.RealParent);
                }
            }
            else
            {
                return null;
            }

            return FindNavigationPage(element.RealParent);
        }

        /// <summary>
        /// Unlike FindParentOfType, a null element gives null here instead of throwing.
        /// </summary>
        public static Page FindParentPage(this VisualElement element)
        {
            if (element == null)
            {
                return null;
            }

            return element.FindParentOfType<Page>();
        }

        /// <summary>
        /// A null matcher accepts any instance, so this returns the first behavior of type T.
        /// </summary>
        public static T GetBehavior<T>(this VisualElement visualElement, Func<T, Boolean> matcher = null) where T : Behavior
        {
            if (visualElement == null)
            {
                throw new ArgumentNullException(nameof(visualElement));
            }

            return visualElement.Behaviors.OfType<T>().FirstOrDefault(b => matcher?.Invoke(b) ?? true);
        }

        /// <summary>
        /// Returns the first match, or adds one new instance, so a single call adds at most one
        /// behavior.
        /// </summary>
        public static T GetOrAddBehavior<T>(this VisualElement visualElement, Func<T, Boolean> matcher = null) where T : Behavior, new()
        {
            if (visualElement == null)
            {
                throw new ArgumentNullException(nameof(visualElement));
            }

            var behavior = visualElement.Behaviors.OfType<T>().FirstOrDefault(b => matcher?.Invoke(b) ?? true);
            if (behavior != null)
            {
                return behavior;
            }

            behavior = new T();
            visualElement.Behaviors.Add(behavior);
            return behavior;
        }

        /// <summary>
        /// Same as the version above, but the factory lets the caller build behaviors that have no
        /// parameterless constructor.
        /// </summary>
        public static T GetOrAddBehavior<T>(this VisualElement visualElement, Func<T> create, Func<T, Boolean> matcher = null) where T : Behavior
        {
            if (visualElement == null)
            {
                throw new ArgumentNullException(nameof(visualElement));
            }

            if (create == null)
            {
                throw new ArgumentNullException(nameof(create));
            }

            var behavior = visualElement.Behaviors.OfType<T>().FirstOrDefault(b => matcher?.Invoke(b) ?? true);
            if (behavior != null)
            {
                return behavior;
            }

            behavior = create();
            visualElement.Behaviors.Add(behavior);
            return behavior;
        }

        /// <summary>
        /// Effects follow the same reuse-or-add rule as behaviors.
        /// </summary>
        public static T GetOrAddEffect<T>(this VisualElement visualElement, Func<T, Boolean> matcher = null) where T : Effect, new()
        {
            if (visualElement == null)
            {
                throw new ArgumentNullException(nameof(visualElement));
            }

            var effect = visualElement.Effects.OfType<T>().FirstOrDefault(b => matcher?.Invoke(b) ?? true);
            if (effect != null)
            {
                return effect;
            }

            effect = new T();
            visualElement.Effects.Add(effect);
            return effect;
        }

        public static T GetOrAddEffect<T>(this VisualElement visualElement, Func<T> create, Func<T, Boolean> matcher = null) where T : Effect
        {
            if (visualElement == null)
            {
                throw new ArgumentNullException(nameof(visualElement));
            }

            if (create == null)
            {
                throw new ArgumentNullException(nameof(create));
            }

            var effect = visualElement.Effects.OfType<T>().FirstOrDefault(b => matcher?.Invoke(b) ?? true);
            if (effect != null)
            {
                return effect;
            }

            effect = create();
            visualElement.Effects.Add(effect);
            return effect;
        }

        /// <summary>
        /// Removes only the first matching behavior, so any other matching behaviors stay attached.
        /// </summary>
        public static void RemoveBehavior<T>(this VisualElement visualElement, Func<T, Boolean> matcher = null) where T : Behavior
        {
            if (visualElement == null)
            {
                throw new ArgumentNullException(nameof(visualElement));
            }

            var behavior = visualElement.Behaviors.OfType<T>().FirstOrDefault(b => matcher?.Invoke(b) ?? true);
            if (behavior != null)
            {
                visualElement.Behaviors.Remove(behavior);
            }
        }

        /// <summary>
        /// Removes only the first matching effect, the same way.
        /// </summary>
        public static void RemoveEffect<T>(this VisualElement visualElement, Func<T, Boolean> matcher = null) where T : Effect
        {
            if (visualElement == null)
            {
                throw new ArgumentNullException(nameof(visualElement));
            }

            var effect = visualElement.Effects.OfType<T>().FirstOrDefault(b => matcher?.Invoke(b) ?? true);
            if (effect != null)
            {
                visualElement.Effects.Remove(effect);
            }
        }

    }
}
