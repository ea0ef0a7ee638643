using System;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// A menu item that carries the key it stands for, so that its select action knows which
    /// option was chosen.
    /// </summary>
    public class MenuItem<T> : MenuItem, IMenuItem<T>
    {
        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Func<MenuItem<T>, Task> action, T key, string text)
            : this(action, key, text, AppIcon.None)
        {
        }

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Func<MenuItem<T>, Task> action, T key, string text, AppIcon icon)
            : base(action == null ? null : m => action((MenuItem<T>)m), text, icon)
        {
            Key = key;
        }

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Func<MenuItem<T>, Task> action, T key, string text, AppIcon icon, bool isBetaFeature, bool showSeparator)
            : this(action, key, text, icon)
        {
            IsBetaFeature = isBetaFeature;
            ShowSeparator = showSeparator;
        }

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Action<MenuItem<T>> action, T key, string text, AppIcon icon = AppIcon.None, bool isBetaFeature = false, bool showSeparator = false)
            : this(action == null ? null : m => { action(m); return Task.CompletedTask; }, key, text, icon, isBetaFeature, showSeparator)
        {
        }

        /// <summary>
        /// The option this item stands for.
        /// </summary>
        public T Key { get; protected set; }

        object IMenuItem.Key => Key;
    }
}
