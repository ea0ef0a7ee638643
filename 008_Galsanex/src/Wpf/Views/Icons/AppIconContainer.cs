/*
 * Registers an attached Icon property holding an AppIcon, defaulting to AppIcon.None, so any
 * element can carry an icon read and written through GetIcon and SetIcon.
 */
using System.Windows;
using Galsanex.Model;

namespace Galsanex.Wpf.Views.Icons {
    public static class AppIconContainer {
        public static AppIcon GetIcon(DependencyObject element) => (AppIcon)element.GetValue(IconProperty);

        public static void SetIcon(DependencyObject element, AppIcon value) => element.SetValue(IconProperty, value);

        public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached("Icon", typeof(AppIcon), typeof(AppIconContainer), new PropertyMetadata(AppIcon.None));
    }
}
