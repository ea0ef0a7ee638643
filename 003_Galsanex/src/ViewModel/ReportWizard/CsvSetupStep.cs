/*
 * Lets the user pick CSV export options (column layout, delimiter, point descriptor and geometry
 * suffixes) and turns them into a CsvExportConfiguration. The constructor fills the three option
 * lists from every enum value, then loads the saved settings from Host.AppSettings on a background
 * task. Each Load looks up the selected SRID to decide whether the coordinate system is projected,
 * and that result together with the point-export flag drives the warning. ConfirmConfiguration
 * builds the configuration and may prompt for a decimal separator, returning null on cancel.
 * UpdateSavedConfiguration stores a configuration and saves the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using GARRINIX.CoordinateSystems;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using Galsanex.Data;
using Galsanex.Data.Export.Csv;
using Galsanex.Properties;

namespace Galsanex.ViewModel.ReportWizard
{
    public class CsvSetupStep : GenerateReportWizardStep
    {
        /// <summary>
        /// True when the selected format is anything but AllColumns; InvalidateOptions keeps it in
        /// step with SelectedExportFormat.
        /// </summary>
        private bool _showingPointExport;

        private string? _startGeometrySuffix;
        private string? _endGeometrySuffix;
        private string? _closeGeometrySuffix;

        private bool _isProjectedCoordinateSystem;

        /// <summary>
        /// Null means no decimal-separator choice has been made yet. Once it holds a value, from
        /// saved settings or a prompt, ConfirmDecimalSeparator no longer asks.
        /// </summary>
        private bool? _useDotDecimalSeparator;

        private MenuItem<CsvExportFormat>? _selectedExportFormat;
        private MenuItem<CsvDelimiter>? _selectedDelimiter;
        private MenuItem<CsvPointExportDescriptor>? _selectedDescriptor;

        private AsyncRelayCommand? _resetToDefaultsCommand;
        
        public CsvSetupStep(GenerateReportWizardStep previous, bool isFinalStep = true) : base(previous.Host, previous, isFinalStep)
        {
            // The menu actions are no-ops because the choice is read through the Selected*
            // properties. ToDisplay throws for an enum value that has no case, so adding an enum
            // member without a label makes construction fail.
            ExportFormats =
            [
                .. Enum.GetValues<CsvExportFormat>().Select(s =>
                    new MenuItem<CsvExportFormat>(_ => { }, s, ToDisplay(s)))
            ];
            DelimiterOptions =
            [
                .. Enum.GetValues<CsvDelimiter>().Select(s =>
                    new MenuItem<CsvDelimiter>(_ => { }, s, ToDisplay(s)))
            ];
            DescriptorOptions =
            [
                .. Enum.GetValues<CsvPointExportDescriptor>().Select(s =>
                    new MenuItem<CsvPointExportDescriptor>(_ => { }, s, ToDisplay(s)))
            ];
            
            // LoadSettingsFromConfiguration runs synchronously on a thread-pool thread, so the
            // Selected* properties can still be null just after construction, and their change
            // notifications are raised from that thread. Exceptions are handed to
            // SafeFireAndForget with the Logger.
            Task.Run(LoadSettingsFromConfiguration).SafeFireAndForget(Logger);
        }

        public string? StartGeometrySuffix
        {
            get => _startGeometrySuffix;
            set => SetProperty(ref _startGeometrySuffix, value);
        }

        public string? EndGeometrySuffix
        {
            get => _endGeometrySuffix;
            set => SetProperty(ref _endGeometrySuffix, value);
        }
        
        public string? CloseGeometrySuffix
        {
            get => _closeGeometrySuffix;
            set => SetProperty(ref _closeGeometrySuffix, value);
        }

        public IList<MenuItem<CsvExportFormat>> ExportFormats { get; }
        public IList<MenuItem<CsvDelimiter>> DelimiterOptions { get; }
        public IList<MenuItem<CsvPointExportDescriptor>> DescriptorOptions { get; }
        
        public MenuItem<CsvExportFormat>? SelectedExportFormat
        {
            get => _selectedExportFormat;
            set
            {
                // InvalidateOptions runs only when the value really changes, and it recomputes
                // ShowingPointExport.
                if (SetProperty(ref _selectedExportFormat, value))
                {
                    InvalidateOptions();
                }
            }
        }

        public MenuItem<CsvDelimiter>? SelectedDelimiter
        {
            get => _selectedDelimiter;
            set => SetProperty(ref _selectedDelimiter, value);
        }

        public MenuItem<CsvPointExportDescriptor>? SelectedDescriptor
        {
            get => _selectedDescriptor;
            set => SetProperty(ref _selectedDescriptor, value);
        }
        
        public bool ShowingPointExport
        {
            get => _showingPointExport;
            set
            {
                if (SetProperty(ref _showingPointExport, value))
                {
                    // The warning depends on this flag and IsProjectedCoordinateSystem, so each
                    // setter raises a change for it.
                    OnPropertyChanged(nameof(ShowProjectedCoordinateWarning));
                }
            }
        }

        /// <summary>
        /// For example, PNEZD with a geographic or unset SRID gives true, while AllColumns never
        /// shows the warning.
        /// </summary>
        public bool ShowProjectedCoordinateWarning => ShowingPointExport && !IsProjectedCoordinateSystem;
        public bool IsProjectedCoordinateSystem
        {
            get => _isProjectedCoordinateSystem;
            set
            {
                if (SetProperty(ref _isProjectedCoordinateSystem, value))
                {
                    OnPropertyChanged(nameof(ShowProjectedCoordinateWarning));
                }
            }
        }
        
        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public ICommand ResetToDefaultsCommand => _resetToDefaultsCommand ??= new AsyncRelayCommand(ResetToDefaults);

        /// <summary>
        /// The three Selected* values must already be loaded, because the null-forgiving accesses
        /// throw otherwise. Returns null only when the user picks Cancel in the separator prompt.
        /// </summary>
        public async Task<CsvExportConfiguration?> ConfirmConfiguration()
        {
            CsvExportConfiguration configuration = new(SelectedExportFormat!.Key, SelectedDelimiter!.Key,
                SelectedDescriptor!.Key, StartGeometrySuffix, EndGeometrySuffix, CloseGeometrySuffix)
            {
                UseDotDecimalSeparator = _useDotDecimalSeparator,
            };

            // A null result means no prompt was needed, so the configuration keeps the remembered
            // choice, which may itself be null.
            var decimalSeparatorChoice = await ConfirmDecimalSeparator();
            if (decimalSeparatorChoice == CsvDecimalSeparatorChoice.Cancel)
            {
                return null;
            }
            if (decimalSeparatorChoice.HasValue)
            {
                // The answer is remembered on this step, so a later confirmation skips the prompt.
                // It reaches the app settings only when UpdateSavedConfiguration is called.
                _useDotDecimalSeparator = decimalSeparatorChoice.Value == CsvDecimalSeparatorChoice.UseDot;
                // Makes a copy that differs only in the separator flag.
                configuration = configuration with { UseDotDecimalSeparator = _useDotDecimalSeparator };
            }

            return configuration;
        }

        public async Task UpdateSavedConfiguration(CsvExportConfiguration csvExportConfiguration)
        {
            Logger.LogDebug("Updating CSV export configuration");
            Host.AppSettings.CsvExportConfiguration = csvExportConfiguration;
            // Saves right after the assignment, so the new configuration is persisted along with
            // the other app settings.
            await Host.AppSettings.Save();
        }

        protected override async Task Load()
        {
            await base.Load();

            // Runs again on every load, so a changed SRID is reflected when the user returns to
            // this step.
            await EvaluateExportCoordinateSystem();
        }

        private async Task EvaluateExportCoordinateSystem()
        {
            int srid = Host.SpatialReferenceConfiguration.SelectedSridInfo.Srid;
            // An SRID of zero or below counts as no coordinate system and is treated as not
            // projected, so point export shows the warning.
            if (srid <= 0)
            {
                IsProjectedCoordinateSystem = false;
                return;
            }

            // The SRID is looked up only under the EPSG authority. Its WKT is then parsed to find
            // the coordinate system type.
            CoordinateSystemInfo coordinateSystemInfo = await Host.SpatialReferenceServices.Directory
                .LookupCoordinateSystemInfo(srid, SpatialReferenceAuthority.Epsg);
         
            var csFactory = new CoordinateSystemFactory();
            var coordinateSystem = csFactory.CreateFromWkt(coordinateSystemInfo.Wkt);
        
            // Geographic or any other non-projected system gives false.
            IsProjectedCoordinateSystem = coordinateSystem is ProjectedCoordinateSystem;
        }

        private Task LoadSettingsFromConfiguration()
        {
            CsvExportConfiguration existingConfiguration = Host.AppSettings.CsvExportConfiguration;
            
            // If the stored value matches no option, the first enum value is used, so each
            // selection ends up non-null.
            SelectedExportFormat = ExportFormats.FirstOrDefault(x => x.Key == existingConfiguration.Format) ?? ExportFormats.First();
            SelectedDelimiter = DelimiterOptions.FirstOrDefault(x => x.Key == existingConfiguration.Delimiter) ?? DelimiterOptions.First();
            SelectedDescriptor = DescriptorOptions.FirstOrDefault(x => x.Key == existingConfiguration.Descriptor) ?? DescriptorOptions.First();
            
            StartGeometrySuffix = existingConfiguration.StartGeometrySuffix;
            EndGeometrySuffix = existingConfiguration.EndGeometrySuffix;
            CloseGeometrySuffix = existingConfiguration.CloseGeometrySuffix;
            // Written to the field directly because no bound property exposes it.
            _useDotDecimalSeparator = existingConfiguration.UseDotDecimalSeparator;
            
            return Task.CompletedTask;
        }

        private async Task ResetToDefaults()
        {
            // Replaces the in-memory settings without calling Save. The defaults are persisted
            // only if UpdateSavedConfiguration runs later.
            Host.AppSettings.CsvExportConfiguration = CsvExportConfiguration.GetDefault();
            await LoadSettingsFromConfiguration();
        }

        private async Task<CsvDecimalSeparatorChoice?> ConfirmDecimalSeparator()
        {
            string regionalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // No prompt is needed if a choice already exists or the culture already uses a dot,
            // for example en-US.
            if (_useDotDecimalSeparator.HasValue || regionalSeparator == ".")
            {
                return null;
            }

            // The PNEZD and PENZD layouts always ask and offer no Cancel.
            if (SelectedExportFormat!.Key != CsvExportFormat.AllColumns)
            {
                CsvDecimalSeparatorChoice choice = await AskForDecimalSeparator(
                    StringResources.CsvExport_CadDecimalSeparatorMessageFormat, regionalSeparator,
                    includeCancel: false);
                return choice;
            }

            // With AllColumns, the question comes up only for a comma delimiter, where a regional
            // comma (for example de-DE) would clash with the delimiter. Here Cancel is offered.
            // Semicolon, space and tab need no prompt.
            if (SelectedDelimiter!.Key == CsvDelimiter.Comma)
            {
                CsvDecimalSeparatorChoice choice = await AskForDecimalSeparator(
                    StringResources.CsvExport_CommaDelimiterDecimalSeparatorMessageFormat, regionalSeparator,
                    includeCancel: true);
                return choice;
            }
            
            return null;
        }

        private async Task<CsvDecimalSeparatorChoice> AskForDecimalSeparator(string messageFormat,
            string regionalSeparator, bool includeCancel)
        {
            // Starts as Cancel and is overwritten only by the two action callbacks. The Cancel
            // action is a no-op, and a dialog closed without either action also leaves Cancel, so
            // ConfirmConfiguration returns null.
            CsvDecimalSeparatorChoice choice = CsvDecimalSeparatorChoice.Cancel;
            var useDotAction = NotificationAction.ForAction(
                () => choice = CsvDecimalSeparatorChoice.UseDot,
                StringResources.CsvExport_UseDotSeparatorAction,
                true);
            var keepRegionalAction = NotificationAction.ForAction(
                () => choice = CsvDecimalSeparatorChoice.KeepRegional,
                string.Format(CultureInfo.CurrentCulture, StringResources.CsvExport_KeepSeparatorActionFormat,
                    regionalSeparator),
                true);
            string message = string.Format(CultureInfo.CurrentCulture, messageFormat, regionalSeparator);

            if (includeCancel)
            {
                // ShowWarning returns a nested task, and both levels are awaited so choice is read
                // only after the user has responded.
                await await BlockingUserNotification
                    .ShowWarning(message, StringResources.CsvExport_DecimalSeparatorTitle,
                        useDotAction, keepRegionalAction, NotificationAction.NoOp(StringResources.Cancel));
            }
            else
            {
                await await BlockingUserNotification
                    .ShowWarning(message, StringResources.CsvExport_DecimalSeparatorTitle,
                        useDotAction, keepRegionalAction);
            }

            Logger.LogInformation($"CSV export decimal separator: {choice}");
            return choice;
        }

        private void InvalidateOptions()
        {
            // Point-only options and the projection warning apply to every format except
            // AllColumns.
            ShowingPointExport = SelectedExportFormat!.Key != CsvExportFormat.AllColumns;
        }

        private string ToDisplay(CsvExportFormat exportFormat)
        {
            // PNEZD and PENZD are shown as their literal codes, and the other values use localized
            // labels.
            return exportFormat switch
            {
                CsvExportFormat.AllColumns => StringResources.CsvSetup_AllColumns,
                CsvExportFormat.PNEZD => "PNEZD",
                CsvExportFormat.PENZD => "PENZD",
                _ => throw new ArgumentOutOfRangeException(nameof(exportFormat), exportFormat, null)
            };
        }

        private string ToDisplay(CsvDelimiter delimiter)
        {
            return delimiter switch
            {
                CsvDelimiter.Comma => StringResources.CsvSetup_Comma,
                CsvDelimiter.Space => StringResources.CsvSetup_Space,
                CsvDelimiter.SemiColon => StringResources.CsvSetup_SemiColon,
                CsvDelimiter.Tab => StringResources.CsvSetup_Tab,
                _ => throw new ArgumentOutOfRangeException(nameof(delimiter), delimiter, null)
            };
        }

        private string ToDisplay(CsvPointExportDescriptor description)
        {
            return description switch
            {
                CsvPointExportDescriptor.RecordName => StringResources.CsvSetup_RecordName,
                CsvPointExportDescriptor.SequencedRecordTypeName => StringResources.CsvSetup_SequencedRecordTypeName,
                CsvPointExportDescriptor.SequencedAbbreviatedRecordTypeName =>
                    StringResources.CsvSetup_SequencedRecordTypeNameAbbreviated,
                _ => throw new ArgumentOutOfRangeException(nameof(description), description, null)
            };
        }

        private enum CsvDecimalSeparatorChoice
        {
            UseDot,
            KeepRegional,
            Cancel
        }
    }
}
