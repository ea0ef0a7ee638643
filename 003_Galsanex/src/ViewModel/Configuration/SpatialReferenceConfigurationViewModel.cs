/*
 * Builds the settings page where the user picks the display coordinate system and the angle
 * format, and writes that choice into AppSettings.CoordinateSystemSettings. The constructor
 * creates both pick-list parameters and registers them with AddParameter. It subscribes to their
 * selection changes, and each change goes through InvalidateState, which raises the derived
 * properties and recomputes the format's visibility without awaiting it. SaveAsync commits the
 * changed parameters, builds new settings from the current selection and saves them. The static
 * helpers use no instance state; they build, parse and fill "srid: name" combo box entries.
 */
using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using GARRINIX.Devices.Configurations;
using ProjNet.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Globalization;
using Mvvm.Core;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration
{
    using PickListItem = GARRINIX.Devices.Configurations.PickListItem;
    public class SpatialReferenceConfigurationViewModel : ConfigurationViewModel
    {
        public SpatialReferenceConfigurationViewModel(IConfigurationsPageNavigator configurationsNavigator) : base(configurationsNavigator)
        {
            // Resolved before the parameters are created, because CreateCoordinateSystemParameter
            // passes this cache into the pick list.
            CoordinateSystemsCache = configurationsNavigator.Application.Ioc.Get<ICoordinateSystemsCache>();

            CoordinateSystemParameter = CreateCoordinateSystemParameter();
            CoordinateSystemParameter.SelectedItemChanged += OnCoordinateSystemChanged;

            AngularCoordinateParameter = CreateCoordinateDisplayFormatParameter();
            // The initial visibility is decided from the system type alone; the SRID lookup in
            // InvalidateAngularCoordinateParameterVisibility runs only after a change.
            AngularCoordinateParameter.Parameter.IsVisible = DisplayCoordinateSystem is CoordinateSystemType.LatitudeLongitude or CoordinateSystemType.Projected;
            AngularCoordinateParameter.SelectedItemChanged += OnAngularFormatChanged;

            Application.TrackEvent("Coordinate Systems");
        }

        private void OnAngularFormatChanged(object sender, EventArgs e)
        {
            InvalidateState();
        }


        private async Task InvalidateAngularCoordinateParameterVisibility()
        {
            // GeographicOnly hides the format whatever is selected.
            if (GeographicOnly)
            {
                AngularCoordinateParameter.Parameter.IsVisible = false;
                return;
            }
            // For a projected choice, an SRID of zero or below shows the format. A positive SRID
            // shows it only when the cache resolves that SRID to a GeographicCoordinateSystem.
            if (CoordinateSystemParameter.SelectedItem != null && DisplayCoordinateSystem == CoordinateSystemType.Projected)
            {
                var srid = SelectedCoordinateSystem.Item.Srid;
                if (srid <= 0)
                    AngularCoordinateParameter.Parameter.IsVisible = true;
                else
                {
                    // ConfigureAwait(false) lets the following IsVisible assignment resume on a
                    // thread other than the caller's.
                    var cs = await CoordinateSystemsCache.Lookup(srid).ConfigureAwait(false);
                    AngularCoordinateParameter.Parameter.IsVisible = cs is GeographicCoordinateSystem;
                }
            }
            else
            {
                AngularCoordinateParameter.Parameter.IsVisible = DisplayCoordinateSystem is CoordinateSystemType.LatitudeLongitude or CoordinateSystemType.Projected;
            }
        }

        /// <summary>
        /// With no selection the null-conditional yields the enum's default value, not null.
        /// </summary>
        public GeographicPositionFormat AngularCoordinateFormat => ((PickListItem<GeographicPositionFormat>)AngularCoordinateParameter.SelectedItem)?.Item ?? default(GeographicPositionFormat);
        public PickListParameterViewModel AngularCoordinateParameter { get; }

        public CoordinateSystemPickListViewModel CoordinateSystemParameter { get; }

        /// <summary>
        /// Writes the settings directly, without SaveAsync or AppSettings.Save. geographicOnly
        /// gives projected WGS84. A positive project SRID gives projected with that SRID and name.
        /// Otherwise, e.g. (null, "x", false) or (0, "x", false), the result is LatitudeLongitude
        /// with no SRID.
        /// </summary>
        public void ApplyExportDefault(int? projectSrid, string projectName, bool geographicOnly)
        {
            CoordinateSystemParameter.ApplyExportDefault(projectSrid, projectName, geographicOnly);

            AppSettings.CoordinateSystemSettings = geographicOnly
                ? new CoordinateSystemSettings(AngularCoordinateFormat, CoordinateSystemType.Projected, SpatialReferenceDirectory.Wgs84Srid, "WGS84")
                : projectSrid is > 0
                    ? new CoordinateSystemSettings(AngularCoordinateFormat, CoordinateSystemType.Projected, projectSrid, projectName)
                    : new CoordinateSystemSettings(AngularCoordinateFormat, CoordinateSystemType.LatitudeLongitude, null, null);
        }

        public bool GeographicOnly
        {
            get => CoordinateSystemParameter.GeographicOnly;
            set
            {
                // An unchanged value returns early, so no notifications are raised.
                if (CoordinateSystemParameter.GeographicOnly == value)
                    return;
                CoordinateSystemParameter.GeographicOnly = value;
                InvalidateState();
            }
        }

        public override string Description { get; }

        /// <summary>
        /// With nothing selected this falls back to CoordinateSystemPickListItem.Auto, and the
        /// system type is read from that item.
        /// </summary>
        public CoordinateSystemPickListItem SelectedCoordinateSystem => CoordinateSystemParameter.SelectedItem ?? CoordinateSystemPickListItem.Auto;
        public CoordinateSystemType DisplayCoordinateSystem => SelectedCoordinateSystem?.Type ?? CoordinateSystemType.LatitudeLongitude;
        public override string DisplayName => StringResources.Config_CoordinateReferenceSystems;

        protected ICoordinateSystemsCache CoordinateSystemsCache { get; }

        public override async Task SaveAsync()
        {
            // HasChanges reflects the registered parameters, so with nothing changed neither
            // commit nor save runs.
            if (!HasChanges)
            {
                Logger.LogDebug("No settings with changes to save");
                return;
            }

            Logger.LogDebug("Saving spatial reference configurations");
            foreach (var parameter in Parameters.Where(parameter => parameter.HasChanges))
            {
                Logger.LogDebug("Saving {ParameterDisplayName}", parameter.DisplayName);
                parameter.CommitChanges();
            }

            // Read after the commits, so the SRID and name belong to the committed selection.
            var srid = SelectedCoordinateSystem.Item.Srid;
            var csName = SelectedCoordinateSystem.Item.Name;
            Logger.LogDebug("Selected coordinate system. Srid={Srid}, Name={Name}", srid, csName);
            // An SRID of 0 stores neither SRID nor name; e.g. Srid 0 with name "Auto" saves
            // (format, type, null, null).
            AppSettings.CoordinateSystemSettings = new CoordinateSystemSettings(
                AngularCoordinateFormat,
                DisplayCoordinateSystem,
                srid == 0 ? null : (int)srid,
                srid == 0 ? null : csName);
            Logger.LogDebug("Set CoordinateSystemSettings. {DisplayCoordinateSystem}, {DisplaySrid}", AppSettings.CoordinateSystemSettings!.DisplayCoordinateSystem, AppSettings.CoordinateSystemSettings!.DisplaySrid);
            await AppSettings.Save();
            // Parameters that still report changes after the save are refreshed one by one.
            if (HasChanges)
            {
                Logger.LogDebug("Refreshing changes after save");
                foreach (var p in Parameters.Where(p => p.HasChanges))
                {
                    Logger.LogDebug("Refreshing " + p.DisplayName);
                    p.Refresh();
                }
            }
            // The raw SRID is reported, 0 included, even though the settings stored null for it.
            Application.TrackEvent("Save Spatial Settings", new Dictionary<string, string>
            {
                {"AngularCoordinateFormat", AngularCoordinateFormat.ToString()},
                {"srid", srid.ToString()},
                {"sridName", csName},
                {"DisplayCoordinateSystem", DisplayCoordinateSystem.ToString()},
            });
        }

        /// <summary>
        /// Takes Srid and Name from the pick-list item itself, where SaveAsync reads them from its
        /// Item.
        /// </summary>
        public (int Srid, string Name) SelectedSridInfo => (SelectedCoordinateSystem.Srid, SelectedCoordinateSystem.Name);

        /// <summary>
        /// Must be awaited after construction so the recently used SRIDs join the pick list's
        /// options.
        /// </summary>
        public async Task Load()
        {
            await CoordinateSystemParameter.LoadRecentSridOptions();
        }

        public CoordinateSystemPickListViewModel CreateCoordinateSystemParameter()
        {
            var viewModel = new CoordinateSystemPickListViewModel(AppSettings, CoordinateSystemsCache, Logger);
            // Registration puts it into Parameters, which SaveAsync and HasChanges go through.
            AddParameter(viewModel);
            return viewModel;
        }

        private PickListParameterViewModel CreateCoordinateDisplayFormatParameter()
        {
            // One option per enum value. The saved format is selected, and the first option is
            // used when there are no settings or no option matches.
            var options = Enum.GetValues(typeof(GeographicPositionFormat)).Cast<GeographicPositionFormat>()
                .Select(f => new PickListItem<GeographicPositionFormat>(f, PositionFormats.ToDisplayName(f))).ToList();
            var selectedItem = options.FirstOrDefault(o => o.Item == AppSettings.CoordinateSystemSettings?.AngularCoordinateFormat)
                               ?? options.First();
            var viewModel = FromConfigurationParameter(new PickListConfigurationParameter(selectedItem, options)
            {
                DisplayName = StringResources.CoordinateDisplayFormat,
                Description = StringResources.AngularCoordinateFormatDescription
            }) as PickListParameterViewModel;
            AddParameter(viewModel);
            return viewModel;
        }

        private void OnCoordinateSystemChanged(object sender, EventArgs e)
        {
            InvalidateState();
        }

        /// <summary>
        /// The choice changed: the values derived from it are raised again and the angle format's
        /// visibility follows the chosen system.
        /// </summary>
        private void InvalidateState()
        {
            OnPropertyChanged(nameof(SelectedCoordinateSystem));
            OnPropertyChanged(nameof(DisplayCoordinateSystem));
            OnPropertyChanged(nameof(SelectedSridInfo));
            OnPropertyChanged(nameof(AngularCoordinateFormat));
            // Not awaited: the four notifications go out first and visibility follows whenever the
            // lookup finishes; Logger is handed over with the task.
            InvalidateAngularCoordinateParameterVisibility().SafeFireAndForget(Logger);
        }

        /// <summary>
        /// A combo box of SRID entries (WGS84 to begin with) whose search button opens the spatial
        /// reference search; the callback gets the search message once the search closes.
        /// </summary>
        public static ComboBoxParameterViewModel CreateSridParameter(Func<SpatialReferenceSearchMessage, Task> onSearchClosed)
        {
            // The list starts with just the WGS84 entry, formatted by ToSridListItem.
            var parameter = new ComboBoxConfigurationParameter(StringResources.ColumnHeader_Srid, new List<string> { ToSridListItem(SpatialReferenceDirectory.Wgs84Srid, "WGS84") })
            {
                ButtonParts = new List<ButtonPart>
                {
                    new ButtonPart
                    {
                        Purpose = ButtonPartPurpose.FindRecord,
                        AsyncCommandCallback = async () =>
                        {
                            var message = new SpatialReferenceSearchMessage();
                            // The callback is registered before Show, so it runs when the search
                            // screen hides.
                            message.AfterHidden(onSearchClosed);
                            await message.Show();
                        }
                    }
                }
            };
            return new ComboBoxParameterViewModel(parameter);
        }

        /// <summary>
        /// The text of an SRID entry in a combo box, "srid: name", e.g. "4326: WGS84".
        /// </summary>
        public static string ToSridListItem(long srid, string name) => $"{srid}: {name}";

        /// <summary>
        /// The SRID and name of an entry made by ToSridListItem. Empty text gives (0, null); text
        /// that does not start with an SRID gives 0 and the whole text as the name.
        /// </summary>
        public static (int srid, string sridName) ParseSridListItem(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return (0, null);

            // Only the first colon counts, and it must have at least one character before it.
            // "4326: WGS84" gives (4326, "WGS84"), ": WGS84" gives (0, ": WGS84"), and "abc: x"
            // gives (0, "abc: x").
            var separator = value.IndexOf(':');
            if (separator > 0 && int.TryParse(value.Substring(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out var srid))
                return (srid, value.Substring(separator + 1).Trim());

            return (0, value.Trim());
        }

        /// <summary>
        /// Adds the three most recently used SRIDs (after the optional filter) to the combo box
        /// entries, behind those it already has. With settings that hold a display SRID, that one
        /// leads and becomes the value. A failure is logged and leaves the entries as they were.
        /// </summary>
        public static async Task TryLoadRecentSridOptions(ComboBoxParameterViewModel sridComboBox, ICoordinateSystemsCache csCache, ILogger logger, IAppSettings? settings = null, Func<IEnumerable<IRecentSridInfo>, Task<IEnumerable<IRecentSridInfo>>>? sridFilter = null)
        {
            logger.LogDebug("Fetching recently used SRID values");

            try
            {
                // Asks for at most three entries; a null result returns and leaves the combo box
                // untouched.
                var recentSrids = await csCache.GetRecent(3);
                if (recentSrids is null)
                    return;

                if (sridFilter is not null)
                    recentSrids = await sridFilter(recentSrids);

                // Entries without a name read "unspecified", e.g. "3857: unspecified".
                var newItems = recentSrids.Select(r => ToSridListItem(r.Srid, r.Name ?? "unspecified")).ToList();

                if (settings?.CoordinateSystemSettings?.DisplaySrid is > 0)
                {
                    // Built with the same formatter as the recent entries, so Remove drops an
                    // identical recent entry and the saved SRID is not listed twice.
                    var selected = ToSridListItem(settings.CoordinateSystemSettings.DisplaySrid.Value, settings.CoordinateSystemSettings.DisplaySridName);
                    newItems.Remove(selected);
                    newItems.Insert(0, selected);
                    sridComboBox.Value = selected;
                }

                // Existing entries keep their place in front, and new ones are appended only when
                // absent. The saved SRID therefore leads only among the new entries, and one
                // already present stays where it was.
                var allItems = (sridComboBox.SelectableItems ?? new List<string>()).ToList();
                allItems.AddRange(newItems.Where(i => !allItems.Contains(i)));
                sridComboBox.Parameter.UpdateSelectableItems(allItems);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to get recently used SRIDs");
            }
        }
    }
}
