using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Gis.Units;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.Views.Controls;
using Galsanex.Views.Map;
using GARRINIX.Devices;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;
using PickListItem = GARRINIX.Devices.Configurations.PickListItem;
using UnitSystem = DorneBex.Core.Units.UnitSystem;

namespace Galsanex.Tests.Host;

/// <summary>
/// The settings' choices and check boxes on the pages' own controls (the parameters' pick lists and
/// check boxes): Preferences, the location settings, the coordinate-system choice and a receiver setting.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class SettingsChoicesTests(HostedAppFixture app)
{
    [Fact]
    public async Task Preferences_units_and_a_map_button_are_saved_kept_after_a_restart_and_Measure_shows_the_unit()
    {
        var settings = app.Hosted.Services.AppSettings;
        var (oldSystem, oldUnits, oldMap) = (settings.UnitSystem, settings.UnitPreference, settings.MapCustomizationOptions);
        var page = await OpenSettings<ApplicationPreferencesViewModel>(StringResources.SettingsMenu_Preferences);
        try
        {
            // Unit system Imperial, then Yards among the distance units it offers; the zoom buttons' box toggled; Save.
            await Pick(page, i => Equals(i.Item, UnitSystem.Imperial));
            await Pick(page, i => Equals(i.Item, UnitPreferenceDistance.Yard));
            var zoom = await Toggle(page, StringResources.MapPreferences_ShowZoomButtonsTitle);
            await app.Tap(page.FindByName<IconButton>("SaveBtn"));
            await app.WaitForScreen<SettingsMenuViewModel>();

            // A restarted app reads its settings anew from what was saved.
            var restarted = new Galsanex.AppSettings(app.Hosted.Services.Locations);
            Assert.Equal(UnitSystem.Imperial, restarted.UnitSystem);
            Assert.Equal(UnitPreferenceDistance.Yard, restarted.UnitPreference.UnitPreferenceDistance);
            Assert.Equal(zoom, restarted.MapCustomizationOptions.ShowZoomButton);

            // A new project's map: Measure > Distance over two taps shows yards.
            await new RecordFormTests(app).OpenNewBasicProject("56 yards");
            var tab = (await app.TopPage()).FindByName<DataTemplateView>("TabContent");
            await app.WaitUntil(() => tab.Content is WorkspaceMapView, "the map tab's view");
            var measure = Elements(tab.Content).OfType<MeasureView>().Single();
            await app.Tap(Elements(tab.Content).OfType<Button>().Single(b => b.Text == "Measure"));
            await app.WaitUntil(() => Elements(measure).OfType<Button>().Any(b => b.Text == "Distance" && b.IsVisible), "the measure tools");
            await app.Tap(Elements(measure).OfType<Button>().Single(b => b.Text == "Distance"));
            var map = (Xamarin.Forms.Maps.Map)Elements(tab.Content).OfType<SmartMap>().Single();
            await app.OnMainThread(() =>
            {
                map.SendMapClicked(new Position(-33.85, 151.20));
                map.SendMapClicked(new Position(-33.86, 151.21));
                return Task.CompletedTask;
            });
            await app.WaitUntil(() => Elements(measure).OfType<Label>().First().Text?.EndsWith(" yd") == true, "the distance in yards");
        }
        finally
        {
            (settings.UnitSystem, settings.UnitPreference, settings.MapCustomizationOptions) = (oldSystem, oldUnits, oldMap);
            await settings.Save();
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task Location_settings_save_a_choice_and_a_check_box_and_the_coordinate_system_s_Other_opens_the_search()
    {
        var settings = app.Hosted.Services.AppSettings;
        var (oldText, oldForeground) = (settings.LocationHudText, settings.KeepAppInForeground);
        var page = await OpenSettings<LocationSourceSettingsViewModel>(StringResources.LocationSettings);
        try
        {
            // The location status text shows coordinates; the keep-GPS-active box toggled; Save.
            await Pick(page, i => Equals(i.Item, LocationHUDText.Coordinates));
            var keep = await Toggle(page, StringResources.AndroidForeground_KeepGpsActiveTitle);
            await app.Tap(page.FindByName<IconButton>("SaveBtn"));
            await app.WaitUntil(() => settings.KeepAppInForeground == keep, "the settings saved");
            var restarted = new Galsanex.AppSettings(app.Hosted.Services.Locations);
            Assert.Equal(LocationHUDText.Coordinates, restarted.LocationHudText);
            Assert.Equal(keep, restarted.KeepAppInForeground);

            // The coordinate system's entry, then Other among its choices: the system search.
            await app.Tap(Elements(page).OfType<ContentButton>().Single(b => b.BindingContext is SpatialReferencePageItem));
            await Pick(page, i => Equals(i, CoordinateSystemPickListItem.Other));
            await app.WaitForScreen<SpatialReferenceSearchViewModel>();
            await app.Back();
        }
        finally
        {
            (settings.LocationHudText, settings.KeepAppInForeground) = (oldText, oldForeground);
            await settings.Save();
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task A_receiver_s_update_rate_picked_on_its_page_is_sent_to_the_receiver()
    {
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var gnss = await app.ConnectReceiver();
        var device = app.Receiver.Device;
        try
        {
            // The GNSS screen's settings, the receiver's entry; 5 Hz picked on its page, Save.
            await app.OnMainThread(() => gnss.NavigateToAdditionalSettingsCommand.ExecuteAsync(null));
            await app.WaitForScreen<LocationSourceSettingsViewModel>();
            var page = await app.TopPage();
            ContentButton? entry = null;
            await app.WaitUntil(() => (entry = Elements(page).OfType<ContentButton>().SingleOrDefault(b => b.BindingContext is GnssReceiverConfigurationsPageItem)) != null, "the receiver's entry");
            await app.Tap(entry!);
            await Pick(page, i => Equals(i.Item, ReceiverUpdateRates.Five));
            await app.Tap(page.FindByName<IconButton>("SaveBtn"));
            await app.WaitUntil(() => device.Commands.Any(c => c.StartsWith("$JASC,GPGGA,5")), "the rate command at the receiver");
        }
        finally
        {
            device.Settings["JASC,GPGGA"] = "GPGGA,1";
        }
    }

    /// <summary>The settings menu's entry (as PreferencesAndAccountTests opens it); its page.</summary>
    internal async Task<Page> OpenSettings<TViewModel>(string entry) where TViewModel : class
    {
        await app.BackToHome();
        await app.OnMainThread(() => new SettingsMenuMessage().Show());
        var menu = await app.WaitForScreen<SettingsMenuViewModel>();
        await app.OnMainThread(() =>
        {
            menu.Menu!.Single(i => i.Text == entry).SelectCommand.Execute(null);
            return Task.CompletedTask;
        });
        await app.WaitForScreen<TViewModel>();
        return await app.TopPage();
    }

    /// <summary>The pick list offering an item <paramref name="which"/> takes, that item picked as the list's pop-up sets it.</summary>
    internal async Task Pick(Page page, Func<PickListItem, bool> which)
    {
        PickListItem? item = null;
        var pickList = await Find<PickListSelector>(page, p => (item = (p.ItemsSource as IEnumerable)?.OfType<PickListItem>().FirstOrDefault(which)) != null, "the pick list");
        await app.OnMainThread(() => Task.FromResult(pickList.SelectedItem = item));
    }

    /// <summary>The check box named <paramref name="name"/>, toggled as a tap does; its new state.</summary>
    private async Task<bool> Toggle(Page page, string name)
    {
        var box = await Find<CheckBoxView>(page, c => (c.Content as Label)?.Text?.TrimEnd('*') == name, name);
        return await app.OnMainThread(() => Task.FromResult((box.IsChecked = box.IsChecked != true).Value));
    }

    internal async Task<T> Find<T>(Page page, Func<T, bool> which, string what) where T : Element
    {
        T? found = null;
        await app.WaitUntil(() => (found = Elements(page).OfType<T>().FirstOrDefault(which)) != null, what);
        return found!;
    }

    /// <summary>The elements under <paramref name="element"/>, with what each DataTemplateView shows (a logical child only once its theme gives it a template).</summary>
    internal static IEnumerable<Element> Elements(Element element) =>
        MenuSheetsAndScreensTests.Descendants(element).Prepend(element)
            .SelectMany(e => e is DataTemplateView { Content: { } content } ? Elements(content).Prepend(e) : [e]).Distinct();
}
