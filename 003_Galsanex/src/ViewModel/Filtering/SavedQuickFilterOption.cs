/*
 * A cascading-list entry for a saved quick filter. Clicking runs the menu item's select command,
 * and the edit command opens the save-filter screen for that filter under its current text. Once
 * that screen hides, the host reloads its filter options, but only if the screen set
 * InvalidateFilters.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering
{
    public class SavedQuickFilterOption : CascadingSelectionItem
    {
        private readonly IMenuItem<QuickFilter> _quickFilter;

        public SavedQuickFilterOption(IMenuItem<QuickFilter> menuItem, IFilterOptionsViewModel host) : base(host, menuItem.Text, menuItem.Icon, "#5f5f5f")
        {
            Color = menuItem.Color;
            _quickFilter = menuItem;
            FilterHost = host;
            EditCommand = new AsyncRelayCommand(ShowEdit);
        }

        public IFilterOptionsViewModel FilterHost { get; }

        protected override Task Click()
        {
            return _quickFilter.SelectCommand.ExecuteAsync();
        }

        private async Task ShowEdit()
        {
            SaveFilterMessage msg = new SaveFilterMessage(_quickFilter.Key, Text);

            msg.AfterHidden(async m =>
            {
                if (m.InvalidateFilters)
                {
                    await FilterHost.LoadFilterOptions().ConfigureAwait(false);
                }
            });

            await msg.Show().ConfigureAwait(false);
        }
    }
}
