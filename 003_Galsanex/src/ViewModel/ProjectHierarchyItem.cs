/*
 * Represents one level of a project hierarchy as an entry in a shared observable list, so its
 * position, first/last state and deletability are all derived from where it sits in that list.
 * Every item listens to the list's changes and, on the UI thread, re-announces Index, IsFirst and
 * IsLast and re-checks its delete command, so only the current last level can be deleted. Deletion
 * first awaits PreviewDelete handlers and then removes the item from the list, which triggers the
 * same refresh in the remaining items. Select marks this item as the only selected one and opens
 * its details screen, while Load fills RelatedRecordTypes from template storage.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

public class ProjectHierarchyItem: MenuItem<RecordType>
{
   private readonly IApplication _app;

   public ProjectHierarchyItem(ObservableCollection<ProjectHierarchyItem> allItems, RecordType key, IApplication app)
      : base(null, key, key.Name)
   {
      _app = app;
      AllItems = allItems;

      // Each item subscribes to the shared list, and Dispose removes the handler, so an item that
      // is never disposed stays referenced by the list's event.
      AllItems.CollectionChanged += OnCollectionChanged;

      Color = Key.Color;
      Icon = Key.GetIcon();
   }

   protected override void Dispose(bool disposing)
   {
      base.Dispose(disposing);

      AllItems.CollectionChanged -= OnCollectionChanged;
   }

   public ObservableCollection<ProjectHierarchyItem> AllItems { get; }

   /// <summary>
   /// When the item is not in the list, Index is -1, so IsFirst is false for a non-empty list and
   /// true for an empty one.
   /// </summary>
   public bool IsFirst => Index == 0 || AllItems.Count == 0;

   /// <summary>
   /// With three items, the item at index 2 is last; in an empty list both IsFirst and IsLast are
   /// true.
   /// </summary>
   public bool IsLast => Index == AllItems.Count - 1 || AllItems.Count == 0;

   public int Index => AllItems.IndexOf(this);

   private AsyncRelayCommand? _deleteCommand;
   public AsyncRelayCommand DeleteCommand => _deleteCommand ??= new(Delete, CanDelete);

   public event EventHandler<AsyncEventArgs>? PreviewDelete;

   private bool CanDelete()
   {
      if (IsLast)
      {
         return true;
      }

      return false;
   }

   private async Task Delete()
   {
      var args = new AsyncEventArgs();
      // Handlers run to completion before removal, and if one throws, the exception propagates and
      // the item stays in the list.
      await (PreviewDelete?.InvokeAsync(this, args) ?? Task.CompletedTask);

      // The removal is marshalled to the UI thread because the list raises CollectionChanged to
      // bound views and to every item's handler.
      await _app.InvokeOnUIAsync(() => { AllItems.Remove(this); });
   }

   private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
   {
      // The refresh is queued rather than run inline, so it reads Index after the collection
      // change has finished.
      _app.BeginInvokeOnUI(UpdateIt);
   }

   protected override async Task Select()
   {
      foreach (var item in AllItems)
      {
         // Deselects every other level, so at most one item in the shared list is selected.
         item.IsSelected = item == this;
      }

      var message = new ProjectHierarchyItemDetailsMessage(this);
      await message.Show();
   }

   private IList<RecordTypeItem>? _relatedRecordTypes;

   public IList<RecordTypeItem>? RelatedRecordTypes
   {
      get => _relatedRecordTypes;
      private set => SetProperty(ref _relatedRecordTypes, value);
   }

   public async Task Load(ITemplateStorage storage)
   {
      var allRelatedRecordTypes = await storage.GetRelatedRecordTypes(Key);

      var related = new List<RecordTypeItem>();

      try
      {
         // Sorting is skipped for zero or one entries, and a sort failure is logged and the
         // unsorted order is used.
         if (allRelatedRecordTypes.Count > 1)
         {
            allRelatedRecordTypes = allRelatedRecordTypes.TreeSort(true);
         }
      }
      catch (Exception ex)
      {
         storage.Logger.LogError(ex, "Failed to sort sub tree");
      }

      foreach (var relatedKey in allRelatedRecordTypes)
      {
         var last = related.LastOrDefault();

         // Each entry is compared with the last item added, not the previous entry, so for sorted
         // [A, B, C] with B a descendant of A, A's text is pluralized, B is folded into it, and C
         // becomes a new item.
         if (last != null && await storage.IsDescendent(relatedKey, last.Key.Id))
         {
            last.Text = last.Text.Pluralize();
         }
         else
         {
            related.Add(new RecordTypeItem(relatedKey));
         }
      }

      RelatedRecordTypes = related;
   }

   private void UpdateIt()
   {
      OnPropertyChanged(nameof(Index));
      OnPropertyChanged(nameof(IsFirst));
      OnPropertyChanged(nameof(IsLast));
      // Makes bound controls re-query CanDelete after the item's position may have changed.
      DeleteCommand.InvalidateCanExecute();
   }
}
