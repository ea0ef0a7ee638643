/*
 * Prepares the quick-report screen from a report template. It resolves the project coordinate
 * system's name and, when the template has no coordinate system, picks a default for it. For a
 * saved profile it shows the profile's format and name on the UI thread. It then passes the
 * template to the settings proxy, rebuilds the spatial-reference configuration and derives start
 * and end dates from the path's filter. After reusing or loading report items, it loads related
 * details either from the path's record type filters or from the root record types, or else loads
 * the historical template.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Gis;
using GARRINIX.CoordinateSystems;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel;

public partial class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>, ISearchViewModelParent
{
    internal async Task InitFromTemplate(ReportTemplate template)
    {
        // Stays null when Storage is not an IDataStorage, and then no name lookup is attempted.
        _projectSrid = (Storage as IDataStorage)?.ProjectSrid;
        if (_projectSrid is { } csId && csId > 0)
        {
            try
            {
                // A failed lookup is only logged below, so initialisation goes on without a
                // resolved name.
                _projectSridName = (await App.Ioc.Get<ICoordinateSystemsCache>().Lookup(csId).ConfigureAwait(false))?.Name;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Could not resolve a name for project SRID {ProjectSrid}", csId);
            }
        }

        // Captured before the defaults below assign CoordinateSystem, because this decides whether
        // ApplyExportDefault runs later.
        var projectionNotSet = template.CoordinateSystem == null;

        if (projectionNotSet)
        {
            var angularCoordinateFormat = this.AppSettings.CoordinateSystemSettings?.AngularCoordinateFormat ?? GeographicPositionFormat.DegreesDecimalMinutes;
            const string wgs84Name = "WGS84";
            const int wgs84EpsgCode = 4326;

            // Priority order: a format that needs geographic coordinates forces WGS84 (EPSG 4326),
            // otherwise a positive project SRID is used, otherwise the type is Unspecified. For
            // example, a project SRID of 0 with a non-geographic format gives Unspecified with no
            // code or name.
            if (ExportFormat.RequiresGeographicCoordinateSystem())
            {
                template.CoordinateSystem = new CoordinateSystemSettings(
                    angularCoordinateFormat,
                    CoordinateSystemType.LatitudeLongitude,
                    wgs84EpsgCode,
                    wgs84Name);
            }
            else if (_projectSrid is { } defaultCsId && defaultCsId > 0)
            {
                template.CoordinateSystem = new CoordinateSystemSettings(
                    angularCoordinateFormat,
                    CoordinateSystemType.LatitudeLongitude,
                    defaultCsId,
                    _projectSridName);
            }
            else
            {
                template.CoordinateSystem = new CoordinateSystemSettings(
                    angularCoordinateFormat,
                    CoordinateSystemType.Unspecified, null, null);
            }
        }

        Template = template;
        IsLoading = true;

        // Only a template opened from a saved profile updates the selected format, the profile
        // name and the delete command.
        if (IsFromTemplate || Message?.IsExistingTemplate == true)
        {
            _appliedProfileName = template.Path?.ReportName ?? Header;

            // These properties and the command state are bound to the UI, so they are changed on
            // the UI thread.
            await App.InvokeOnUIAsync(() =>
            {
                // The profile's own format, when the screen lists it.
                if (ExportFormats?.FirstOrDefault(f => f.Key == template.ExportFormat) is { } format)
                {
                    SelectedFormat = format;
                }
                ExportProfileName = _appliedProfileName;
                OnPropertyChanged(nameof(CanDeleteProfile));
                DeleteProfileCommand.NotifyCanExecuteChanged();
            });
        }

        // The previous configuration is disposed before it is replaced, so its resources are
        // released when the template changes.
        _storageProxy.SettingsProxy.ChangeTemplate(template);
        this.SpatialReferenceConfiguration?.Dispose();
        this.SpatialReferenceConfiguration = new SpatialReferenceConfigurationViewModel(new ConfigurationNavigator(this));
        this.SpatialReferenceConfiguration.GeographicOnly = ExportFormat.RequiresGeographicCoordinateSystem();
        // Loading must finish before its parameters are relabelled below.
        await this.SpatialReferenceConfiguration.Load();
        
        this.SpatialReferenceConfiguration.CoordinateSystemParameter.Parameter.DisplayName = StringResources.ExportCoordinateSystem;
        this.SpatialReferenceConfiguration.CoordinateSystemParameter.Parameter.Description = StringResources.ExportCoordinateSystemDescription;
        this.SpatialReferenceConfiguration.AngularCoordinateParameter.Parameter.DisplayName = StringResources.ExportCoordinateFormat;
        this.SpatialReferenceConfiguration.AngularCoordinateParameter.Parameter.Description = StringResources.ExportCoordinateFormatDescription;

        // Runs only when the template arrived without a coordinate system.
        if (projectionNotSet)
        {
            this.SpatialReferenceConfiguration.ApplyExportDefault(
                _projectSrid, _projectSridName, ExportFormat.RequiresGeographicCoordinateSystem());
        }
        
        if (Path != null)
        {
            if (Path.Filter.Query.StartDate.HasValue)
            {
                // The stored date is shifted by the relative-date setting and cut to midnight.
                // SpecifyKind marks that value as UTC without converting it.
                this.StartDate = System.DateTime.SpecifyKind(
                    RelativeTime.AdjustToRelativeDate(Path.Filter.Query.StartDate.Value, Path.Filter.Query.RelativeDate).Date, DateTimeKind.Utc);
            }

            if (Path.Filter.Query.EndDate.HasValue)
            {
                this.EndDate = System.DateTime.SpecifyKind(
                    RelativeTime.AdjustToRelativeDate(Path.Filter.Query.EndDate.Value, Path.Filter.Query.RelativeDate).Date, DateTimeKind.Utc);
            }
        }

        // Items already on the screen are reused. Only an empty or missing list triggers a load.
        var reportItems = this.ReportItems is { Count: > 0 }
            ? this.ReportItems.ToList()
            : await LoadReportItems();

        if (reportItems?.Count > 0)
        {
            ReportItems = new ObservableCollection<RecordViewModel>(reportItems);
            HasReportItems = true;
        }

        // Selectable record fields are needed whenever records can be picked or filtered.
        if (ShowReportTypeSelector || IsRecordDetail || ReportItems?.Count > 0)
        {
            // Init file name property that pertains to record filtering (report items):
            await LoadSelectableRecordFields();
        }

        // Taken only when the template has no filter record type, the path has no record id and
        // there are no report item ids.
        if (Template.FilterRecordTypeId == null && Path?.Filter.Query.RecordId == null && !(Template.ReportItemIds?.Length > 0))
        {
            Logger.LogInformation("Report template does not have any report items or filter record type");

            InvalidateReportHeader();

            if (Path?.Filter.Query.RecordTypeFilters is { Length: > 0 } recordTypeFilters)
            {
                var recordTypes = new List<RecordType>();
                foreach (var x in recordTypeFilters)
                {
                    // Record types are looked up one at a time, in filter order.
                    recordTypes.Add(await Storage.LookupAsync<RecordType>(x));
                }
                
                await LoadRelatedDetails(recordTypes);
            }
            else
            {
                // The database name becomes the header only when no header has been set.
                if (_header == null)
                {
                    this.Header = Storage.ActiveDatabaseName;
                }

                // Subsection record types are excluded from the root types.
                await LoadRelatedDetails((await Storage.GetRootRecordTypes()).Where(f => !f.IsSubsection));
            }

            IsLoading = false;
        }
        else
        {
            // A template that names items, a record or a record type is restored from its stored
            // settings before the header is rebuilt.
            await LoadHistoricalTemplate();
            InvalidateReportHeader();
            IsLoading = false;

            Logger.LogDebug($"Loaded report template '{Header}'");
        }
    }
}
