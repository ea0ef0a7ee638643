/*
 * Event data pairing a search page with the new visibility value of its search button.
 */
using System;
using Galsanex.ViewModel;

namespace Galsanex.Views.Pages
{
    public class SearchButtonVisibilityChangedEventArgs : EventArgs
    {
        public SearchButtonVisibilityChangedEventArgs(ISearchPage page, bool currentValue)
        {
            Page = page;
            CurrentValue = currentValue;
        }
        
        public ISearchPage Page { get; }

        public bool CurrentValue { get; }
    }
}
