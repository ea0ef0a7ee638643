/*
 * Presents one importable data source on the import screen and turns the user's choices into a
 * mapping for the import. Create builds the view model and runs Initialize, which reads the source
 * style, expands providers holding more than one source into child view models, and wires
 * observables that derive Color, Icon, CanImport and NeedsConfiguration from the host's import
 * mode, the chosen record type and any sub-sources. Load and ChooseForm read the fields and let
 * the user pick a record type, which fills TraitMaps. ConfigureImport then writes mappings and
 * spatial settings into the mapped provider, prompting for a coordinate system and showing a
 * geometry preview when coordinates need one. ExtractImportIssues later turns the import's
 * messages into the Issues list.
 */
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using DorneBex.DataSync.IO.Import;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.Geometry;
using GARRINIX.CoordinateSystems;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ProjNet.CoordinateSystems;
using Galsanex.Data.Import;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel;

public partial class ImportableSourceViewModel : ViewModelBase
{
    /// <summary>
    /// Fallback colour used when neither the source style (Create mode) nor the chosen record type
    /// (Mapped mode) supplies a non-empty colour, and in the preview when no style metadata was
    /// read.
    /// </summary>
    public const string DefaultColor = "#26C6DA";

    /// <summary>
    /// True while the host's selected source is this instance; kept current by the subscription
    /// built in the constructor.
    /// </summary>
    private readonly ReadOnlyObservableProperty<bool> _isSelected;
    private readonly ReadOnlyObservableCollection<ImportIssuesViewModel> _issues;
    /// <summary>
    /// Writable backing list for Issues; ExtractImportIssues replaces its content and the bound
    /// read-only collection follows on the UI thread.
    /// </summary>
    private readonly SourceList<ImportIssuesViewModel> _issuesList;
    /// <summary>
    /// Wraps Source.GetFields so the fields are read on the thread pool at most once, on the first
    /// await, and the result is shared by Load and ConfigureImport.
    /// </summary>
    private readonly AsyncLazy<IReadOnlyList<ImportableField>> _lazyFields;
    private readonly ReadOnlyObservableCollection<ImportableFieldTraitMapViewModel> _traitMaps;
    /// <summary>
    /// Writable backing list for TraitMaps; UpdateTraitMaps replaces it wholesale, and the pipeline
    /// in the constructor sorts and binds it.
    /// </summary>
    private readonly SourceList<ImportableFieldTraitMapViewModel> _traitMapsList;

    /// <summary>
    /// _canImport and _needsConfiguration stay null until Initialize reaches them, or for good if
    /// it throws first; the CanImport and NeedsConfiguration getters read them with ?. and report
    /// false in that case.
    /// </summary>
    private ReadOnlyObservableProperty<bool> _canImport;
    private ReadOnlyObservableProperty<string> _color;
    private ReadOnlyObservableProperty<AppIcon> _icon;

    /// <summary>
    /// ConfigureImport returns false without mapping anything when this is false, and a provider
    /// only configures the children that have it set.
    /// </summary>
    [ObservableProperty]
    private bool _includeInImport;

    private ReadOnlyObservableProperty<bool> _needsConfiguration;
    /// <summary>
    /// Style read from the source in Initialize; supplies the Create-mode colour and icon and the
    /// preview colour. It may be null if the source returns none.
    /// </summary>
    private StyleMetaData _styleMetadata;
    /// <summary>
    /// Child view models, one per source of a provider that holds more than one; empty otherwise.
    /// Each child has this instance as Parent.
    /// </summary>
    private ReadOnlyObservableCollection<ImportableSourceViewModel> _subSources;
    private SourceList<ImportableSourceViewModel> _subSourcesList;
    /// <summary>
    /// Attributes of the chosen record type, loaded in ConfigureImportForForm before
    /// UpdateTraitMaps iterates them.
    /// </summary>
    private List<RecordTypeTrait> _traits;

    // Spatial reference search/filter state, remembered across CRS prompts so that repeated
    // mismatches don't force the user to re-enter (and re-filter) their search. Search text and
    // the filter toggles are remembered; the to-data-extent toggle starts switched on.
    private string _lastCrsSearchText;
    private bool _lastCrsFilterGeographic;
    private bool _lastCrsFilterProjected;
    private bool _lastCrsFilterToDataExtent = true;

    // Cached raw geometry for the preview. It is read once per coordinate-system request and
    // re-projected (no file I/O) for each candidate CRS instead of re-reading the file.
    private RawPreviewGeometry _cachedPreviewRaw;

    /// <summary>
    /// Created on first access to ChooseFormCommand.
    /// </summary>
    private AsyncRelayCommand _chooseFormCommand;
    /// <summary>
    /// Null until Load or the Create-mode branch of ConfigureImport fills it; both check for null
    /// first, so the field view models are built once.
    /// </summary>
    private IReadOnlyList<ImportableFieldViewModel> _sourceFields;

    /// <summary>
    /// Wires state that needs no I/O; the asynchronous work (style, sub-sources, import
    /// observables) is left to Initialize, which Create and Initialize itself run after
    /// constructing. Passing importViewModel?.Logger to the base lets a null host reach the
    /// ArgumentNullException below.
    /// </summary>
    private ImportableSourceViewModel(ImportViewModel importViewModel, IImportableSource source, ImportableSourceViewModel parent)
        : base(importViewModel?.Logger)
    {
        ImportHost = importViewModel ?? throw new ArgumentNullException(nameof(importViewModel));
        Source = source;
        Name = Source.Descriptor.Name;
        Description = Source.Descriptor.Description;
        Parent = parent;
        IsHidden = source.IsHidden();

        // Ensure fields are only read once in a threadsafe manner
        _lazyFields = new AsyncLazy<IReadOnlyList<ImportableField>>(() => Task.Run(() => Source.GetFields()));

        _traitMapsList = new SourceList<ImportableFieldTraitMapViewModel>();
        // Sorts required attribute maps first, then by SortOrder ascending, with a missing
        // SortOrder treated as int.MaxValue so unordered attributes go last. For example, required
        // maps with SortOrder 2 and null and an optional map with SortOrder 1 show in the order 2,
        // null, then 1. DisposeMany disposes view models as they leave the list, and the 25 passed
        // to Bind is DynamicData's reset threshold, above which a batch resets the bound
        // collection instead of replaying each change.
        _traitMapsList.Connect()
            .DisposeMany()
            .Sort(SortExpressionComparer<ImportableFieldTraitMapViewModel>
                .Descending(x => x.Required)
                .ThenByAscending(x => x.RecordTypeTrait.SortOrder ?? int.MaxValue))
            .ObserveOnUI(importViewModel.Application)
            .Bind(out _traitMaps, 25)
            .Subscribe()
            .DisposeWith(this);
        _issuesList = new SourceList<ImportIssuesViewModel>();
        // Same binding as the trait maps but unsorted, because ExtractImportIssues sorts before it
        // replaces the list.
        _issuesList.Connect()
            .DisposeMany()
            .ObserveOnUI(importViewModel.Application)
            .Bind(out _issues, 25)
            .Subscribe()
            .DisposeWith(this);

        // CanDisableImport is computed from the host, so its change is re-announced whenever the
        // host's single-source state changes.
        ImportHost.IsSingleSourceObservable
            .Subscribe(_ =>
            {
                OnPropertyChanged(nameof(CanDisableImport));
            })
            .DisposeWith(this);

        // Every source starts included; the user can exclude it later through the generated
        // IncludeInImport property.
        IncludeInImport = true;
        // ImportMode likewise forwards the host's value, so its change is re-raised here.
        ImportHost.ImportModeObservable
            .Subscribe(_ =>
            {
                OnPropertyChanged(nameof(ImportMode));
            })
            .DisposeWith(this);

        // Forwards to the host's command with this instance as the parameter, and the subscription
        // below re-raises CanExecuteChanged whenever the host command's ability changes, so bound
        // controls enable and disable with it.
        SelectCommand = new AsyncRelayCommand(() => ImportHost.SelectSourceCommand.ExecuteAsync(this)
            , () => ImportHost.SelectSourceCommand.CanExecute(this));
        Observable.FromEventPattern(h => ImportHost.SelectSourceCommand.CanExecuteChanged += h, h => ImportHost.SelectSourceCommand.CanExecuteChanged -= h)
            .Subscribe(_ => SelectCommand.InvalidateCanExecute())
            .DisposeWith(this);

        // The comparison is by reference, so only this exact instance reads as selected.
        _isSelected = ImportHost.SelectedSourceObservable
            .Select(s => s == this)
            .AsReadOnlyObservableProperty(this, nameof(IsSelected))
            .DisposeWith(this);
    }

    /// <summary>
    /// Entry point for a top-level source: checks the arguments, builds the view model with no
    /// parent and awaits Initialize before returning it. Errors inside Initialize don't throw here;
    /// they end up in LoadError.
    /// </summary>
    public static async Task<ImportableSourceViewModel> Create(ImportViewModel importViewModel, IImportableSource importableSource, IDataStorage dataStorage, ILogger logger)
    {
        if (importViewModel is null)
            throw new ArgumentNullException(nameof(importViewModel));
        if (importableSource is null)
            throw new ArgumentNullException(nameof(importableSource));
        if (dataStorage is null)
            throw new ArgumentNullException(nameof(dataStorage));

        var vm = new ImportableSourceViewModel(importViewModel, importableSource, null);

        await vm.Initialize().ConfigureAwait(false);

        return vm;
    }

    public ReadOnlyObservableCollection<ImportIssuesViewModel> Issues => _issues;

    [ObservableProperty]
    public partial bool HasIssues { get; private set; }

    /// <summary>
    /// Set by Initialize, Load and TryChooseForm when they catch an exception; those methods don't
    /// rethrow.
    /// </summary>
    [ObservableProperty]
    public partial Exception LoadError { get; private set; }

    public ReadOnlyObservableCollection<ImportableFieldTraitMapViewModel> TraitMaps => _traitMaps;

    /// <summary>
    /// Decides by data type alone: String, Number, Decimal, Bool, Date, GeoSpatial and Attachment
    /// return true, and any other type, such as Link, returns false.
    /// </summary>
    private static bool IsImportable(Trait trait)
    {
        return trait.DataType switch
        {
            DataType.String => true,
            DataType.Number => true,
            DataType.Decimal => true,
            DataType.Bool => true,
            DataType.Date => true,
            DataType.GeoSpatial => true,
            DataType.Attachment => true,
            _ => false
        };
    }

    /// <summary>
    /// Writes this source's mapping into mappedProvider and returns whether the source was
    /// configured. Returns false when the source is excluded, when the user aborts at a
    /// coordinate-system prompt, or, for a provider with more than one source, when no eligible
    /// child returned true. Choosing to go on without location still returns true.
    /// </summary>
    public async Task<bool> ConfigureImport(MappedImportableSourceProvider mappedProvider)
    {
        if (IncludeInImport)
        {
            // A provider with several sources delegates to its children: its own map is cleared so
            // earlier mappings don't linger, and each included child that needs no further
            // configuration maps itself into it. Every eligible child is configured, and one true
            // result is enough for the provider to return true.
            if (Source is IImportableSourceProvider provider && provider.Sources.Count > 1)
            {
                var providerMap = await mappedProvider.GetProviderMap(Source.Descriptor.Name).ConfigureAwait(false);
                providerMap.Clear();

                var useSubSourceModeForProvider = false;
                foreach (var subSource in SubSources.Where(s => s.IncludeInImport && !s.NeedsConfiguration))
                {
                    if (await subSource.ConfigureImport(providerMap))
                    {
                        useSubSourceModeForProvider = true;
                    }
                }

                return useSubSourceModeForProvider;
            }

            var shouldAutoImport = false;

            // Set SpatialReferenceServices if not already determined (SpatialReferenceDetectingSource implementations will have already attempted
            // to determine spatial reference servies) or if importing in project CRS mode
            if (Source.SpatialServices is null || Source.SpatialServices?.TargetSrid != ImportHost.Storage.ProjectSrid)
            {
                if (ImportHost.Storage.ProjectSrid is not null)
                {
                    // Ensure all imports are adopted using project CRS system
                    ImportHost.Logger.LogInformation("Importing {Name} using project SRID: {Srid}", Name, ImportHost.Storage.ProjectSrid);
                    // Captured before the services are replaced so that the previously detected
                    // source system can be applied to the new instance.
                    var from = Source.SpatialServices?.FromSystem;
                    Source.SpatialServices = GetSpatialServices();

                    if (from is not null)
                    {
                        Source.SpatialServices.UpdateSourceSrid(from);
                    }
                }
                else if (Source.SpatialServices is null)
                {
                    Source.SpatialServices = GetSpatialServices();
                }
            }

            MappedImportableSource map;
            // The lookup by name is tried first; only an ArgumentException triggers the second
            // lookup by Id, and a failure there propagates to the caller.
            try
            {
                map = await mappedProvider.GetSourceMap(Source.Descriptor.Name, MappedRecordType).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                // The source may be registered by its id rather than its name
                Logger.LogWarning(ex, $"Failed to find import source {Source.Descriptor.Name}");
                map = await mappedProvider.GetSourceMap(Source.Descriptor.Id, MappedRecordType).ConfigureAwait(false);
            }

            // The map is reused across runs, so old mappings are cleared before the current
            // choices are applied, and the map takes over the source's spatial services.
            map.ClearMappings();
            map.SpatialServices = Source.SpatialServices;

            // In Mapped mode only attributes with at least one selected field are written; the
            // others stay unmapped.
            if (ImportHost.ImportMode == ImportMode.Mapped)
            {
                // map traits according to selection
                foreach (var traitMap in TraitMaps)
                {
                    var selectedFields = traitMap.GetSelectedFields()?.ToArray();
                    if (selectedFields?.Length > 0)
                    {
                        if (selectedFields.First() is ImportableOriginField originField)
                        {
                            // Provide the mapped origin field as the TraitMap may include multiple WorkflowMessages that were not selected by the user
                            map.MapField(new MappedOriginField(originField.Origin, traitMap.RecordTypeTrait.Trait));
                        }
                        else
                        {
                            map.MapFieldToTrait(traitMap.RecordTypeTrait.Trait, selectedFields);
                        }

                        // Confirm the spatial source srid for mapped point traits unless it has already been confirmed
                        if (traitMap.RecordTypeTrait.Trait.DataType == DataType.GeoSpatial
                            && !(map.SpatialServices is not null && shouldAutoImport)
                            && map.SpatialReferenceConfigurability != SpatialReferenceConfigurability.None)
                        {
                            Logger.LogInformation("Mapped Geospatial traits detected, but spatial reference is not confirmed");
                            // shouldAutoImport starts false, so the first geospatial attribute
                            // prompts. Once a prompt has run it turns true, and later geospatial
                            // attributes skip the prompt while the map has spatial services.
                            // AbortGeoSpatial counts as going on.
                            if (await RequestUserDefinedCoordinateSystem(map) == ImportContinuationResult.AbortAll)
                            {
                                Logger.LogWarning("User aborted import due to unconfirmed spatial reference");
                                return false;
                            }

                            // Confirmation of CRS translation has occurred, or the user chose to go on without it
                            shouldAutoImport = true;
                        }
                    }
                }
            }
            else
            {
                // Create mode reuses SourceFields if Load already built them; otherwise it builds
                // and stores them from the lazily read field list.
                var sourceFields = SourceFields ?? (SourceFields = (await _lazyFields).Select(f => new ImportableFieldViewModel(f)).ToList());

                // Runs before the passthrough loop so that a latitude and longitude pair can be
                // mapped into a GPS Coordinate trait first; only AbortAll stops the configuration.
                var continueResult = await TryAutoMapPointGeometryFields(map, shouldAutoImport);
                if (continueResult == ImportContinuationResult.AbortAll)
                {
                    Logger.LogWarning("Auto-mapping was aborted");
                    return false;
                }

                foreach (var field in sourceFields)
                {
                    // When importing records directly to a folder we must ensure to skip any related fields found, as we build it ourselves
                    if (!field.Field.MatchesName(ImportableRelationshipField.FolderRelationshipField.Name) || ImportHost.ImportFolderRelationships)
                    {
                        map.MapFieldAsPassthrough(field.Field);
                    }
                }

                // Imported records are linked to an origin only when the import's message carries
                // one.
                var origin = ImportHost?.Message?.Origin;

                // Add origin as a mapped field if it's related record type name matches imported field name
                if (origin is not null)
                {
                    // Looks up attributes that link to the origin's record type. Exactly one is
                    // used directly; with none or several, an attribute whose ReservedName equals
                    // that of a new origin field named after the origin's record type is
                    // preferred, and failing that the new field is mapped. For example, two link
                    // attributes to the same type, neither with that reserved name, lead to a new
                    // link field.
                    var relatedTraits = await ImportHost.Storage.GetTraits(new TraitQuery { RelatedRecordTypeId = origin.RecordTypeId });
                    if (relatedTraits.Count == 1)
                    {
                        map.MapField(new MappedOriginField(origin, relatedTraits.Single()));
                    }
                    else
                    {
                        var newOriginField = new ImportableOriginField(origin.RecordType.Name, origin);

                        var traitMatch = relatedTraits.FirstOrDefault(t => t.ReservedName == newOriginField.ReservedName);
                        if (traitMatch == null)
                        {
                            Logger.LogDebug("Ambiguous relationship fields, creating a new link field upon import");
                            map.MapField(new MappedOriginField(origin, newOriginField));
                        }
                        else
                        {
                            map.MapField(new MappedOriginField(origin, traitMatch));
                        }
                    }
                }
            }

            // Reached for single sources even when the user chose to go on without location.
            return true;
        }
        // Excluded sources contribute nothing.
        return false;
    }

    /// <summary>
    /// Creates services and, when a source SRID is given, applies it; with null the new services
    /// keep whatever source system they start with, as happens when the project has no SRID.
    /// </summary>
    private async Task<ISpatialReferenceServices> GetSpatialServices(int? sourceSrid)
    {
        var services = GetSpatialServices();
        if (sourceSrid is not null)
        {
            await services.UpdateSourceSrid(sourceSrid.Value);
        }
        return services;
    }

    /// <summary>
    /// Each call builds a new service from the application's container and registers it for
    /// disposal with this view model, so services created during repeated prompts live until the
    /// view model is disposed.
    /// </summary>
    private ProjectAwareCrsTransformService GetSpatialServices()
    {
        var ioc = ImportHost.Application.Ioc;
        return new ProjectAwareCrsTransformService(ioc.Get<IProjectManager>(), ioc.Get<ISpatialReferenceDirectory>(), ioc.Get<ILoggerFactory>().CreateLogger<SpatialReferenceServices>(), true).DisposeWith(this);
    }

    /// <summary>
    /// Create-mode helper that returns whether the import may go on. A source with a native
    /// geospatial field prompts for a coordinate system only when this is an automatic Create
    /// import whose CRS isn't settled and can be configured. Otherwise the helper looks for
    /// latitude and longitude columns by name and maps them into a new GPS Coordinate trait,
    /// warning when several candidates match.
    /// </summary>
    private async Task<ImportContinuationResult> TryAutoMapPointGeometryFields(MappedImportableSource map, bool sourceCrsDetermined)
    {
        var pointField = SourceFields.FirstOrDefault(f => f.Field.DataType == DataType.GeoSpatial);
        if (pointField is not null)
        {
            // Any one of these conditions skips the prompt: not Create mode, no automatic import
            // requested, spatial services present with the CRS already determined by the caller,
            // or a source whose reference can't be configured.
            if (ImportMode != ImportMode.Create
                || ImportHost.Message?.AutoImport != true
                || (map.SpatialServices is not null && sourceCrsDetermined)
                || map.SpatialReferenceConfigurability == SpatialReferenceConfigurability.None)
            {
                return ImportContinuationResult.ContinueImport;
            }

            Logger.LogInformation("Geospatial traits detected, but spatial reference is not confirmed");
            // show manual coordinate system prompt for maps that require it
            map.MapFieldAsPassthrough(pointField.Field);
            return await RequestUserDefinedCoordinateSystem(map);
        }

        // Name matching is reached only when no field has the GeoSpatial type; without any
        // latitude match nothing is mapped.
        var matchingLatitudes = SourceFields.Where(f => MappedImportablePoint.LatitudeRegex.IsMatch(f.Name)).ToList();
        if (matchingLatitudes.Count == 0)
        {
            return ImportContinuationResult.ContinueImport;
        }

        // Prefers a Decimal candidate and otherwise takes the first match. For example, with two
        // matches, a String one listed first and a Decimal one second, the Decimal one is chosen
        // and the hint below names it.
        var selectedLatitude = matchingLatitudes.FirstOrDefault(f => f.Field.DataType == DataType.Decimal) ?? matchingLatitudes.First();

        // Select a longitude that is a number, otherwise select the first from the list -- this will cause an import error that will be displayed to the user.
        var longitudes = SourceFields.Where(f => MappedImportablePoint.LongitudeRegex.IsMatch(f.Name)).ToArray();
        var selectedLongitude = longitudes.FirstOrDefault(f => f.Field.DataType == DataType.Decimal) ?? longitudes.FirstOrDefault();
        // With at least one latitude match, this returns only when no longitude column matched,
        // and the latitude is then left unmapped.
        if (selectedLatitude is null || selectedLongitude is null)
        {
            return ImportContinuationResult.ContinueImport;
        }

        List<string> hints = [];
        if (matchingLatitudes.Count > 1)
        {
            hints.Add(string.Format(Properties.StringResources.Import_MultipleLatitudeCandidatesFormat, selectedLatitude.Name));
            Logger.LogWarning($"Multiple latitude candidates exist. Selecting {selectedLatitude.Name} from {matchingLatitudes.Count}");
        }

        if (longitudes.Length > 1)
        {
            hints.Add(string.Format(Properties.StringResources.Import_MultipleLongitudeCandidatesFormat, selectedLongitude.Name));
            Logger.LogWarning($"Multiple longitude candidates exist. Selecting {selectedLongitude.Name} from {longitudes.Length}");
        }

        // Several candidates trigger a blocking warning that names the chosen columns. The abort
        // action sets shouldAbort, which is read only after the response has been awaited; the
        // continue action does nothing.
        if (hints.Count > 0)
        {
            var message = $"{string.Join(Environment.NewLine, hints)}{Environment.NewLine}{Environment.NewLine}{StringResources.Import_CoordinateCandidatesHint}";
            var shouldAbort = false;
            var response = await BlockingUserNotification.ShowWarning(message, StringResources.Import_ContinueImportColumns,
                NotificationAction.NoOp(StringResources.Import_ContinueImport),
                NotificationAction.ForAction(() => shouldAbort = true, StringResources.Import_AbortImport)
            );
            await response;

            if (shouldAbort)
            {
                return ImportContinuationResult.AbortAll;
            }
        }

        // Altitude is optional and accepted only when it is numeric. For example, a matching
        // altitude column of type String is ignored, and the point gets two fields.
        var altitude = SourceFields.FirstOrDefault((f) => MappedImportablePoint.AltitudeRegex.IsMatch(f.Name) && f.Field.DataType is DataType.Number or DataType.Decimal);
        var fields = new List<ImportableField>() { selectedLatitude.Field, selectedLongitude.Field };

        if (altitude is not null)
        {
            fields.Add(altitude.Field);
        }

        Logger.LogDebug("Auto mapping {latitudeField} and {longitudeField} to GPS Coordinate trait", selectedLatitude.Name, selectedLongitude.Name);
        // The trait is created in memory here, not looked up in storage.
        map.MapFieldToTrait(new Trait("GPS Coordinate", DataType.GeoSpatial, null, null) { ValueType = 1, ReservedName = "imported_location" }, fields.ToArray());

        // Here the prompt appears only for the UserDefined configurability;
        // other configurable kinds keep the default source SRID.
        if (!(map.SpatialServices is not null && sourceCrsDetermined) && map.SpatialReferenceConfigurability == SpatialReferenceConfigurability.UserDefined)
        {
            // Only a ContinueImport result falls through; AbortAll and AbortGeoSpatial are passed
            // back to ConfigureImport unchanged.
            var continueResult = await RequestUserDefinedCoordinateSystem(map);
            if (continueResult != ImportContinuationResult.ContinueImport)
            {
                return continueResult;
            }
        }
        return ImportContinuationResult.ContinueImport;
    }

    /// <summary>
    /// Requests a user defined coordinate system for the map. A source SRID the user already confirmed is reused;
    /// otherwise the user chooses a system and confirms it on the geometry preview, or aborts.
    /// </summary>
    private async Task<ImportContinuationResult> RequestUserDefinedCoordinateSystem(MappedImportableSource map)
    {
        Logger.LogInformation("Auto import requires coordinate system definition");

        // ConfirmedSourceSrid lives on the host, so one confirmation covers every later source of
        // the same import. A stored 0 means the earlier preview was confirmed without a source
        // SRID to record; the services are then ensured but left with their current source system.
        if (ImportHost.ConfirmedSourceSrid is { } reusedSrid)
        {
            Logger.LogDebug("Re-using previously selected CRS {reusedSrid}", reusedSrid);
            map.SpatialServices ??= GetSpatialServices();
            if (reusedSrid > 0)
            {
                await map.SpatialServices.UpdateSourceSrid(reusedSrid).ConfigureAwait(false);
            }

            return ImportContinuationResult.ContinueImport;
        }

        // Geometry read for an earlier request must not be reused for this one
        _cachedPreviewRaw = null;

        var showPrompt = true;
        // Loops until a prompt aborts or the preview returns Confirmed or Cancel. Any other
        // preview choice, such as ChooseDifferent after a failed projection, goes round again to
        // the search.
        while (true)
        {
            // The first attempt offers the detected system; later attempts go straight to the search
            var promptResult = showPrompt
                ? await PromptForCoordinateSystem(map).ConfigureAwait(false)
                : await ShowCoordinateSystemSearch(map).ConfigureAwait(false);
            showPrompt = false;

            // Only the two abort results leave the loop here; CrsChosen falls through to the
            // preview.
            switch (promptResult)
            {
                case CrsPromptResult.AbortAll:
                    return ImportContinuationResult.AbortAll;
                case CrsPromptResult.AbortGeoSpatial:
                    return ImportContinuationResult.AbortGeoSpatial;
            }

            var choice = await ConfirmPreview(map).ConfigureAwait(false);
            switch (choice)
            {
                case ImportPreviewChoice.Confirmed:
                    // Remember the confirmed system so further sources don't prompt again
                    ImportHost.ConfirmedSourceSrid = map.SpatialServices?.SourceSrid ?? 0;
                    return ImportContinuationResult.ContinueImport;

                case ImportPreviewChoice.Cancel:
                    // Cancel on the preview asks whether to abort everything or import without
                    // location, and doesn't return to the search.
                    return await PromptAbortOrContinueWithoutLocation().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Offers three actions and waits on the completion source that they complete: keep the current
    /// system, open the search, or skip. The result comes only from whichever action the user
    /// picks.
    /// </summary>
    private async Task<CrsPromptResult> PromptForCoordinateSystem(MappedImportableSource map)
    {
        var select = new TaskCompletionSource<CrsPromptResult>();

        var reusedCurrentItem = NotificationAction.ForAction(async () =>
        {
            if (map.SpatialServices is not null)
            {
                // Default to the project SRID, or WGS 84 when the project has none
                await map.SpatialServices.UpdateSourceSrid(ImportHost.Storage.ProjectSrid ?? SpatialReferenceDirectory.Wgs84Srid);
            }
            else
            {
                // With no services yet, new ones are created; a null project SRID leaves their
                // starting source system in place rather than applying WGS 84 as the branch above
                // does.
                map.SpatialServices = await GetSpatialServices(ImportHost.Storage.ProjectSrid);
            }

            select.TrySetResult(CrsPromptResult.CrsChosen);
            // The recorded SRID is read after the update above, so it reflects the system just
            // applied.
            ImportHost.Application.TrackEvent("Import CRS", new Dictionary<string, string>
            {
                { "CRS", $"Current {map.SpatialServices?.SourceSrid}" }
            });
        }, StringResources.Import_UseCurrent);

        var customizeItem = NotificationAction.ForAction(async () =>
        {
            // The search's own outcome, whether a system was chosen, everything was aborted or the
            // import goes on without location, becomes this prompt's result.
            select.SetResult(await ShowCoordinateSystemSearch(map).ConfigureAwait(false));
        }, StringResources.Import_Customize);

        // Skipping doesn't end the prompt directly; HandleSkipImport shows a second choice that
        // completes select.
        var skipImportItem = NotificationAction.ForAction(() => { HandleSkipImport(select); }, StringResources.Import_SkipImport);

        // The message shows the source's descriptor name, falling back to its record type name,
        // and the name of the services' ToSystem; string.Format renders either as empty when it is
        // null.
        var systemName = map.SpatialServices?.ToSystem?.Name;
        var message = StringResources.Import_CoordinateSystemDetected;
        var sourceName = map.Descriptor?.Name ?? map.RecordType?.Name;
        await UserNotification.ShowNormal(string.Format(message, sourceName, systemName),
            StringResources.Import_SelectCoordinateSystem, reusedCurrentItem, customizeItem, skipImportItem);

        return await select.Task;
    }

    /// <summary>
    /// Opens the coordinate-system search and completes when its Hidden handler does: a selected
    /// system becomes the map's source SRID and yields CrsChosen, and closing without a selection
    /// leads to the skip prompt. Search text and filters are restored from, and saved back into,
    /// the fields that persist between prompts.
    /// </summary>
    private async Task<CrsPromptResult> ShowCoordinateSystemSearch(MappedImportableSource map)
    {
        var taskSource = new TaskCompletionSource<CrsPromptResult>();

        // Read the table's geometry extent in its own native CRS so the search can pre-filter
        // to the data's location. May be null when no bounds can be read.
        CoordinateExtent? dataExtent = null;
        try
        {
            dataExtent = await ImportPreviewGeometryReader.ReadRawBounds(map, Logger).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Failed to read raw bounds for coordinate-system search filter");
        }

        // The constructor arguments restore the geographic and projected filters; the extent
        // filter is on for the first search this view model shows.
        var msg = new SpatialReferenceSearchMessage(_lastCrsFilterGeographic, _lastCrsFilterProjected)
        {
            InitialSearchText = _lastCrsSearchText,
            DataExtent = dataExtent,
            FilterToDataExtent = _lastCrsFilterToDataExtent
        };
        // The state is saved before the selection is handled, so a search closed without a choice
        // still keeps the user's text and filters for the next attempt.
        msg.Hidden += (_, _) =>
        {
            _lastCrsSearchText = msg.LastSearchText;
            _lastCrsFilterGeographic = msg.LastFilterGeographic;
            _lastCrsFilterProjected = msg.LastFilterProjected;
            _lastCrsFilterToDataExtent = msg.LastFilterToDataExtent;

            if (msg.SelectedSystem != null)
            {
                // Reuses the map's services when present, so only their source system changes; new
                // ones are created only when the map has none.
                var services = map.SpatialServices ?? GetSpatialServices();
                services.UpdateSourceSrid(msg.SelectedSystem);
                map.SpatialServices = services;
                ImportHost.Application.TrackEvent("Import CRS", new Dictionary<string, string>
                {
                    { "CRS", $"Customized {map.SpatialServices?.SourceSrid}" }
                });
                taskSource.SetResult(CrsPromptResult.CrsChosen);
            }
            else
            {
                HandleSkipImport(taskSource);
            }
        };

        // The result is read from the completion source that the Hidden handler, or the skip
        // prompt it opens, completes.
        await msg.Show().ConfigureAwait(false);
        return await taskSource.Task;
    }

    /// <summary>
    /// Logs and records the skip, then shows a warning without awaiting it. The caller learns the
    /// outcome through taskSource, which gets AbortAll from the abort action and AbortGeoSpatial
    /// from the continue action.
    /// </summary>
    private void HandleSkipImport(TaskCompletionSource<CrsPromptResult> taskSource)
    {
        Logger.LogInformation("User opted to not import GeoSpatial data");
        ImportHost.Application.TrackEvent("Import CRS", new Dictionary<string, string> { { "CRS", "Abort" } });

        _ = UserNotification.ShowWarning(StringResources.Import_AbortContinuePrompt, StringResources.Import_ContinueWithoutLocation,
            NotificationAction.ForAction(() =>
            {
                taskSource.SetResult(CrsPromptResult.AbortAll);
            }, StringResources.Import_AbortImport),
            NotificationAction.ForAction(() =>
            {
                taskSource.SetResult(CrsPromptResult.AbortGeoSpatial);
            }, StringResources.Import_ContinueImport)
        );
    }

    /// <summary>
    /// Reuses the skip prompt after a cancelled preview and translates its answer: AbortAll stays
    /// AbortAll, and the continue action becomes AbortGeoSpatial, which lets the rest of the import
    /// proceed.
    /// </summary>
    private async Task<ImportContinuationResult> PromptAbortOrContinueWithoutLocation()
    {
        var taskSource = new TaskCompletionSource<CrsPromptResult>();

        HandleSkipImport(taskSource);
        var result = await taskSource.Task.ConfigureAwait(false);

        return result == CrsPromptResult.AbortAll ? ImportContinuationResult.AbortAll : ImportContinuationResult.AbortGeoSpatial;
    }

    /// <summary>
    /// Reprojects the source's geometry with the chosen system and shows it for the user to
    /// confirm. The raw geometry is read once per coordinate-system request and cached, so each new
    /// candidate costs only a projection. Hints warn when coordinates look inconsistent with the
    /// system, and the system's area of use is drawn when it isn't global.
    /// </summary>
    private async Task<ImportPreviewChoice> ConfirmPreview(IImportableSource importSource)
    {
        if (importSource.SpatialServices is null)
        {
            // Without services there is nothing to reproject the geometry to, so confirm rather
            // than crash projecting to a null target SRID.
            Logger.LogInformation("No spatial services to show CRS preview");
            return ImportPreviewChoice.Confirmed;
        }

        ImportPreviewData data;
        try
        {
            // Only the first geometry read shows a progress modal; later previews re-project the cached survey.
            if (_cachedPreviewRaw is null)
            {
                await using var progress = await ProgressMessage.ShowAsync(StringResources.Import_ReadingGeometryForPreview, isCancellable: true).ConfigureAwait(false);
                _cachedPreviewRaw = await ImportPreviewGeometryReader.ReadRaw(importSource, Logger, progress: progress).ConfigureAwait(false);
            }

            // The projection is CPU-bound, so it runs off the UI thread
            data = await Task.Run(() => ImportPreviewGeometryReader.Project(_cachedPreviewRaw, importSource.SpatialServices, Logger)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to build import preview from selected CRS {crs}", importSource.SpatialServices.SourceSrid);
            await ToastNotification.ShowWarning(StringResources.IncompatibleCrsWarning);
            return ImportPreviewChoice.ChooseDifferent;
        }

        var rawExtent = data.RawExtent;
        // Unparseable records are only logged here; they still count towards the all-failed check
        // below.
        if (data.GeometryErrorCount > 0)
        {
            Logger.LogWarning("Skipped {ErrorCount} record(s) with unparseable geometry while building the import preview", data.GeometryErrorCount);
        }

        // With nothing to draw there is nothing to confirm, so the chosen system is accepted.
        if (!data.HasGeometry)
        {
            return ImportPreviewChoice.Confirmed;
        }

        var crsName = importSource.SpatialServices.FromSystem?.Name ?? string.Empty;
        // Uses the source style's colour; the default applies when no style was read or its colour
        // is null.
        var color = _styleMetadata?.Color ?? DefaultColor;
        // The raw-extent hint is computed first; the area-of-use check below adds its own hint
        // only when this one is null.
        var mismatchHint = BuildMismatchHint(importSource.SpatialServices, rawExtent);

        // Draw the chosen system's area-of-use boundary on the map so the user can see where it
        // applies, and check whether the file falls outside it. Best-effort: skip the overlay on
        // any failure; never let it break the preview.
        var regionOutsideExtent = false;
        IGeometry regionGeometry = null;
        string regionExtentName = null;
        try
        {
            var area = await importSource.SpatialServices
                .GetAreaOfUse(importSource.SpatialServices.FromSystem).ConfigureAwait(false);
            if (area is not null && !area.IsGlobal)
            {
                regionExtentName = area.Name;
                // The data extent is transformed to WGS 84 only when a raw extent exists, because
                // the area of use and the window in BuildRegionGeometry are in degrees.
                var dataWgs84 = rawExtent.HasValue
                    ? ImportPreviewGeometryReader.TransformExtentToWgs84(importSource.SpatialServices.FromSystem, rawExtent.Value, Logger)
                    : null;
                regionGeometry = BuildRegionGeometry(area, dataWgs84);

                // Containment check: does the file's center fall inside the chosen system's
                // area-of-use boundary?
                var center = dataWgs84?.Center;
                // The outside hint names the area when it has a name, and regionOutsideExtent
                // marks the overlay so the dialog can show the file lies outside the system's
                // area.
                if (mismatchHint is null && center is not null && !area.Contains(center.X, center.Y))
                {
                    mismatchHint = string.IsNullOrEmpty(area.Name)
                        ? string.Format(StringResources.Import_MismatchHintOutsideAreaFormat, crsName)
                        : string.Format(StringResources.Import_MismatchHintOutsideNamedAreaFormat, crsName, area.Name);
                    regionOutsideExtent = true;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Failed to evaluate coordinate system area of use for preview");
        }

        // When every geometry failed to reproject, show a hint even if no other mismatch was found.
        if (data.GeometryErrorCount >= data.FeatureCount && mismatchHint is null)
        {
            mismatchHint = StringResources.Import_AllGeometryFailedHint;
        }

        // Everything gathered above goes into one dialog, and the user's choice is read back from
        // the message after it closes.
        var previewMessage = new ImportPreviewMessage(data.Geometries, color, crsName, data.IsOutline, data.FeatureCount, mismatchHint, regionGeometry, regionExtentName, regionOutsideExtent);
        await previewMessage.ShowDialog().ConfigureAwait(false);

        // The event records the choice and the shape of the preview, not any coordinates.
        ImportHost.Application.TrackEvent("Import CRS Preview", new Dictionary<string, string>
        {
            { "Result", previewMessage.Choice.ToString() },
            { "Outline", data.IsOutline.ToString() },
            { "Features", data.FeatureCount.ToString() },
            { "GeometryErrors", data.GeometryErrorCount.ToString() },
            { "MismatchHint", (mismatchHint is not null).ToString() }
        });

        return previewMessage.Choice;
    }

    /// <summary>
    /// Builds a line outlining the supplied area-of-use extent (WGS84 degrees) for the preview overlay.
    /// The rectangle edges are subdivided into short segments so the outline follows the extent boundary once projected.
    /// Returns null for extents crossing the antimeridian; the overlay is skipped in that case.
    /// </summary>
    private static IGeometry BuildRegionGeometry(CrsAreaOfUse area, GeographicBoundingBox dataWgs84)
    {
        if (area.West > area.East)
        {
            // Antimeridian-crossing extents would draw a full-width rectangle; skip the overlay.
            return null;
        }

        // Working copies that the window logic below may narrow, while the area's own bounds stay
        // intact for clamping.
        var south = area.South;
        var north = area.North;
        var west = area.West;
        var east = area.East;

        // For large areas, show a window around the data instead of the whole area.
        if (dataWgs84 is not null)
        {
            // Each axis is narrowed separately when the area spans more than 24 degrees, to a
            // 24-degree window centred on the data and clamped to the area. Example: south -60,
            // north 60 and a data centre latitude of 45 give 33 to 57; a centre of 58 gives 46 to
            // 60, so the window shrinks at the area's edge.
            const double WindowDegrees = 24;
            if (north - south > WindowDegrees)
            {
                var center = Math.Clamp(dataWgs84.Center.Y, area.South, area.North);
                south = Math.Max(area.South, center - WindowDegrees / 2);
                north = Math.Min(area.North, center + WindowDegrees / 2);
            }
            if (east - west > WindowDegrees)
            {
                var center = Math.Clamp(dataWgs84.Center.X, area.West, area.East);
                west = Math.Max(area.West, center - WindowDegrees / 2);
                east = Math.Min(area.East, center + WindowDegrees / 2);
            }
        }

        // Splits an edge into 16 equal steps: step 0 is the start and step 16 the end. For
        // example, Lerp(0, 8, 4) is 2.
        static double Lerp(double a, double b, int step) => a + (b - a) * step / 16.0;

        // The south edge supplies 17 points and each other edge 16, starting at step 1 so the
        // corner shared with the previous edge isn't repeated; a final point at the south-west
        // corner closes the ring, giving 66 points in all.
        var points = new List<Point2D>();
        for (var i = 0; i <= 16; i++)
        {
            points.Add(new Point2D(Lerp(west, east, i), south));   // south edge, west -> east
        }

        for (var i = 1; i <= 16; i++)
        {
            points.Add(new Point2D(east, Lerp(south, north, i)));  // east edge, south -> north
        }

        for (var i = 1; i <= 16; i++)
        {
            points.Add(new Point2D(Lerp(east, west, i), north));   // north edge, east -> west
        }

        for (var i = 1; i <= 16; i++)
        {
            points.Add(new Point2D(west, Lerp(north, south, i)));  // west edge, north -> south
        }

        points.Add(new Point2D(west, south));                      // close
        return new Line2D(points);
    }

    /// <summary>
    /// Returns a soft note when the scanned raw coordinates don't look like what the chosen
    /// coordinate system should produce, or null when they look consistent.
    /// Interpretive only: the import is never blocked.
    /// </summary>
    private static string BuildMismatchHint(ISpatialReferenceServices services, CoordinateExtent? rawExtent)
    {
        if (services?.FromSystem is null || rawExtent is not { } extent)
        {
            return null;
        }

        // Checks run in order and the first match wins. A geographic system whose extent has
        // WithinLatLong false, or a projected one whose extent has it true, is flagged. A
        // geographic extent at least 340 degrees wide or 170 high is flagged as near global, for
        // example one spanning longitudes -175 to 170, which is 345 wide.
        var isGeographic = services.FromSystem is GeographicCoordinateSystem;

        if (isGeographic && !extent.WithinLatLong)
        {
            return StringResources.Import_MismatchHintNotGeographic;
        }

        if (!isGeographic && extent.WithinLatLong)
        {
            return StringResources.Import_MismatchHintLooksGeographic;
        }

        if (isGeographic && extent.WithinLatLong && (extent.WidthDegrees >= 340 || extent.HeightDegrees >= 170))
        {
            return StringResources.Import_MismatchHintNearGlobal;
        }

        return null;
    }

    /// <summary>
    /// Turns this source's errors and warnings into issue view models: one for messages without a
    /// record, then one for each record that has any message, with errors and warnings paired by
    /// record. The list is replaced in a single edit, and HasIssues follows its count.
    /// </summary>
    public void ExtractImportIssues(ImportMessageCollection messageCollection)
    {
        var errorMessages = messageCollection.GetErrorsForSource(Source.Descriptor.Id).ToList();
        var messageMessages = messageCollection.GetWarningsForSource(Source.Descriptor.Id).ToList();
        var sourceErrorMessages = errorMessages.Where(e => e.Identifier.Record == null).ToList();
        var sourceWarningMessages = messageMessages.Where(w => w.Identifier.Record == null).ToList();

        var issues = new List<ImportIssuesViewModel>();
        if (sourceErrorMessages.Any() || sourceWarningMessages.Any())
        {
            issues.Add(new ImportIssuesViewModel(Source, null, sourceErrorMessages, sourceWarningMessages));
        }

        var allRecordErrors = errorMessages.Where(e => e.Identifier.Record != null).GroupBy(e => e.Identifier.Record).ToDictionary(x => x.Key, x => x);
        var allRecordWarnings = messageMessages.Where(m => m.Identifier.Record != null).GroupBy(e => e.Identifier.Record).ToDictionary(x => x.Key, x => x);
        // Union keeps each record once, even when it has both errors and warnings.
        var allRecords = allRecordErrors.Keys.Union(allRecordWarnings.Keys);
        issues.AddRange(allRecords.Select(r =>
        {
            // A record with only warnings gets null errors from TryGetValue, and a record with
            // only errors gets null warnings; ImportIssuesViewModel receives those nulls as they
            // are.
            allRecordErrors.TryGetValue(r, out var errors);
            allRecordWarnings.TryGetValue(r, out var warnings);

            return new ImportIssuesViewModel(Source, r, errors, warnings);
        }));

        // Returning -1 puts i1 first: an issue with errors precedes one whose error count is null
        // or zero. When both or neither have errors, NaturalSort.Compare on DisplayName decides.
        issues.Sort((i1, i2) =>
        {
            if ((i1.ImportErrors?.Count > 0) && ((i2.ImportErrors?.Count ?? 0) == 0))
            {
                return -1;
            }

            if ((i2.ImportErrors?.Count > 0) && ((i1.ImportErrors?.Count ?? 0) == 0))
            {
                return 1;
            }

            return NaturalSort.Compare(i1.DisplayName, i2.DisplayName);
        });

        _issuesList.Edit(s =>
        {

            s.Clear();
            s.AddRange(issues);
        });
        HasIssues = issues.Count > 0;
    }

    /// <summary>
    /// Prepares the source for display: builds SourceFields from the shared lazy read and, in
    /// Mapped mode, opens the record-type chooser for a source without sub-sources and with no
    /// record type yet. Errors are stored in LoadError instead of being thrown, and an unsupported
    /// coordinate system also shows an error to the user.
    /// </summary>
    public async Task Load()
    {
        try
        {
            if (SourceFields is null)
            {
                var sourceFields = (await _lazyFields).ToList();
                SourceFields = sourceFields.Select(f => new ImportableFieldViewModel(f)).ToList();
            }

            if (ImportHost.ImportMode == ImportMode.Mapped && !HasSubSources && MappedRecordType is null)
            {
                await ChooseForm().ConfigureAwait(false);
            }
        }
        catch (CoordinateSystemException ex)
        {
            LoadError = ex;
            ImportHost.Logger.LogError(ex, "Failed to load importable source view model");
            await UserNotification.ShowError(StringResources.UnsupportedCoordinateSystemMessage, string.Empty);
        }
        catch (Exception ex)
        {
            LoadError = ex;
            ImportHost.Logger.LogError(ex, "Failed to load importable source view model");
        }
    }


    /// <summary>
    /// Delegates to the filter, narrowing by the message's parent record type and the origin's
    /// record type when the import has them.
    /// </summary>
    private async Task<IReadOnlyList<RecordType>> FindSelectableRecordTypes()
    {
        var filter = new ImportableRecordTypeFilter(ImportHost.Storage, new MicrosoftLoggerAdapter(ImportHost.Logger));
        return await filter.FindSelectableRecordTypesForImport(Source, ImportHost.Message?.ParentRecordType, ImportHost.Message?.Origin?.RecordType).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the record-type chooser. It does nothing further when no type is selectable, after a
    /// warning toast, or when the user closes the chooser without a selection; any earlier mapping
    /// stays in place.
    /// </summary>
    private async Task ChooseForm()
    {
        var selectable = await FindSelectableRecordTypes().ConfigureAwait(false);

        if (selectable.Count == 0)
        {
            await ToastNotification.ShowWarning(StringResources.Import_NoImportableRecordTypes);
            return;
        }

        var message = new RecordTypeSelectorMessage(selectable.ToArray(), false)
        {
            AllowImporting = false,
            SubHeader = StringResources.Import_DataWillBeImported,
            Origin = ImportHost.Message?.Origin
        };
        await message.ShowDialog().ConfigureAwait(false);
        var importRecordType = message.Selected;
        if (importRecordType is null)
        {
            return;
        }

        await ConfigureImportForForm(importRecordType).ConfigureAwait(false);
    }

    /// <summary>
    /// Command wrapper for ChooseForm that turns failures into LoadError and an error dialog, with
    /// a file-in-use message for IOException, so the command itself doesn't throw.
    /// </summary>
    private async Task TryChooseForm()
    {
        try
        {
            await ChooseForm().ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            LoadError = ex;
            ImportHost.Logger.LogError(ex, "Choosing a record type for import failed");
            _ = await UserNotification.ShowError(StringResources.Import_EnsureFileNotInUse, StringResources.Import_RecordTypesNotDetermined);
        }
        catch (CoordinateSystemException ex)
        {
            LoadError = ex;
            ImportHost.Logger.LogError(ex, "Choosing a record type for import failed");
            await UserNotification.ShowError(StringResources.UnsupportedCoordinateSystemMessage, string.Empty);
        }
        catch (Exception ex)
        {
            LoadError = ex;
            ImportHost.Logger.LogError(ex, "Choosing a record type for import failed");
            await UserNotification.ShowError(StringResources.Import_RecordTypesNotDetermined, string.Empty);
        }
    }

    /// <summary>
    /// Maps this source into <paramref name="recordType"/>: its attributes become the targets that
    /// the source fields are mapped to.
    /// </summary>
    private async Task ConfigureImportForForm(RecordType recordType)
    {
        // The traits are loaded before MappedRecordType changes because UpdateTraitMaps reads
        // them; setting MappedRecordType also pushes the new type into the colour, icon and
        // CanImport observables.
        _traits = (await ImportHost.Storage.GetRecordTypeTraits(recordType.Id).ConfigureAwait(false)).ToList();
        MappedRecordType = recordType;
        await UpdateTraitMaps().ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the attribute links to the record type of the import's origin record, so the origin
    /// can be offered as the record every imported record links to.
    /// </summary>
    private Task<bool> IsOriginRelationshipTrait(RecordTypeTrait trait)
    {
        var origin = ImportHost.Message?.Origin;
        return Task.FromResult(origin is not null
                               && trait.Trait?.DataType == DataType.Link
                               && trait.RelatedRecordTypeId == origin.RecordTypeId);
    }

    /// <summary>
    /// Rebuilds TraitMaps for the current record type: for each attribute, the helper lists
    /// candidate source fields and infers a default selection, and attributes without candidates
    /// get no map. Any failure is logged and shown as a toast, and the previous maps stay as they
    /// were.
    /// </summary>
    private async Task UpdateTraitMaps()
    {
        try
        {
            var mappingHelper = new ImportableSourceRecordTypeMappingHelper();
            var viewModels = new List<ImportableFieldTraitMapViewModel>();
            var fields = await Source.GetFields().ConfigureAwait(false);
            foreach (var trait in _traits)
            {
                var optionalFields = mappingHelper.FindMappableFields(fields, trait).ToList();
                // For an origin-link attribute the origin is put first among the candidates, ahead
                // of any file columns.
                if (await IsOriginRelationshipTrait(trait).ConfigureAwait(false))
                {
                    var origin = ImportHost.Message.Origin;
                    optionalFields = optionalFields.Prepend(new ImportableOriginField(origin.Name, origin)).ToList();
                }

                // Inference runs on the full candidate list, origin field included.
                var inferred = mappingHelper.DetectInferredMapping(optionalFields, trait);
                if (optionalFields.Count > 0)
                {
                    var viewModel = new ImportableFieldTraitMapViewModel(optionalFields.Select(f => new ImportableFieldViewModel(f)).ToList(), trait);
                    // Attributes that take several sources get every inferred field; the others
                    // get only the first, or null when nothing was inferred.
                    if (viewModel.AllowMultipleSources)
                    {
                        viewModel.UpdateSelectedFields(inferred.InferredFields);
                    }
                    else
                    {
                        viewModel.UpdateSelectedField(inferred.InferredFields.FirstOrDefault());
                    }
                    viewModels.Add(viewModel);
                }
            }

            _traitMapsList.Edit(s =>
            {

                s.Clear();
                s.AddRange(viewModels);
            });
        }
        catch (Exception ex)
        {
            ImportHost.Logger.LogError(ex, ex.Message);
            _ = await ToastNotification.ShowError(string.Format(StringResources.Import_CsvReadErrorFormat, ex.Message));
        }
    }

    /// <summary>
    /// Outcome of one CRS prompt or search: a system was chosen, the whole import was abandoned, or
    /// the import goes on without geospatial data.
    /// </summary>
    private enum CrsPromptResult
    {
        CrsChosen,
        AbortAll,
        AbortGeoSpatial
    }

    /// <summary>
    /// What ConfigureImport does after a coordinate-system step: AbortAll makes it return false,
    /// while AbortGeoSpatial lets it carry on.
    /// </summary>
    private enum ImportContinuationResult
    {
        ContinueImport,
        AbortAll,
        AbortGeoSpatial
    }

    #region Load

    /// <summary>
    /// Runs once per view model after construction, and for each child before the child is added.
    /// It reads the style, builds Color and Icon from the import mode combined with the chosen
    /// record type, expands multi-source providers into initialized children, then derives
    /// CanImport and NeedsConfiguration. Any exception stops the remaining setup and is stored in
    /// LoadError, leaving the observables not yet built unset.
    /// </summary>
    private async Task Initialize()
    {
        try
        {
            _styleMetadata = await Source.GetStyle().ConfigureAwait(false);
            // Create mode takes the colour from the source style and Mapped mode from the chosen
            // record type, each falling back to DefaultColor when it is empty or missing.
            _color = ImportHost.ImportModeObservable
                .CombineLatest(MappedRecordTypeObservable,
                (mode, form) => mode switch
                {
                    ImportMode.Create => string.IsNullOrEmpty(_styleMetadata?.Color) ? DefaultColor : _styleMetadata.Color,
                    ImportMode.Mapped => string.IsNullOrEmpty(form?.Color) ? DefaultColor : form.Color,
                    _ => DefaultColor
                })
                .AsReadOnlyObservableProperty(this, nameof(Color))
                .DisposeWith(this);

            // Same rule for the icon, with the enum's default value as the fallback.
            _icon = ImportHost.ImportModeObservable
                .CombineLatest(MappedRecordTypeObservable,
                (mode, form) => mode switch
                {
                    ImportMode.Create => _styleMetadata?.Icon is not null ? (AppIcon)_styleMetadata.Icon : default,
                    ImportMode.Mapped => form?.Icon is not null ? (AppIcon)form.Icon : default,
                    _ => default,
                })
                .AsReadOnlyObservableProperty(this, nameof(Icon))
                .DisposeWith(this);

            _subSourcesList = new SourceList<ImportableSourceViewModel>().DisposeWith(this);

            IObservable<bool> anySubSourceCanImport;
            IObservable<bool> anySubSourceInvalid;
            // Only providers with more than one source get children. Each child is built and
            // initialized in turn before it is added, so a child that is itself a multi-source
            // provider expands the same way.
            if (Source is IImportableSourceProvider provider && provider.Sources.Count > 1)
            {
                foreach (var source in provider.Sources)
                {
                    var subSource = await provider.GetSource(source).ConfigureAwait(false);
                    var vm = new ImportableSourceViewModel(ImportHost, subSource, this);
                    await vm.Initialize().ConfigureAwait(false);
                    _subSourcesList.Add(vm);
                }

                // AutoRefresh re-evaluates the filter when a child's CanImport changes. Before the
                // counts arrive, the 'any child can import' value starts false and the 'any child
                // invalid' value starts true, so a provider reads as needing configuration until
                // its children report.
                anySubSourceCanImport = _subSourcesList.Connect()
                    .AutoRefresh(x => x.CanImport)
                    .Filter(x => x.CanImport)
                    .Count()
                    .Select(c => c > 0)
                    .StartWith(false);

                anySubSourceInvalid = _subSourcesList.Connect()
                    .AutoRefresh(x => x.CanImport)
                    .Filter(x => !x.CanImport)
                    .Count()
                    .Select(c => c > 0)
                    .StartWith(true);
                HasSubSources = true;
            }
            else
            {
                // A single source has no children: these emit one constant value each, so the
                // CombineLatest calls below still receive a value from them.
                anySubSourceCanImport = Observable.Create<bool>(o =>
                {
                    o.OnNext(true);
                    return Disposable.Empty;
                });
                anySubSourceInvalid = Observable.Create<bool>(o =>
                {
                    o.OnNext(false);
                    return Disposable.Empty;
                });
                HasSubSources = false;
            }

            _subSourcesList.Connect()
                .Bind(out _subSources, 25)
                .Subscribe()
                .DisposeWith(this);

            // True while any attribute map reports errors, re-checked whenever a map's HasErrors
            // changes.
            var hasMappingErrors = _traitMapsList.Connect()
                .AutoRefresh(x => x.HasErrors)
                .Filter(x => x.HasErrors)
                .Count()
                .Select(c => c > 0)
                .StartWith(false);

            // Hidden sources and Create mode yield true. Otherwise a provider needs one importable
            // child, and a single source needs a chosen record type and no mapping errors.
            // Example: Mapped mode with a record type chosen and one map with errors gives false.
            var canImport = Observable.CombineLatest(ImportHost.ImportModeObservable, MappedRecordTypeObservable, hasMappingErrors, anySubSourceCanImport,
                    (mode, form, hasMappingError, aSubSourceCanImport) =>
                    {
                        if (IsHidden) return true;

                        return mode switch
                        {
                            ImportMode.Create => true,
                            _ => HasSubSources ? aSubSourceCanImport : form is not null && !hasMappingError
                        };
                    })
                    .StartWith(false)
                    .DistinctUntilChanged()
                    .Publish()
                    .RefCount();

            // _canImport subscribes to the shared sequence; Publish and RefCount let
            // NeedsConfiguration reuse that one subscription, and DistinctUntilChanged drops
            // repeated values.
            _canImport = canImport
                .AsReadOnlyObservableProperty(this, nameof(CanImport))
                .DisposeWith(this);

            // A source needs configuration when it can't import or any child can't. Example: a
            // provider in Mapped mode with three children, one lacking a record type, can import
            // through the other two yet still needs configuration. StartWith(CanImport) seeds the
            // combination with the current value.
            _needsConfiguration = Observable.CombineLatest(
                    canImport.StartWith(CanImport),
                    anySubSourceInvalid,
                    (thisImportable, subsNotImportable) => !thisImportable || subsNotImportable)
                .StartWith(false)
                .DistinctUntilChanged()
                .AsReadOnlyObservableProperty(this, nameof(NeedsConfiguration))
                .DisposeWith(this);
        }
        catch (Exception ex)
        {
            LoadError = ex;

            ImportHost.Logger.LogWarning(ex, $"Failed to initialize import source {Name}");
        }
    }
    #endregion

    #region Properties

    /// <summary>
    /// Re-announced through the constructor's subscription to the host's single-source changes.
    /// </summary>
    public bool CanDisableImport => !ImportHost.IsSingleSource;

    public bool CanImport => _canImport?.Value == true;

    public AsyncRelayCommand ChooseFormCommand => _chooseFormCommand ??= new AsyncRelayCommand(TryChooseForm);

    public string Color => _color.Value;

    public string Description { get; }

    public bool HasSubSources { get; private set; }

    public AppIcon Icon => _icon.Value;

    public ImportViewModel ImportHost { get; }

    public ImportMode ImportMode => ImportHost.ImportMode;

    public bool IsHidden { get; }

    public bool IsSelected => _isSelected.Value;

    public string Name { get; }

    public bool NeedsConfiguration => _needsConfiguration?.Value == true;

    public ImportableSourceViewModel Parent { get; }

    public AsyncRelayCommand SelectCommand { get; }

    public IImportableSource Source { get; }

    /// <summary>
    /// Emits the current MappedRecordType to each new subscriber, then the new value on every
    /// change notification for it; the Color, Icon and CanImport observables combine with it.
    /// </summary>
    public IObservable<RecordType> MappedRecordTypeObservable => this.ObservePropertyChanged()
        .Where(x => x.PropertyName == nameof(MappedRecordType))
        .Select(_ => MappedRecordType)
        .StartWith(MappedRecordType);

    public IReadOnlyList<ImportableFieldViewModel> SourceFields
    {
        get => _sourceFields;
        private set => SetProperty(ref _sourceFields, value);
    }

    public ReadOnlyObservableCollection<ImportableSourceViewModel> SubSources => _subSources;

    /// <summary>
    /// Set only in ConfigureImportForForm; its change notification drives
    /// MappedRecordTypeObservable.
    /// </summary>
    [ObservableProperty]
    [ReactiveProperty]
    public partial RecordType MappedRecordType { get; private set; }


    #endregion
}
