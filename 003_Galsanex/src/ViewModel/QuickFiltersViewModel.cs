/*
 * Loads the filters saved in storage settings under "filters" and turns each into a menu item.
 * Selecting an item raises ApplyFilter, and LoadingFilter is true while the handlers are awaited.
 * Each item takes its color and icon from a record type and gets a brightened rollover color. Its
 * more-options command shows a SaveFilterMessage, which can reload the list and apply the filter
 * again once hidden. IncludedFilterFunc can hide filters. GetCurrentFilter is supplied from
 * outside and exposed through GetQuickFilter.
 */
using System.Collections.ObjectModel;

using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

using Microsoft.Extensions.Logging;

using Galsanex.Model;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel
{
   public class QuickFiltersViewModel : ViewModelBase
   {
      private bool _hasQuickFilters;
      private bool _loadingFilter;

      public ObservableCollection<IMenuItem<QuickFilter>> QuickFilters { get; } = [];

      public QuickFiltersViewModel(IDataStorage storage, IApplication app, ILogger logger) : base(logger)
      {
         Storage = storage;
         App = app;
      }

      public IDataStorage Storage { get; }
      public IApplication App { get; }
      public Func<QuickFilter, Task<bool>>? IncludedFilterFunc { get; set; }

      public bool HasQuickFilters
      {
         get { return _hasQuickFilters; }
         set { SetProperty(ref _hasQuickFilters, value); }
      }

      public bool LoadingFilter
      {
         get { return _loadingFilter; }
         set { SetProperty(ref _loadingFilter, value); }
      }

      public bool Loaded { get; private set; }

      public Func<Task<QuickFilter>>? GetCurrentFilter { get; set; }

      public event EventHandler<ApplyFilterEventArgs>? ApplyFilter;

      protected internal async Task LoadQuickFilters()
      {
         // Each setting pairs a stored QuickFilter with the name shown on its menu item.
         ValueTuple<QuickFilter, string>[] filters = [.. await Storage.GetSettings<QuickFilter>("filters")];

         // With no saved filters the list is emptied on the UI thread and Loaded keeps its earlier
         // value.
         if (filters.Length == 0)
         {
            await App.InvokeOnUIAsync(() =>
            {
               QuickFilters.Clear();
               HasQuickFilters = false;
            });

            return;
         }

         // Loaded becomes true when any setting exists, even if IncludedFilterFunc later excludes
         // every filter.
         Loaded = true;
         List<IMenuItem<QuickFilter>> quickFilterMenuItems = [];

         foreach (var filter in filters)
         {
            var quickFilterMenuItem = await CreateQuickFilterMenuItem(filter.Item1, filter.Item2);

            // A null predicate includes every filter; otherwise each filter is awaited in turn.
            bool included = IncludedFilterFunc is null || await IncludedFilterFunc(quickFilterMenuItem.Key);

            if (included)
            {
               quickFilterMenuItems.Add(quickFilterMenuItem);
            }
         }

         // When every filter is excluded, QuickFilters and HasQuickFilters keep whatever they held
         // before.
         if (quickFilterMenuItems.Count > 0)
         {
            await App.InvokeOnUIAsync(() =>
            {
               QuickFilters.Clear();
               foreach (var filter in quickFilterMenuItems)
               {
                  QuickFilters.Add(filter);
               }

               if (QuickFilters.Count > 0)
               {
                  HasQuickFilters = true;
               }
            });
         }
      }

      /// <summary>
      /// The menu item's click handler is OnQuickFilterSelected, and the item carries the filter as
      /// its Key.
      /// </summary>
      public Task<IMenuItem<QuickFilter>> CreateQuickFilterMenuItem(QuickFilter filter, string name)
      {
         MenuItem<QuickFilter> menuItem = new MenuItem<QuickFilter>(OnQuickFilterSelected, filter, name, AppIcon.DotsVerticalCircle);

         return LoadQuickFilterMenuItem(menuItem);
      }

      private async Task<IMenuItem<QuickFilter>> LoadQuickFilterMenuItem(MenuItem<QuickFilter> menuItem)
      {
         //  Filter Color
         if (menuItem.Key.Query.RecordTypeFilters?.Length == 1)
         {
            // Only a query limited to exactly one record type takes that type's color and icon; if
            // the lookup finds nothing, the item keeps its defaults.
            var rt = await Storage.LookupAsync<RecordType>(menuItem.Key.Query.RecordTypeFilters[0]);

            menuItem.Color = rt?.Color ?? menuItem.Color;
            menuItem.Icon = rt?.GetIcon() ?? menuItem.Icon;
         }
         else
         {
            menuItem.Color = menuItem.Color;
         }

         // Reads the hex color two digits at a time. For example, "#3366CC" becomes the bytes
         // 0x33, 0x66 and 0xCC, and only the first three bytes are used.
         var color = menuItem.Color.Replace("#", string.Empty);
         byte[] rgb = [.. Enumerable.Range(0, color.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(color.Substring(x, 2), 16))];

         // Tracing "#3366CC": 51*1.55 gives 79 (0x4F), 102*1.55 gives 158 (0x9E), and 204*1.55 is
         // capped at 255, so the result is "#4F9EFF".
         menuItem.RollOverColor = $"#{Brighten(rgb[0]):X2}{Brighten(rgb[1]):X2}{Brighten(rgb[2]):X2}";
         menuItem.PressedColor = "#DDDDDD";

         menuItem.MoreOptionsCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(() => OnMoreFilterOptions(menuItem));

         return menuItem;
      }

      private async Task OnMoreFilterOptions(MenuItem<QuickFilter> menuItem)
      {
         SaveFilterMessage message = new SaveFilterMessage(menuItem.Key, menuItem.Text);

         message.AfterHidden(async (m) =>
         {
            if (m.InvalidateFilters)
            {
               // The list is cleared before reloading. If every filter is now excluded, it stays
               // empty, because LoadQuickFilters leaves the list untouched in that case.
               QuickFilters.Clear();
               // Ensure we wait for the filters to load
               await LoadQuickFilters().ConfigureAwait(false);
            }

            // Invoke the quick filter selection so that the current filter has the new query/sort/whatever information
            if (m.SavedFilterName is not null)
            {
               // The filter is applied again only when the dialog reports a saved filter name.
               await OnQuickFilterSelected(menuItem);
            }
         });

         await message.Show().ConfigureAwait(false);
      }

      private byte Brighten(byte colorByte)
      {
         // Scales by 1.55 and caps at 255. The byte cast drops the fraction, so 79.05 becomes 79.
         return (byte)Math.Min(colorByte * 1.55, 255);
      }

      private async Task OnQuickFilterSelected(MenuItem<QuickFilter> obj)
      {
         Logger.LogDebug("Applying quick filter '{name}'", obj.Text);

         LoadingFilter = true;
         var filter = obj.Key;

         //  Just make sure it's not still checked
         obj.IsSelected = false;

         var args = new ApplyFilterEventArgs(filter, obj.Text);
         await ApplyFilter.InvokeAsync(this, args);

         LoadingFilter = false;
      }

      public Task<QuickFilter> GetQuickFilter()
      {
         if (GetCurrentFilter is not null)
         {
            return GetCurrentFilter.Invoke();
         }

         // Callers must set GetCurrentFilter before asking for the current filter.
         throw new InvalidOperationException("No filter function set on " + GetType().Name);
      }
   }
}
