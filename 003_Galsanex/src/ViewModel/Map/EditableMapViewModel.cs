/*
 * Drives the editing side of a map screen: on top of the searchable map it holds at most one
 * active map feature under capture. It decides whether a chosen record type is captured by GPS, by
 * manual target or by mouse, and restores what an earlier session left behind. Assigning
 * ActiveMapFeature is the hub: it disposes the previous feature, moves event subscriptions and
 * recomputes add-data, viewport search, multi-select and colour state. Load must run before
 * TryStartMapping or ShowAddNew, since only Load sets ContextualRecordTypes, offers recovery of
 * unfinished geometry, restores the saved base map and watches offline layers for removals.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using JetBrains.Annotations;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Galsanex.ViewModel.Filtering;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using SQLite;


namespace Galsanex.ViewModel.Map
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class EditableMapViewModel : SearchableMapViewModel, IEditableMapViewModel
    {
        /// <summary>
        /// Set once the GPS connection prompt has been shown, after which start-mapping requests
        /// without GPS go straight to mapping. Only TryStartMapping reads or sets it, and nothing
        /// here resets it.
        /// </summary>
        private bool _promptedConnectGps;

        #region Constructors
        /// <summary>
        /// Builds on the base map, then subscribes to label edit changes so CanAddNewData is
        /// recomputed when label editing toggles, hides the search filter button, and computes the
        /// first multi-select state while no feature is active.
        /// </summary>
        public EditableMapViewModel(
            IMapLayerService mapLayers, IGeoLocator geolocator, IProjectStorage storage, IApplication app, IAppSettings settings, IGeometryMeasurements measure, ILoggerFactory loggerFactory,
            ISharedFilterOptions? filterOptionProvider = null, bool trackTarget = false)
            : base(mapLayers, geolocator, storage, app, settings, measure, loggerFactory, filterOptionProvider, trackTarget)
        {
            SelectedOfflineLayers = new ObservableCollection<OfflineLayerOption>();
            Logger.LogDebug("Created workspace map with {MapGeometryLimit} geometry limit", MapGeometryLimit);
            LabelManager = new LabelEditManager(this);
            LabelManager.IsLabelEditChanged += OnLabelEditChanged;
            SearchViewModel.ShowFilterButton = false;
            InvalidateCanMultiSelect();
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// White is the fallback while no feature is being mapped; the value is re-announced when
        /// ActiveMapFeature changes or the feature raises a Color change.
        /// </summary>
        public string MapFeatureColor => ActiveMapFeature?.Color ?? "#FFFFFF";

        #region AddNewDataCommand Property
        private AsyncRelayCommand? _addNewDataCommand;

        /// <summary>
        /// Created on first read and reused; running it opens the related form selector through
        /// ShowAddNew.
        /// </summary>
        public AsyncRelayCommand AddNewDataCommand => _addNewDataCommand ??= new AsyncRelayCommand(ShowAddNew);
        #endregion AddNewDataCommand Property

        #region CanAddNewData Property
        /// <summary>
        /// Starts true and is recomputed by InvalidateCanAddData whenever the active feature, that
        /// feature's own CanAddNewData or label edit mode changes.
        /// </summary>
        private bool _canAddNewData = true;

        public bool CanAddNewData
        {
            get => _canAddNewData;
            set => SetProperty(ref _canAddNewData, value);
        }
        #endregion CanAddNewData Property

        public LabelEditManager LabelManager { get; }

        public bool HasActiveMapFeature => ActiveMapFeature != null;

        /// <summary>
        /// The feature under capture is owned by this view model, so it is disposed here; a feature
        /// replaced through the ActiveMapFeature setter is disposed there instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ActiveMapFeature?.Dispose();
                AutomatedCaptureSettings?.Dispose();
            }

            base.Dispose(disposing);
        }

        #region ActiveMapFeature Property
        private MapFeatureViewModel? _activeMapFeature;

        [UsedImplicitly]
        public MapFeatureViewModel? ActiveMapFeature
        {
            get => _activeMapFeature;
            // The capture flags are written before the equality check, so they are refreshed even
            // when the same feature is assigned again; everything after SetProperty runs only when
            // the reference actually changes.
            set
            {
                var prev = _activeMapFeature;
                // No feature, or one that disallows manual editing, turns manual capture off;
                // mouse editing is enabled exactly when a feature is set.
                CanCaptureManual = value?.CanManualEdit ?? false;
                CanMouseEdit = value != null;

                if (SetProperty(ref _activeMapFeature, value))
                {
                    // The replaced feature is unsubscribed and disposed, so callers must stop
                    // using a feature once they assign another one or null.
                    if (prev != null)
                    {
                        prev.PropertyChanged -= OnActiveMapFeaturePropertyChanged;
                        prev.Dispose();
                    }

                    if (value != null)
                    {
                        value.PropertyChanged += OnActiveMapFeaturePropertyChanged;

                        // Setting a feature ends an engaged measure session, so measuring does not
                        // carry on while a feature is captured.
                        if (MeasureSession.IsEngaged)
                        {
                            MeasureSession.EndSession();
                        }
                    }

                    // Each of these states depends on whether a feature is active, so all are
                    // refreshed here; the notifications are for properties whose getters read
                    // ActiveMapFeature.
                    InvalidateCanAddData();
                    InvalidateCanSearchViewport();
                    InvalidateCanMultiSelect();
                    OnPropertyChanged(nameof(ShowAutomatedCaptureSettings));
                    OnPropertyChanged(nameof(HasActiveMapFeature));
                    OnPropertyChanged(nameof(MapFeatureColor));
                }
            }
        }
        #endregion ActiveMapFeature Property

        #region ShowAutomatedCaptureSettings Property
        private bool _showAutomatedCaptureSettings;

        public bool ShowAutomatedCaptureSettings
        {
            // The stored flag is kept while no feature is active but reads as false; e.g. with the
            // flag true and ActiveMapFeature null the getter returns false, and true again once a
            // feature is set.
            get => _showAutomatedCaptureSettings && ActiveMapFeature != null;
            set => SetProperty(ref _showAutomatedCaptureSettings, value);
        }
        #endregion ShowAutomatedCaptureSettings Property

        #region AutomatedCaptureSettings Property
        private AutomatedCaptureSettingsViewModel? _automatedCaptureSettings;

        /// <summary>
        /// Created on first read with this view model as its owner, and disposed together with it.
        /// </summary>
        public AutomatedCaptureSettingsViewModel AutomatedCaptureSettings => _automatedCaptureSettings ??= new AutomatedCaptureSettingsViewModel(this);
        #endregion AutomatedCaptureSettings Property

        /// <summary>
        /// Raised by ShowBasemapDownloadOptions; a subscriber is expected to set Handled, otherwise
        /// an error is logged.
        /// </summary>
        public event EventHandler<HandledAsyncEventArgs>? ShowDownloadOptionsRequested;

        public void LaunchLabelEditMode(ScreenGeometryViewModel source)
        {
            LabelManager.LaunchLabelEditMode(source);
        }

        #region ContextualRecordTypes Property
        /// <summary>
        /// Set only by Load, after the base load has finished; TryStartMapping dereferences it
        /// without a null check, while ShowAddNew logs and returns when it is null.
        /// </summary>
        public ContextualRecordTypesViewModel? ContextualRecordTypes { get; private set; }
        #endregion ContextualRecordTypes Property

        IMapLayerSelectorMessage? ISelectableLayerMapViewModel.LayerSelectorMessage => LayerSelectorMessage;

        ILogger IMapViewModel.Logger => Logger;

        #region LayerSelectorMessage Property
        private MapLayerSelectorMessage? _layerSelectorMessage;

        /// <summary>
        /// Created on first read with this view model; ShowMapLayerSelector and
        /// OnConvertToScreenGeometry both use this single instance.
        /// </summary>
        public MapLayerSelectorMessage? LayerSelectorMessage => _layerSelectorMessage ??= new MapLayerSelectorMessage(this);
        #endregion LayerSelectorMessage Property

        /// <summary>
        /// Reference layers currently shown. Additions check for a matching file name, removals in
        /// OnOfflineLayersChanged check for a matching path, and both run on the UI thread.
        /// </summary>
        public ObservableCollection<OfflineLayerOption> SelectedOfflineLayers { get; }

        /// <summary>
        /// The field keyword routes the compiler-generated backing field through SetProperty, so
        /// changes raise property notification.
        /// </summary>
        public bool ShowGraticule { get; set => SetProperty(ref field, value); }
        #endregion Properties

        #region Methods
        /// <summary>
        ///     Attempts to start the mapping sequence for the given record type.
        /// </summary>
        /// <param name="e">Event details containing the record types selected.</param>
        [UsedImplicitly]
        public async Task TryStartMapping(RecordTypeSelectionCompletedEventArgs e)
        {
            // A record type created in this same selection is left to the caller; the args are not
            // marked handled.
            if (e.IsNewRecordType)
            {
                Logger.LogDebug("Brand new record type will not be auto handled by start mapping.");
                return;
            }

            if (e.SelectedRecordType != null)
            {
                // The lookup task is registered with the args before it is awaited, so whoever
                // raised the selection can wait for the geospatial type to be known.
                var determineGeoTypeTask = ContextualRecordTypes!.GetGeoSpatialType(e.SelectedRecordType);

                e.AddHandlingTask(() => determineGeoTypeTask);

                var type = await determineGeoTypeTask;

                // Text for the warning shown when a feature is already being mapped; for point or
                // untyped records it is replaced below by the GPS-required text.
                var message = ActiveMapFeature != null
                    ? string.Format(StringResources.Map_ActiveFeatureMustBeSavedMessageFormat, ActiveMapFeature?.FormName)
                    : null;

                // Point or unknown types need no map-first capture while GPS is listening. With
                // GPS off the GPS-required text is used; an unknown type then stops here only when
                // a locator exists, because GeoLocator?.IsListening == false is false for a null
                // locator. E.g. type null with a stopped locator returns, type Point with a
                // stopped locator continues below.
                if (type is null or GeoSpatialValueTypes.Point)
                {
                    if (GeoLocator?.IsListening ?? false)
                    {
                        Logger.LogDebug("{Name} doesn't require map first capture", e.SelectedRecordType.Name);
                        return;
                    }

                    message = string.Format(StringResources.Map_GpsRequiredForRecordMessageFormat, e.SelectedRecordType.Name);

                    if (type == null && GeoLocator?.IsListening == false)
                    {
                        return;
                    }
                }

                // Only one feature can be captured at a time; the args are still marked handled
                // although nothing is started.
                if (ActiveMapFeature != null)
                {
                    Logger.LogWarning("Cannot start mapping a new feature because an active map feature already exists");
                    await UserNotification.ShowWarning(message!, StringResources.Map_MappingAlreadyInProgressTitle);
                    e.Handled = true;
                    return;
                }

                // Handled is set before the GPS prompt is shown, so it is already true while the
                // user is answering the prompt.
                e.Handled = true;

                // The prompt is offered only when a locator exists, is not listening and has never
                // delivered a position; a locator with a last known position goes straight to
                // StartMapping below.
                if (GeoLocator != null &&
                    !GeoLocator.IsListening &&
                    GeoLocator.LastReceivedPosition == null)
                {
                    if (!_promptedConnectGps)
                    {
                        Logger.LogDebug("First time a start map request has been made and GPS is not active");
                        // Only prompt to connect GPS once. If they stop/disconnect it we assume they want to manually edit.

                        var gpsConfigMessage = new GnssConfigurationMessage();
                        // Completed by the AfterHidden handler in a finally block, so the await
                        // below ends even if StartMapping throws inside the handler.
                        var completionSource = new TaskCompletionSource<bool>();

                        // First hook in the handlers to make sure the completionSource gets a result, regardless
                        // of how the message is hidden (e.g. swiping down to dismiss)
                        gpsConfigMessage.AfterHidden(
                            async _ =>
                            {
                                try
                                {
                                    // GPS still off after the prompt is taken as the user's
                                    // choice: the manager is flagged as user-disconnected and
                                    // mapping proceeds, with StartMapping picking manual or mouse
                                    // capture from LastEditMode.
                                    if (!GeoLocator.IsListening)
                                    {
                                        if (GeoLocator is IGeolocationManager gpsMgr)
                                        {
                                            Logger.LogDebug("User explicitly did not enable a GPS");
                                            gpsMgr.IsUserDisconnect = true;
                                        }

                                        Logger.LogDebug("GPS is not active, assuming this is explicit since the user was prompted to connect. Starting manual map mode");
                                    }

                                    await StartMapping(e.SelectedRecordType, type).ConfigureAwait(false);
                                }
                                finally
                                {
                                    completionSource.SetResult(true);
                                }
                            });

                        await gpsConfigMessage.Show().ConfigureAwait(false);

                        // The flag is set only after Show returns, so if Show throws, the next
                        // request prompts again.
                        _promptedConnectGps = true;

                        // We have to await here to make sure Map, which is owning us, remains subscribed to SelectedRecordType's property changes
                        // (completionSource gets hooked to gpsConfigMessage.AfterHidden)
                        await completionSource.Task;

                        return;
                    }
                    else
                    {
                        // We just skip handling the auto-set of a REQUIRED GPS if the user is not paired (explicitly to get to this
                        // point we've prompted them perhaps today to connect and they declined or it failed)
                        Logger.LogDebug("GPS not active, but we've already prompted to connect GPS previously");
                    }
                }

                // Reached when GPS is listening, a position was received earlier, there is no
                // locator, or the prompt has already been given once.
                await StartMapping(e.SelectedRecordType, type);
            }
        }

        /// <summary>
        /// Clears any selection and replaces the active feature with a new one that allows manual
        /// editing, then decides how capture begins.
        /// </summary>
        private async Task StartMapping(RecordType recordType, GeoSpatialValueTypes? type)
        {
            SelectedRecord = null;
            ActiveMapFeature = new MapFeatureViewModel(recordType, this) { CanManualEdit = true };

            // Without a listening GPS the last edit mode carries over: a GPS mode becomes manual
            // target capture unless mouse edit is already on, manual target stays manual, mouse
            // edit turns mouse edit on, and any other mode changes nothing.
            if (GeoLocator?.IsListening != true)
            {
                switch (LastEditMode)
                {
                    case GeometryEditMode.Gps when !IsMouseEdit:
                        IsManualCapture = true;
                        break;
                    case GeometryEditMode.ManualTarget:
                        IsManualCapture = true;
                        break;
                    case GeometryEditMode.MouseEdit:
                        IsMouseEdit = true;
                        break;
                }
            }

            // Points, untyped records and any manual or mouse capture start at once; other
            // geospatial types under live GPS first show a capture setup message for the feature.
            // E.g. a polygon type with GPS listening and neither manual nor mouse capture set goes
            // to CaptureSetupMessage.
            if (type is null or GeoSpatialValueTypes.Point || IsManualCapture || IsMouseEdit)
            {
                Logger.LogDebug("Manual (no GPS) add point");
                await ActiveMapFeature.StartMapping();
            }
            else
            {
                var message = new CaptureSetupMessage(ActiveMapFeature, true);
                await message.Show().ConfigureAwait(false);
            }
        }

        /// <summary>
        ///     Shows an UI for defining if map needs to manage a download of reference layers.
        /// </summary>
        public async Task ShowBasemapDownloadOptions()
        {
            // With no base map source, or a source that IsGoogleSource matches, offline download
            // is refused: the user is warned with the layer's display name and no event is raised.
            if (BaseMapLayerSource?.Source is not { } source || IsGoogleSource(source))
            {
                await UserNotification.ShowWarning(
                    string.Format(
                        StringResources.Map_OfflineUseNotSupportedMessageFormat,
                        BaseMapLayerSource?.DisplayName),
                    StringResources.Map_OfflineUseNotSupportedTitle);

                return;
            }

            var e = new HandledAsyncEventArgs();
            // The check after the await reads whatever a handler set on the shared args; Handled
            // stays false unless a handler sets it.
            await ShowDownloadOptionsRequested.InvokeAsync(this, e).ConfigureAwait(false);
            if (!e.Handled)
            {
                Logger.LogError("Nothing handled basemap download options event");
            }
        }

        public Task ShowMapLayerSelector()
        {
            return LayerSelectorMessage.Show();
        }

        /// <summary>
        /// Multi-select is offered only when the customization options show its button and no
        /// feature is being captured; called from the constructor, the ActiveMapFeature setter and
        /// settings changes.
        /// </summary>
        private void InvalidateCanMultiSelect()
        {
            CanSelectMultiSelectMode = MapCustomizationOptions.ShowMultiSelectButton &&
                                        ActiveMapFeature == null;
        }

        /// <summary>
        /// Rules are checked in priority order: a subsection origin or active label editing forbids
        /// adding, an active feature decides for itself, otherwise adding is allowed. E.g. with
        /// label editing on the result is false even when the active feature would allow adding.
        /// </summary>
        private void InvalidateCanAddData()
        {
            if (Origin?.RecordType?.IsSubsection == true)
            {
                CanAddNewData = false;
                return;
            }

            if (LabelManager.IsLabelEditEnabled)
            {
                CanAddNewData = false;
                return;
            }

            if (ActiveMapFeature != null)
            {
                CanAddNewData = ActiveMapFeature.CanAddNewData;
                return;
            }

            CanAddNewData = true;
        }

        private async Task ShowAddNew()
        {
            // ContextualRecordTypes stays null until Load runs with a non-null value.
            if (ContextualRecordTypes == null)
            {
                Logger.LogError("Related record types have not been loaded, cannot add new");
                return;
            }

            await ContextualRecordTypes.ShowRelatedFormSelector(false, false);
        }

        protected override void OnSetSelectedRecord(RecordScreenGeometry? value)
        {
            // While labels are being edited, a non-null selection becomes the label source and the
            // base selection stays as it was; clearing the selection with null still goes to the
            // base.
            if (LabelManager.IsLabelEditEnabled && value != null)
            {
                LabelManager.SelectedLabelSource = value;
            }
            else
            {
                base.OnSetSelectedRecord(value);
            }
        }

        protected override void OnSettingsChanged(object? sender, EventArgs e)
        {
            // The multi-select button option comes from settings, so each settings change
            // recomputes it after the base handling.
            base.OnSettingsChanged(sender, e);
            InvalidateCanMultiSelect();
        }

        private void OnLabelEditChanged(object? sender, EventArgs e)
        {
            InvalidateCanAddData();
        }

        protected override IEnumerable<ScreenGeometryViewModel> GetSelectableGeometry()
        {
            // Without an active feature the base decides what can be hit-tested.
            if (ActiveMapFeature == null) return base.GetSelectableGeometry();

            // Can't select something while making it
            return ActiveMapFeature.CapturedPointGeometries;
        }

        /// <summary>
        /// Tags each produced geometry with the layer option matching the record before the base
        /// conversion runs, so the base already sees the layer and label visibility. Nothing
        /// changes when the layer selector has no view model or no option matches.
        /// </summary>
        protected override async Task OnConvertToScreenGeometry<T>(
            RecordViewModel item, IReadOnlyList<T> result)
        {
            if (LayerSelectorMessage?.ViewModel != null)
            {
                var recordTypeOption = await LayerSelectorMessage.ViewModel
                    .FindMatchingLayerOption(item);

                if (recordTypeOption != null)
                {
                    foreach (var geometry in result)
                    {
                        geometry.MapLayer = recordTypeOption;

                        // ShowLabels is tri-state: null leaves each geometry's label visibility as
                        // it was, true shows the labels and false hides them.
                        if (recordTypeOption.ShowLabels != null)
                        {
                            geometry.IsLabelVisible = recordTypeOption.ShowLabels != false;
                        }
                    }
                }
            }

            await base.OnConvertToScreenGeometry(item, result);
        }

        /// <summary>
        /// Adds each local offline layer whose file name has a reference metadata entry marked
        /// Required. Unlike the two restore methods, failures are logged and then rethrown to the
        /// caller.
        /// </summary>
        public async Task EnableRequiredReferenceLayers(ICascadingSelectionHost cascadingSelectionHost)
        {
            try
            {
                var referenceManager = App.Ioc.Get<IReferenceLayerManager>();
                var localReferenceLayerMetaData = await referenceManager
                    .GetReferenceLayerMetaData()
                    .ConfigureAwait(false);

                foreach (var offlineLayer in Layers.OfflineLayers.Items)
                {
                    if (!localReferenceLayerMetaData.Any(x => x.FileName == offlineLayer.FileName && x.Required))
                        continue;

                    // Layers without metadata load it first, layers that have it only reload a
                    // missing extent; either way they then join SelectedOfflineLayers, where a
                    // repeated file name is skipped.
                    if (offlineLayer.MetaData == null)
                    {
                        await offlineLayer
                            .LoadMetaData(referenceManager)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // Since we use polygon center to draw a point on map view - we 'extent edge'
                        // this field with reference layers that do not have it.
                        // Re-check for such presences and reload them.
                        await offlineLayer
                            .ReloadMissingExtentAsync(referenceManager, Logger)
                            .ConfigureAwait(false);
                    }

                    await AddSelectedOfflineLayer(offlineLayer, cascadingSelectionHost)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                throw;
            }
        }

        public async Task Load(ContextualRecordTypesViewModel? contextualRecordTypes)
        {
            // The base load receives a record view model for the origin, or null when there is no
            // context or its Origin is null.
            await base.Load(contextualRecordTypes?.Origin is null ? null : RecordViewModel.Create(contextualRecordTypes.Origin, Storage));

            ContextualRecordTypes = contextualRecordTypes;

            Logger.LogInformation(Origin == null ? "Loading editable map without origin record" : $"Loading map view model for {Origin.RecordName}");

            // IsLoaded becomes true before the unfinished-geometry check, while the loading state
            // is recomputed only after the base map restore, through InvalidateIsLoading.
            IsLoaded = true;

            // A temporary setting holds geometry from an unfinished capture; non-null
            // CapturedPoints triggers the resume or discard prompt, and Load awaits that prompt
            // before restoring the base map.
            var backupResult = await Storage.GetSetting<GeometryBackupData>("geo_tmp", type: SettingType.Temporary);
            var backup = backupResult;

            if (backup?.CapturedPoints != null)
            {
                Logger.LogWarning("Detected geometry that was unfinished");
                await PromptUnfinishedGeometry(backup);
            }

            await RestoreUserSelectedOnlineLayer().ConfigureAwait(false);

            InvalidateIsLoading();

            // Subscribed last; empty change sets are suppressed and the subscription is disposed
            // with this view model. Each change prunes SelectedOfflineLayers of layers that no
            // longer exist.
            Layers.OfflineLayers.Connect(predicate: null, suppressEmptyChangeSets: true)
                .SubscribeAsync(_ => OnOfflineLayersChanged())
                .DisposeWith(this);
        }

        /// <summary>
        /// Restores the saved online base map by name. An empty setting, a name that is not a
        /// MapTileSource, a source IsGoogleSource matches on Android, or a source missing from the
        /// online layers each return with BaseMapLayerSource unchanged; exceptions are logged, not
        /// rethrown.
        /// </summary>
        internal async Task RestoreUserSelectedOnlineLayer()
        {
            try
            {
                var savedSource = await Storage.GetSetting<string>("online_layer")
                    .ConfigureAwait(false);

                if (string.IsNullOrEmpty(savedSource))
                    return;

                if (!Enum.TryParse<MapTileSource>(savedSource, out var tileSource))
                    return;

                // Restore user selection only when it is supported on the current platform.
                if (App.Platform == ApplicationPlatform.Android && IsGoogleSource(tileSource))
                    return;

                var onlineLayer = Layers.OnlineLayers.Items.FirstOrDefault(l => l.Source == tileSource);
                if (onlineLayer == null)
                    return;

                BaseMapLayerSource = onlineLayer;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to restore user-selected online base-map layer");
            }
        }

        /// <summary>
        ///     Restores the reference layers that the user had previously saved, skipping any that are already active
        ///     (config layers) and any whose file no longer exists locally.
        /// </summary>
        public async Task RestoreUserSelectedReferenceLayers(ICascadingSelectionHost cascadingSelectionHost)
        {
            try
            {
                // Only the second element of each saved entry is used, as a reference layer file
                // name; empty names and names without a local offline layer are skipped.
                var savedSettings = await Storage.GetSettings<bool>("ref_layers")
                    .ConfigureAwait(false);

                if (!savedSettings.Any())
                    return;

                var referenceManager = App.Ioc.Get<IReferenceLayerManager>();

                foreach (var (_, fileName) in savedSettings)
                {
                    if (string.IsNullOrEmpty(fileName)) continue;

                    var offlineLayer = Layers.OfflineLayers.Items.FirstOrDefault(x => x.FileName == fileName);
                    if (offlineLayer == null) continue;

                    if (offlineLayer.MetaData == null)
                        await offlineLayer.LoadMetaData(referenceManager).ConfigureAwait(false);
                    else
                        await offlineLayer.ReloadMissingExtentAsync(referenceManager, Logger).ConfigureAwait(false);

                    await AddSelectedOfflineLayer(offlineLayer, cascadingSelectionHost).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so layers added before the failure stay
                // selected.
                Logger.LogError(ex, "Failed to restore user-selected reference layers");
            }
        }

        /// <summary>
        /// Each added option is disposed together with this view model.
        /// </summary>
        private Task AddSelectedOfflineLayer(
            OfflineLayer offlineLayer,
            ICascadingSelectionHost cascadingSelectionHost)
        {
            return App.InvokeOnUIAsync(() =>
            {
                // Runs on the UI thread so the duplicate check and Add cannot interleave; a file
                // name already selected is never added twice. The option is made selected: left
                // unset, it would select itself and add itself too.
                if (SelectedOfflineLayers.Any(x => x.Layer.FileName == offlineLayer.FileName))
                    return;

                SelectedOfflineLayers.Add(new OfflineLayerOption(Layers, this, cascadingSelectionHost, offlineLayer, isSelected: true)
                    .DisposeWith(this));
            });
        }

        /// <summary>
        /// Matches the four Google tile sources; used to refuse offline download and, on Android,
        /// to skip restoring a saved base map.
        /// </summary>
        private static bool IsGoogleSource(MapTileSource source) =>
            source is MapTileSource.GoogleRoad or
                      MapTileSource.GoogleHybrid or
                      MapTileSource.GoogleSatellite or
                      MapTileSource.GoogleTerrain;

        /// <summary>
        ///     Updates the selected offline layers
        /// </summary>
        private async Task OnOfflineLayersChanged()
        {
            // Returns before switching to the UI thread when nothing is selected.
            if (SelectedOfflineLayers.Count <= 0) return;

            await App.InvokeOnUIAsync(() =>
            {
                // Iterates a copy because matching options are removed from the collection inside
                // the loop.
                var selectedLayers = SelectedOfflineLayers.ToList();

                foreach (var layer in selectedLayers)
                {
                    // Matched by path against the option's Filepath, unlike the file-name check
                    // used when adding.
                    var current = Layers.OfflineLayers.Items.FirstOrDefault(l => (string?)l.Path == layer.Filepath);
                    if (current == null)
                    {
                        Logger.LogInformation("Removing selected offline layer because it no longer exists locally");
                        SelectedOfflineLayers.Remove(layer);
                    }
                }
            });
        }

        private async Task PromptUnfinishedGeometry(GeometryBackupData data)
        {
            // The form name comes from the backup's record type and is null if that type no longer
            // exists, which string.Format renders as an empty name.
            var formName = (await Storage.LookupAsync<RecordType>(data.RecordTypeId))?.Name;

            // Resume recovers the geometry, Discard deletes the temporary copy, and Cancel does
            // nothing, leaving the backup in storage.
            await UserNotification.ShowWarning(string.Format(StringResources.Map_RecoverUnfinishedGeometryMessageFormat, formName),
                StringResources.Map_RecoverUnfinishedGeometryTitle,
                new NotificationAction[]
                {
                    NotificationAction.ForAction(() => RecoverGeometry(data), StringResources.Map_ResumeAction, true),
                    NotificationAction.ForAction(DiscardTempGeometry, StringResources.Map_DiscardAction, true),
                    NotificationAction.NoOp(StringResources.Cancel)
                });
        }

        private void DiscardTempGeometry()
        {
            Logger.LogInformation("Discarding temporary geometry");
            // Deletion runs fire-and-forget; its errors go to the logger rather than back to the
            // notification action.
            MapFeatureViewModel.DiscardTempGeometry(Storage).SafeFireAndForget(Logger);
        }

        /// <summary>
        /// Falls back to capturing a fresh feature when the backup has no existing record, or when
        /// editing that record's geometry cannot be set up.
        /// </summary>
        private async Task RecoverGeometry(GeometryBackupData data)
        {
            if (data?.CapturedPoints == null || data.RecordTypeId == null)
            {
                Logger.LogError("No geometry data to recover");
                return;
            }

            // Get fresh data from storage
            var recordType = await Storage.LookupAsync<RecordType>(data.RecordTypeId);
            // If the record type was deleted, nothing is recovered and the backup is left as it
            // is.
            if (recordType == null)
            {
                Logger.LogError("RecordType {Id} no longer exists. Geometry cannot be recovered.", data.RecordTypeId);
                return;
            }

            // With no RecordId, existingRecord is null and the fresh-feature path below is taken.
            var existingRecord = data.RecordId != null ? await Storage.LookupAsync<Record>(data.RecordId) : null;

            if (existingRecord is not null &&
                await TryRecoverExistingGeometryEdit(data, existingRecord))
            {
                return;
            }

            // There's capture data to recover, make the feature VM with that data and start mapping
            ActiveMapFeature = new MapFeatureViewModel(recordType, this, existingRecord);

            // StartMapping runs before the points are restored, and any points it captured are
            // cleared, so the feature ends up with the backed-up points. E.g. if StartMapping
            // captured one GPS point and the backup holds five, the feature then holds those five.
            await ActiveMapFeature.StartMapping();

            if (ActiveMapFeature.CapturedPointsSource.Count > 0)
            {
                ActiveMapFeature.CapturedPointsSource.Clear();
            }

            ActiveMapFeature.AddCapturedPoints(data.CapturedPoints);
        }

        /// <summary>
        /// Returns true only when the record's screen geometry has been put into edit mode with the
        /// recovered points; each false result sends RecoverGeometry down the fresh-feature path.
        /// </summary>
        private async Task<bool> TryRecoverExistingGeometryEdit(GeometryBackupData data, Record record)
        {
            // At least one point is required, since a point trait reads index 0 below.
            if (!(data.CapturedPoints?.Count > 0))
            {
                return false;
            }

            // The record's geometry must already be among the map's screen geometry to be edited
            // in place.
            var recoveredScreenGeometry = AllScreenGeometry.Items.OfType<RecordScreenGeometry>().FirstOrDefault(g => g.Record?.Record == record);
            if (recoveredScreenGeometry == null)
            {
                Logger.LogWarning("Failed to find existing screen geometry to recover");
                return false;
            }

            var dataset = await record.FetchTraitData();
            // The trait is found by the backup's TraitDataId and must carry a geo value to edit.
            var geoTrait = dataset.Values.OfType<GeoSpatialTraitData>().FirstOrDefault(v => v.Id == data.TraitDataId);
            if (geoTrait?.GeoValue == null)
            {
                Logger.LogWarning("Failed to recover existing geometry from record");
                return false;
            }

            JToken metaData;
            // A point trait keeps only the first captured point as a JSON object; other types
            // store every point as an array. E.g. three backed-up points on a Point trait give an
            // object built from the first, on a polygon trait an array of three.
            if (geoTrait.ValueType == GeoSpatialValueTypes.Point)
            {
                metaData = JObject.FromObject(data.CapturedPoints![0]);
            }
            else
            {
                metaData = JArray.FromObject(data.CapturedPoints!);
            }

            // The stored trait is immutable, so it is copied to a mutable form, its GeoValue is
            // cloned with the new metadata JSON through a with-expression, and converted back
            // before editing.
            var newTraitData = (MutableGeospatialTraitData)MutableTraitData.ToEditableObject(geoTrait);
            newTraitData.Value = geoTrait.GeoValue with
            {
                MetaDataJson = metaData.ToString()
            };

            await recoveredScreenGeometry.EditGeometry(newTraitData.ToImmutableObject());

            return true;
        }

        private void OnActiveMapFeaturePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Forwards two feature changes: CanAddNewData recomputes this view model's add flag,
            // and Color re-announces MapFeatureColor.
            switch (e.PropertyName)
            {
                case nameof(MapFeatureViewModel.CanAddNewData):
                    InvalidateCanAddData();
                    break;

                case nameof(MapFeatureViewModel.Color):
                    OnPropertyChanged(nameof(MapFeatureColor));
                    break;
            }
        }

        protected override void InvalidateCanSearchViewport()
        {
            // Viewport search is off while the active feature shows mapping buttons, otherwise the
            // base decides; the ActiveMapFeature setter calls this on each change.
            if (ActiveMapFeature?.MappingButtons != null)
            {
                CanSearchViewPort = false;
            }
            else
            {
                base.InvalidateCanSearchViewport();
            }
        }
        #endregion Methods
    }
}
