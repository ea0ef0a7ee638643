// Stand-in for Microsoft.Xaml.Behaviors.Wpf: the Behavior<T> base the desktop program derives from.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : DependencyObject
    {
        public DependencyObject AssociatedObjectBase { get; private set; }

        /// <summary>
        /// Unlike the library's Attach, this one rejects neither a second object nor one that is
        /// not a T.
        /// </summary>
        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObjectBase = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObjectBase = null;
        }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject => AssociatedObjectBase as T;
    }
}
