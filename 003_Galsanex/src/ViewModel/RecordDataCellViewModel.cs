/*
 * Holds the view model for one cell of a record row: its header, record data, trait data and
 * display value. The display value starts from the value provider. It follows renames of a linked
 * target record and DisplayValue changes of the renderer once subscribed. A renderer is created
 * lazily, either unloaded and live through the ViewModel getter or loaded through
 * LoadViewModelAsync. Alternation index and last-visible status are computed against the parent
 * row's cells that have data. Dispose detaches both event hooks and disposes the renderer.
 */
using System.Diagnostics.CodeAnalysis;

using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

using Microsoft.Extensions.Logging;

using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;

namespace Galsanex.ViewModel
{
   public partial class RecordDataCellViewModel : ViewModelBase, ITraitDataDisplayValue
   {
      private readonly ITraitDataValueProvider _valueProvider;
      private ITraitDataRenderer? _viewModel;
      /// <summary>
      /// Guards against attaching the renderer handler more than once.
      /// </summary>
      private bool _subscribedToRenderer = false;
      private string? _displayValue;

      /// <summary>
      /// A cell of a row under one column header. The value provider gives the display value the
      /// cell starts with and the raw value; recordData is null for columns with no trait data.
      /// </summary>
      public RecordDataCellViewModel(RecordRowData parent, RecordDataColumnHeader header, RecordData? recordData, ITraitDataValueProvider valueProvider)
      {
         Parent = parent;
         Header = header;
         // When recordData is null, RecordData holds null despite its non-nullable type.
         RecordData = recordData!;
         TraitData = recordData?.TraitData;
         _valueProvider = valueProvider;
         _displayValue = valueProvider.DisplayValue;

         // A link cell shows the target's name, so it follows renames of the target record.
         if (TraitData is LinkTraitData { TargetRecord: not null } linkTraitData)
         {
            linkTraitData.TargetRecord.Updated += OnLinkUpdated;
         }
      }

      /// <summary>
      /// A cell with nothing to display is left out of the visible cells.
      /// </summary>
      public bool ShowData => !string.IsNullOrWhiteSpace(_displayValue);

      public object? RawValue
      {
         get { return _valueProvider.GetRawValue(); }
      }

      protected override void Dispose(bool disposing)
      {
         LinkTraitData? linkTraitData = TraitData as LinkTraitData;

         if (linkTraitData is not null)
         {
            if (linkTraitData.TargetRecord is not null)
            {
               linkTraitData.TargetRecord.Updated -= OnLinkUpdated;
            }
         }

         // The renderer is disposed however it was created. Removing a handler that was never
         // attached has no effect.
         if (_viewModel is not null)
         {
            _viewModel.PropertyChanged -= OnRendererViewModelPropertyChanged;
            _subscribedToRenderer = false;
            _viewModel.Dispose();
         }

         base.Dispose(disposing);
      }

      private void OnLinkUpdated(object? sender, EventArgs e)
      {
         if (TraitData is LinkTraitData linkTraitData)
         {
            // Takes the target's new name only when it differs from the current value, and then
            // raises a change for DisplayValue.
            if (linkTraitData.TargetRecord?.Name != _displayValue && linkTraitData.TargetRecord is not null)
            {
               _displayValue = linkTraitData.TargetRecord.Name;
               OnPropertyChanged(nameof(DisplayValue));
            }
         }
      }

      public RecordData RecordData { get; }
      public RecordDataColumnHeader Header { get; }

      [MaybeNull]
      public TraitDataBase? TraitData { get; }

      public string? DisplayValue
      {
         get { return _displayValue; }
      }

      public RecordRowData Parent { get; }

      public int AlternationIndex
      {
         get
         {
            // Gives -1 when this cell has nothing to show and is therefore not among the visible
            // cells.
            return VisibleCells.IndexOf(this);
         }
      }

      public bool IsViewModelLoaded
      {
         get
         {
            return _viewModel?.IsLoaded ?? false;
         }
      }

      public ITraitDataRenderer? ViewModel
      {
         get
         {
            // Returns null without a trait or storage. Otherwise it creates a live renderer on
            // first read but neither loads it nor subscribes to it.
            if (TraitData?.Trait is null || Parent?.Storage is null)
            {
               return null;
            }

            return _viewModel ??= TraitDataRenderer.Create(RecordData, Parent.Storage, live: true);
         }
         set { SetProperty(ref _viewModel, value); }
      }

      private List<RecordDataCellViewModel>? VisibleCells
      {
         get
         {
            IReadOnlyList<RecordDataCellViewModel>? cells = Parent.Cells;
            if (cells is null)
            {
               return null;
            }

            // Builds a new list on every read, so each index query scans all of the row's cells.
            return [.. cells.Where((c) => c.ShowData)];
         }
      }

      public bool IsRelationContext
      {
         get
         {
            // True when the row has a key and this link cell points at the record that the row's
            // result names as its related parent.
            if (Parent?.RowKey is not null &&
               TraitData is LinkTraitData ltd && ltd.TargetRecordId == Parent.Result?.RelatedParentId &&
               Parent.Result?.RelatedParentId is not null)
            {
               return true;
            }

            return false;
         }
      }

      public bool IsLastVisible
      {
         get
         {
            var visibleCells = VisibleCells;
            if (visibleCells is null)
            {
               return false;
            }

            return visibleCells.IndexOf(this) == visibleCells.Count - 1;
         }
      }

      public bool IsLast
      {
         get
         {
            // Compares this cell's header object with the row's last header.
            return Header == Parent.Headers.LastOrDefault();
         }
      }


      /// <summary>
      /// Reuses an existing renderer, loading it first if needed, or else creates and loads a new
      /// one. It subscribes in both cases. Returns null when there is no trait data or creation
      /// fails; the failure is logged.
      /// </summary>
      public async Task<ITraitDataRenderer?> LoadViewModelAsync()
      {
         if (_viewModel is not null)
         {
            if (_viewModel.IsLoaded is false)
            {
               await _viewModel.LoadAsync().ConfigureAwait(false);
            }

            SubscribeToRenderer(_viewModel);

            return _viewModel;
         }

         if (this.TraitData is null)
         {
            return null;
         }


         var vm = await TraitDataRenderer.CreateAndLoad(this.RecordData, this.Parent.Storage).ConfigureAwait(continueOnCapturedContext: false);
         if (vm is null)
         {
            this.Parent.Logger.LogWarning("Failed to load {col}: {val}", this.Header.Text, this.DisplayValue);
            this.Parent.Logger.LogError("Failed to load TraitDataViewModel");
            return null;
         }

         // Assigning through the property raises a change notification for ViewModel.
         ViewModel = vm;
         SubscribeToRenderer(vm);

         return vm;
      }

      private void SubscribeToRenderer(ITraitDataRenderer? renderer)
      {
         if (_subscribedToRenderer || renderer is null)
         {
            return;
         }

         //	If the display value is already updated and set, no need to subscribe
         if (_displayValue != renderer.DisplayValue && !string.IsNullOrEmpty(_displayValue))
         {
            return;
         }

         renderer.PropertyChanged += OnRendererViewModelPropertyChanged;
         _subscribedToRenderer = true;
      }

      private void OnRendererViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
      {
         if (e.PropertyName == nameof(ITraitDataDisplayValue.DisplayValue))
         {
            // Reads through the ViewModel property, which returns the existing renderer while
            // trait and storage are present.
            _displayValue = ViewModel!.DisplayValue;
            OnPropertyChanged(nameof(DisplayValue));
         }
      }
   }
}
