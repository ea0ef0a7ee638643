using System;
using System.ComponentModel;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// A page whose toolbar carries a search bar: the platform renderer shows the bar and the
    /// search button from these values and writes the user's text and visibility changes back.
    /// </summary>
    public interface ISearchPage
    {
        bool IsSearchBarVisible { get; set; }

        bool IsSearchButtonVisible { get; }

        string SearchBarText { get; set; }

        event EventHandler<PropertyChangedEventArgs> SearchBarTextChanged;

        event EventHandler<SearchButtonVisibilityChangedEventArgs> IsSearchButtonVisibleChanged;

        event EventHandler<PropertyChangedEventArgs> IsSearchBarVisibleChanged;

        void SetIsSearchBarVisibleFromRenderer(bool currentValue);

        void SetSearchBarTextFromRenderer(string text);
    }
}
