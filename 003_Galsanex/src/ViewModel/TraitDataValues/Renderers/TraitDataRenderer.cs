/*
 * Builds, loads and tears down view-model renderers that show one trait's data on one record, and
 * formats that data as display text. The static factories match the concrete RecordData<T> type to
 * a typed renderer, set IsLive, and call LoadAsync, which hooks Updated events so property-change
 * notices reach bound views. Dispose unhooks those events, so a renderer made through
 * CreateAndLoad must be disposed by its caller. GeoSpatial data can also get "exploded" renderers
 * that show one part of a point, line or polygon, chosen by an index.
 */
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Mvvm; using Mvvm.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Messaging;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AsyncAwaitBestPractices;
using Galsanex.Model;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;
/// <summary>
/// Base for trait data renderers. An instance of this represents a record <--> trait association, and can
/// be used to display the trait data for that trait-record binding.
/// </summary>
public abstract partial class TraitDataRenderer : ViewModelBase, ITraitDataRenderer
{
    #region Constructor

    /// <summary>
    /// Storage must not be null, because App is read from it here; only recordData gets an explicit
    /// null check.
    /// </summary>
    protected TraitDataRenderer(RecordData recordData, IProjectStorage storage, ILogger logger) : base(logger)
    {
        RecordData = recordData ?? throw new ArgumentNullException(nameof(recordData));
        Storage = storage;
        App = storage.App;
    }

    #endregion
    #region Public Methods

    /// <summary>
    /// Splits the stored display text into items and returns the item at index, or null when the
    /// text is null or has too few items; index must not be negative.
    /// </summary>
    public static string? GetDisplayValueFromDisplayText(int index, TraitDataBase traitData, string itemSeparator = "\n")
    {
        // Blank entries are dropped before trimming, so whitespace-only entries survive as empty
        // strings and still take an index: "a\n \nb" gives ["a", "", "b"].
        string[]? values = traitData.DisplayText?.Split(itemSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).ToArray();

        // When DisplayText is null, the lifted comparison is false and values?[index] yields null,
        // so both branches give null; "x\ny" with index 2 takes the first branch.
        return values?.Length <= index
            ? null
            : values?[index];
    }

    /// <summary>
    /// Raised only for live renderers; it refreshes every property that reads the trait's name or
    /// icon.
    /// </summary>
    private void OnTraitUpdated(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Trait));
        OnPropertyChanged(nameof(TraitName));
        OnPropertyChanged(nameof(TraitIconColor));
        OnPropertyChanged(nameof(TraitIcon));
    }

    private void OnRecordTypeTraitUpdated(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(RecordTypeTrait));
        OnPropertyChanged(nameof(TraitName));
    }

    /// <summary>
    /// Events are unhooked only after a load, since LoadAsync is what hooks them.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && IsLoaded)
        {
            RecordData.TraitData.Updated -= OnTraitDataUpdated;
            RecordData.RecordTypeTrait.Updated -= OnRecordTypeTraitUpdated;
            RecordData.Trait.Updated -= OnTraitUpdated;
        }

        base.Dispose(disposing);
    }


    #endregion
    #region Protected Methods

    /// <summary>
    /// Has to be set before LoadAsync, because the live event hooks are chosen while loading;
    /// Create sets it right after construction.
    /// </summary>
    protected bool IsLive { get; private set; }

    /// <summary>
    /// Subclasses that cache derived text can override this to drop the cache before calling the
    /// base.
    /// </summary>
    protected virtual void OnTraitDataUpdated(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(DisplayValue));
        OnPropertyChanged(nameof(TraitData));
    }

    #endregion
    #region Properties

    public virtual string? DisplayValue => TraitData.DisplayText;

    private bool _isLoaded;
    public bool IsLoaded
    {
        get => _isLoaded;
        private set => SetProperty(ref _isLoaded, value);
    }

    public RecordData RecordData { get; }
    public Trait Trait => RecordData.Trait;
    public RecordTypeTrait RecordTypeTrait => RecordData.RecordTypeTrait;
    public virtual string TraitName => RecordTypeTrait.GetTraitName();
    public ITraitData TraitData => RecordData.TraitData;
    IRecord ITraitDataRenderer.Record => Record;
    public Record Record => RecordData.Record;
    public IProjectStorage Storage { get; }
    public IApplication App { get; }

    /// <summary>
    /// The icon on the record-type trait wins over the trait's own icon; with neither set, the
    /// enum's default value is used.
    /// </summary>
    public virtual AppIcon TraitIcon => (AppIcon?)(RecordTypeTrait.MetaData?.Icon ?? 
        Trait.MetaData?.Icon) ?? default;

    /// <summary>
    /// Starts as a fixed grey hex colour; only subclasses can change it.
    /// </summary>
    private string _traitIconColor = "#777777";
    public virtual string TraitIconColor
    {
        get => _traitIconColor;
        protected set => SetProperty(ref _traitIconColor, value);
    }

    /// <summary>
    /// Unknown and None both count as no icon.
    /// </summary>
    public virtual bool HasIcon => TraitIcon is not AppIcon.Unknown and not AppIcon.None;

    #endregion
    #region Methods

    public abstract object GetRawValue();

    /// <summary>
    /// Load the binding of a record-trait association
    /// </summary>
    public async Task LoadAsync()
    {
        // Events are hooked only on the first load, so calling this again does not subscribe
        // twice, but OnLoad runs on every call.
        if (!IsLoaded)
        {
            // Hook trait data events
            RecordData.TraitData.Updated += OnTraitDataUpdated;

            // Hook trait and trait type events for live updates
            if (IsLive)
            {
                RecordData.RecordTypeTrait.Updated += OnRecordTypeTraitUpdated;
                RecordData.Trait.Updated += OnTraitUpdated;
            }
        }

        // IsLoaded is set only after OnLoad finishes, so a failing OnLoad leaves it false and
        // Dispose then skips unhooking.
        await OnLoad().ConfigureAwait(false);

        IsLoaded = true;
    }

    /// <summary>
    /// Loads any data needed by the renderer
    /// </summary>
    protected abstract Task OnLoad();

    #endregion
    #region Commands

    /// <summary>
    /// The command is created on first access and reused after that.
    /// </summary>
    public ICommand ViewDetailsCommand => _viewDetailsCommand 
        ??= new AsyncRelayCommand(ViewDetails);

    public event EventHandler<HandledAsyncEventArgs>? PreviewViewDetails
    {
        add => _previewSelectEventManager.AddEventHandler(value);
        remove => _previewSelectEventManager.RemoveEventHandler(value);
    }

    /// <summary>
    /// Handlers are held through a weak event manager, so a subscriber that is never removed does
    /// not keep this renderer alive.
    /// </summary>
    private readonly WeakEventManager<HandledAsyncEventArgs> _previewSelectEventManager = new();

    private AsyncRelayCommand? _viewDetailsCommand;

    /// <summary>
    /// Returns the display value from renderer for creating a quick value output without having to load.
    /// This should not be used for reading values. This is intended for creating display values for list items.
    /// </summary>
    public static async Task<string?> GetDisplayValue(RecordData data, IProjectStorage storage)
    {
        if (data == null)
        {
            return null;
        }

        // Uses the stored display text without building a renderer when it is non-empty, there is
        // at most one value, and the data is neither Attachment nor GeoSpatial; those need their
        // renderer to format the text.
        if (!string.IsNullOrEmpty(data.DisplayValue) && data.TraitData.ValuesCount <= 1 && data.Trait.DataType != DataType.Attachment 
            && data.TraitData.DataType != DataType.GeoSpatial)
        {
            return data.DisplayValue;
        }

        // The temporary renderer is loaded only to read its text and is disposed when this method
        // returns.
        using var viewModel = await CreateAndLoad(data, storage).ConfigureAwait(false);

        if (viewModel == null)
        {
            storage.Logger.LogError($"Renderer for {data.GetType().Name} could not be created");
            return null;
        }

        return viewModel.DisplayValue;
    }
    #endregion

    #region Static Methods

    /// <summary>
    /// Get the renderer for the given renderer data (whose trait config determines
    /// what type it will be).
    /// </summary>
    public static TraitDataRenderer? Create(RecordData data, IProjectStorage storage, bool live = false)
    {
        TraitDataRenderer? renderer = CreateRenderer(data, storage);
        // The null-conditional assignment skips setting IsLive when no renderer matched the data
        // type.
        renderer?.IsLive = live;
        return renderer;
    }

    private static TraitDataRenderer CreateRenderer(RecordData data, IProjectStorage storage)
    {
        // Prefers a logger from the app's service container and falls back to the storage logger
        // when the app or container is missing.
        ILogger logger = storage.App?.Ioc?.Get<ILoggerFactory>().CreateLogger<TraitDataRenderer>() 
            ?? storage.Logger;

        // Matches the closed generic type of the record data, so a RecordData whose trait data
        // type is not listed falls to the default arm.
        return data switch
        {
            RecordData<StringTraitData> stringTrait => StringTraitDataRenderer.Create(stringTrait, storage, logger),
            RecordData<NumberTraitData> numberTrait => NumberTraitDataRenderer.Create(numberTrait, storage, logger),
            RecordData<DecimalTraitData> decimalTrait => DecimalTraitDataRenderer.Create(decimalTrait, storage, logger),
            RecordData<DateTimeTraitData> dateTimeTrait => DateTimeTraitDataRenderer.Create(dateTimeTrait, storage, logger),
            RecordData<BoolTraitData> boolTrait => BoolTraitDataRenderer.Create(boolTrait, storage, logger),
            RecordData<LinkTraitData> linkTrait => LinkTraitDataRenderer.Create(linkTrait, storage, logger),
            RecordData<AttachmentTraitData> attachmentTrait => AttachmentTraitDataRenderer.Create(attachmentTrait, storage, logger),
            RecordData<GeoSpatialTraitData> geoSpatialTrait => GeoSpatialTraitDataRenderer.Create(geoSpatialTrait, storage, logger),
            RecordData<BlobTraitData> blobTrait => BlobTraitDataRenderer.Create(blobTrait, storage, logger),
            _ => LogFailureToCreateRenderer(data, storage)
        };
    }

    /// <summary>
    /// Logs the failure and returns null, which Create and CreateAndLoad pass on as a null result.
    /// </summary>
    private static TraitDataRenderer LogFailureToCreateRenderer(RecordData data, IProjectStorage storage)
    {
        storage.Logger.LogError($"Trait data renderer not found for {data.GetType().Name} with data type {data.Trait.DataType}");
        return null;
    }

    #endregion

    /// <summary>
    /// Opens the record editor for this record's type with this renderer's trait already selected.
    /// </summary>
    public async Task ShowEditor()
    {
        var message = new EditRecordMessage(Record.RecordType, Record)
        {
            SelectedTrait = Trait
        };

        await message.Show().ConfigureAwait(false);
    }

    public override string ToString()
    {
        // Falls back to type names and ids when a name or text is missing, for example
        // "TraitId[7]: StringTraitData[12]".
        return (TraitName ?? $"TraitId[{TraitData.TraitId}]") +
               $": {DisplayValue ?? $"{TraitData.GetType().Name}[{TraitData.Id}]"}";
    }

    protected virtual async Task OnViewDetails()
    {
        await ShowEditor().ConfigureAwait(false);
    }

    /// <summary>
    /// Create and load a trait renderer for a trait bound to a project column. Must call <see cref="Dispose()"/> when complete
    /// unless you call <see cref="TrackDisposable{T}(T)"/>.
    /// </summary>
    /// <param name="data">The trait data to create a renderer for</param>
    /// <param name="storage">The project storage repository</param>
    /// <param name="live">True if bindings are live</param>
    public static async Task<TraitDataRenderer?> CreateAndLoad(RecordData data, IProjectStorage storage, 
        bool live = false)
    {
        // Null means CreateRenderer found no renderer for the data type and has already logged it.
        TraitDataRenderer? viewModel = Create(data, storage, live);

        if (viewModel == null)
        {
            return null;
        }

        await viewModel.LoadAsync().ConfigureAwait(false);
        return viewModel;
    }

    private async Task ViewDetails()
    {
        Logger.LogInformation($"View [{this}] clicked");

        var args = new HandledAsyncEventArgs();
        // The preview event goes through the weak event manager and is awaited, so asynchronous
        // handlers can set Handled before the check below.
        EventHandler<HandledAsyncEventArgs> raisePreview = (sender, e) => _previewSelectEventManager.RaiseEvent(sender, e, nameof(PreviewViewDetails));
        await raisePreview.InvokeAsync(this, args).ConfigureAwait(false);

        // Check if handled
        if (args.Handled)
        {
            // A preview handler has taken over, so the default action of opening the editor is
            // skipped.
            Logger.LogDebug($"Preview select '{this}' was handled externally");
            return;
        }

        await OnViewDetails().ConfigureAwait(false);
    }

    #region Exploded GeoSpatial Methods

    public static async Task<string> GetExplodedTraitValue(RecordData<GeoSpatialTraitData> recordData, int explodedIndex, IProjectStorage storage)
    {
        // Unlike the factories, this logger is created with the GeoSpatialTraitData category.
        ILogger logger = storage.App?.Ioc?.Get<ILoggerFactory>().CreateLogger<GeoSpatialTraitData>() 
            ?? storage.Logger;

        // The concrete GeoSpatial argument picks the internal overload, which builds the renderer
        // without loading it; it is loaded below, read once, and disposed when the method returns.
        using var renderer = GetExplodedTraitRenderer(recordData, explodedIndex, storage, logger);

        await renderer.LoadAsync();
        return renderer.DisplayValue;
    }

    public static async Task<TraitDataRenderer> GetExplodedTraitRenderer(RecordData recordData, int explodedIndex, 
        IProjectStorage storage, bool live = false)
    {
        ILogger logger = storage.App?.Ioc?.Get<ILoggerFactory>().CreateLogger<TraitDataRenderer>() 
            ?? storage.Logger;

        // Any other data type is rejected before a renderer is built, because only GeoSpatial
        // traits have exploded parts.
        if (recordData is not RecordData<GeoSpatialTraitData> geoRecord)
        {
            throw new NotSupportedException("Only GeoSpatial traits have exploded fields");
        }

        var renderer = GetExplodedTraitRenderer(geoRecord, explodedIndex, storage, logger);
        renderer.IsLive = live;

        await renderer.LoadAsync();
        return renderer;
    }

    internal static GeoSpatialTraitDataRenderer GetExplodedTraitRenderer(RecordData<GeoSpatialTraitData> recordData, 
        int explodedIndex, IProjectStorage storage, ILogger logger)
    {
        // The trait's numeric value type is read as a GeoSpatial shape, and explodedIndex is then
        // cast to that shape's own index enum, so the same number can mean a different part for a
        // point, a line or a polygon.
        var geoSpatialType = (TraitValueTypes.GeoSpatialValueTypes)recordData.Trait.ValueType;

        // A value type other than Point, Line or Polygon throws NotSupportedException instead of
        // returning null.
        return geoSpatialType switch
        {
            TraitValueTypes.GeoSpatialValueTypes.Point => 
                new GeoPointExplodedTraitDataRenderer(recordData, (GeoPointExplodedIndexes)explodedIndex, storage, logger),
            TraitValueTypes.GeoSpatialValueTypes.Line =>
                new GeoLineExplodedTraitDataRenderer(recordData, (GeoLineExplodedIndexes)explodedIndex, storage, logger),
            TraitValueTypes.GeoSpatialValueTypes.Polygon =>
                new GeoPolygonExplodedTraitDataRenderer(recordData, (GeoPolygonExplodedIndexes)explodedIndex, storage, logger),
            _ => throw new NotSupportedException("Renderer type not supported")
        };
    }

    #endregion

    /// <summary>
    /// Gives the interface the logger passed in through the constructor.
    /// </summary>
    ILogger ITraitDataRenderer.Logger => Logger;
}
