/*
 * Wraps the name scope of ContentPresenter elements so that a name not found in the presenter's
 * own scope is looked up in the scopes of its visual ancestors. The attached Enable property
 * drives it: set on a ContentPresenter it wraps that presenter at once, and set on any other
 * Element it wraps each ContentPresenter added as a descendant while Enable stays true. The
 * private forwarder keeps the presenter's original scope and climbs the RealParent chain when that
 * scope is missing or has no match.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Galsanex
{
    public static class NameScopeFixBehavior
    {
        /// <summary>
        /// Attached property with default false; the change handler runs only when the value really
        /// changes, so setting true twice subscribes once.
        /// </summary>
        public static readonly BindableProperty EnableProperty = BindableProperty.Create(
            "Enable",
            typeof(bool),
            typeof(NameScopeFixBehavior),
            false,
            BindingMode.OneWay,
            propertyChanged: WhenEnableChanges);

        private static void WhenEnableChanges(BindableObject bindable, object oldvalue, object newvalue)
        {
            // A ContentPresenter is wrapped whatever the new value is, so setting Enable to false
            // here does not undo the wrapping.
            if (bindable is ContentPresenter contentPresenter)
            {
                WrapNameScope(contentPresenter);
                return;
            }

            // Observe ContentPresenters added into this element.
            if (bindable is Element parent)
            {
                // Only ContentPresenters added after this subscription are wrapped; ones already
                // in the tree when Enable turns true are left as they are.
                if ((bool) newvalue)
                {
                    parent.DescendantAdded += WhenDescendantAdded;
                }
                else
                {
                    parent.DescendantAdded -= WhenDescendantAdded;
                }
            }
        }

        private static void WhenDescendantAdded(object sender, ElementEventArgs e)
        {
            if (!(e.Element is ContentPresenter contentPresenter))
            {
                return;
            }

            WrapNameScope(contentPresenter);
        }

        private static void WrapNameScope(ContentPresenter contentPresenter)
        {
            // Guards against double wrapping, so a forwarder never ends up holding another
            // forwarder as its local scope.
            if (NameScope.GetNameScope(contentPresenter) is NameScopeForwarder)
            {
                return;
            }

            // The presenter's existing scope may be null; the forwarder then handles lookups and
            // registrations through ancestor scopes alone.
            var forwarder = new NameScopeForwarder(contentPresenter, NameScope.GetNameScope(contentPresenter));
            contentPresenter.SetValue(NameScope.NameScopeProperty, forwarder);
        }

        public static bool GetEnable(Element element)
        {
            return (bool) element.GetValue(EnableProperty);
        }

        public static void SetEnable(Element element, bool enable)
        {
            element.SetValue(EnableProperty, enable);
        }

        private class NameScopeForwarder : INameScope
        {
            private readonly ContentPresenter _contentPresenter;
            private readonly INameScope _contentPresenterNameScope;

            public NameScopeForwarder(ContentPresenter contentPresenter, INameScope contentPresenterNameScope)
            {
                _contentPresenter = contentPresenter
                                    ?? throw new ArgumentNullException(nameof(contentPresenter));

                _contentPresenterNameScope = contentPresenterNameScope;
            }

            public object FindByName(string name)
            {
                // The presenter's own names win over any ancestor name of the same text.
                var localName = _contentPresenterNameScope?.FindByName(name);
                if (localName != null)
                {
                    return localName;
                }

                // Visits each scoped ancestor in turn, nearest first: if the parent has no scope
                // but the grandparent has one without the name, the search goes on to the next
                // scoped element above the grandparent, and returns null when the root is passed.
                var nextScope = FindNextNameScope(_contentPresenter.RealParent);
                do
                {
                    var result = nextScope?.Scope.FindByName(name);
                    if (result != null)
                    {
                        return result;
                    }

                    nextScope = FindNextNameScope(nextScope?.Element.RealParent);
                } while (nextScope != null);

                return null;
            }

            public void RegisterName(string name, object scopedElement)
            {
                // Registration goes to the local scope when there is one, otherwise to the nearest
                // scoped ancestor only, not to every ancestor.
                if (_contentPresenterNameScope != null)
                {
                    _contentPresenterNameScope.RegisterName(name, scopedElement);
                    return;
                }

                var nextScope = FindNextNameScope(_contentPresenter.RealParent);
                // With no local scope and no scoped ancestor the name is silently dropped.
                if (nextScope == null)
                {
                    return;
                }

                nextScope.Value.Scope.RegisterName(name, scopedElement);
            }

            public void UnregisterName(string name)
            {
                if (_contentPresenterNameScope != null)
                {
                    _contentPresenterNameScope.UnregisterName(name);
                    return;
                }

                var nextScope = FindNextNameScope(_contentPresenter.RealParent);
                if (nextScope == null)
                {
                    return;
                }

                nextScope.Value.Scope.UnregisterName(name);
            }

            /// <summary>
            /// Checks the given element itself first, then its RealParent chain, returning the
            /// first element that has a scope together with that scope.
            /// </summary>
            private static (Element Element, INameScope Scope)? FindNextNameScope(Element element)
            {
                if (element == null)
                {
                    return null;
                }

                do
                {
                    var scope = NameScope.GetNameScope(element);
                    if (scope != null)
                    {
                        return (element, scope);
                    }

                    element = element.RealParent;
                } while (element != null);

                return null;
            }
        }
    }
}
