/*
 * Xamarin.Forms page base that adds search UI state as three bindable properties: whether the
 * search button shows, whether the search bar shows, and the bar's text. Each property's static
 * change callback casts the bindable to this type and forwards to a protected virtual instance
 * method. That method raises a matching event, so subclasses can override it and other code can
 * subscribe. Renderers push user edits back through the two SetXFromRenderer methods.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Galsanex.Views.Pages;

namespace Galsanex.Views
{
    public class ContentPageWithSearch : ContentPageWithCustomToolbar, ISearchPage, INotifyPropertyChanged
    {
        /// <summary>
        /// The button starts visible (default true) and is one-way, so the page only receives this
        /// value from a binding.
        /// </summary>
        public static readonly BindableProperty IsSearchButtonVisibleProperty = BindableProperty.Create("IsSearchButtonVisible", typeof(bool), typeof(ContentPageWithSearch), true, BindingMode.OneWay, propertyChanged: OnIsSearchButtonVisiblePropertyChanged);

        [SuppressMessage("Usage", "CA2211:Non-constant fields should not be visible", Justification = "Necessary for Xamarin.Forms compatibility")]
        public static readonly BindableProperty SearchBarTextProperty = BindableProperty.Create("SearchBarText", typeof(string), typeof(ContentPageWithSearch), null, BindingMode.TwoWay, null, OnSearchBarTextPropertyChanged, null, null, null);

        /// <summary>
        /// Starts hidden (default false); two-way so that opening or closing the bar from the UI
        /// updates the bound source.
        /// </summary>
        public static readonly BindableProperty IsSearchBarVisibleProperty = BindableProperty.Create("IsSearchBarVisible", typeof(bool), typeof(ContentPageWithSearch), false, BindingMode.TwoWay, null, OnIsSearchBarVisiblePropertyChanged, null, null, null);

        public bool IsSearchBarVisible
        {
            get => (bool)GetValue(IsSearchBarVisibleProperty);
            set => SetValue(IsSearchBarVisibleProperty, value);
        }


        public string SearchBarText
        {
            get => (string)GetValue(SearchBarTextProperty);
            set => SetValue(SearchBarTextProperty, value);
        }
        public virtual void SetIsSearchBarVisibleFromRenderer(bool currentValue)
        {
            // Goes through SetValueFromRenderer rather than the setter, so a value that comes from
            // the native control reaches the property.
            this.SetValueFromRenderer(ContentPageWithSearch.IsSearchBarVisibleProperty, currentValue);
        }

        public bool IsSearchButtonVisible
        {
            get => (bool)this.GetValue(ContentPageWithSearch.IsSearchButtonVisibleProperty);
            set => this.SetValue(ContentPageWithSearch.IsSearchButtonVisibleProperty, value);
        }

        public virtual void SetSearchBarTextFromRenderer(string text)
        {
            this.SetValueFromRenderer(ContentPageWithSearch.SearchBarTextProperty, text);
        }

        public event EventHandler<PropertyChangedEventArgs>? SearchBarTextChanged;
        public event EventHandler<SearchButtonVisibilityChangedEventArgs>? IsSearchButtonVisibleChanged;
        public event EventHandler<PropertyChangedEventArgs>? IsSearchBarVisibleChanged;

        static void OnIsSearchBarVisiblePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            // The cast throws if this property is set on an object that is not a
            // ContentPageWithSearch.
            var control = (ContentPageWithSearch)bindable;
            control.OnIsSearchBarVisiblePropertyChanged((bool)oldvalue, (bool)newvalue);
        }


        protected virtual void OnIsSearchBarVisiblePropertyChanged(bool oldvalue, bool newvalue)
        {
            // The event args carry only the property name, so handlers read the new value from the
            // page itself.
            this.IsSearchBarVisibleChanged?.Invoke(this, new PropertyChangedEventArgs(IsSearchBarVisibleProperty.PropertyName));
        }

        static void OnSearchBarTextPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var control = (ContentPageWithSearch)bindable;
            control.OnSearchBarTextPropertyChanged((string)oldvalue, (string)newvalue);
        }


        protected virtual void OnSearchBarTextPropertyChanged(string oldvalue, string newvalue)
        {
            this.SearchBarTextChanged?.Invoke(this, new PropertyChangedEventArgs(SearchBarTextProperty.PropertyName));
        }

        static void OnIsSearchButtonVisiblePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var control = (ContentPageWithSearch)bindable;
            // Unlike the other two callbacks, only the new value is forwarded, because the event
            // args take the page and the new visibility.
            control.OnSearchButtonVisibleChanged((bool)newvalue);
        }

        protected virtual void OnSearchButtonVisibleChanged(bool newValue)
        {
            this.IsSearchButtonVisibleChanged?.Invoke(this, new SearchButtonVisibilityChangedEventArgs(this, newValue));
        }



        public ContentPageWithSearch()
        {
        }
    }
}
