/*
 * Drives the hosted app's settings pages to check numeric entries and the coordinate-system
 * choice, borrowing OpenSettings, Find and Elements from SettingsChoicesTests for navigation and
 * element lookup. The value tests open a page, find an EntryView by its parameter view model's
 * display name, and type into it through Type (focus on, text set, focus off, on the main thread).
 * They then save and wait for the live AppSettings to hold the value; a fresh AppSettings built on
 * the same Locations confirms it was persisted. Finally blocks restore the old value, save it and
 * return home, so later tests in the shared collection start from the same state.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Configuration.Parameters;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;
using static Galsanex.Tests.Host.SettingsChoicesTests;

namespace Galsanex.Tests.Host;

/// <summary>
/// A number typed into a setting's numeric entry reaches the setting (location settings'
/// antenna height, Preferences' map geometry limit); the coordinate-system choice's Other opens the search on every tap.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class SettingsNumericEntryTests(HostedAppFixture app)
{
    /// <summary>
    /// The helper is built on this test's fixture, so its navigation and waits act on the same
    /// hosted app.
    /// </summary>
    private readonly SettingsChoicesTests _settings = new(app);

    [Fact]
    public async Task Antenna_height_typed_is_saved_and_kept_after_a_restart_and_letters_go_back_to_the_last_number()
    {
        var settings = app.Hosted.Services.AppSettings;
        var old = settings.AntennaHeight;
        var page = await _settings.OpenSettings<LocationSourceSettingsViewModel>(StringResources.LocationSettings);
        try
        {
            // The match needs both a created Entry and a DecimalParameterViewModel titled as the
            // antenna height; Find keeps retrying until the page has built such an entry.
            var entry = await _settings.Find<EntryView>(page, e => e.Entry != null && e.BindingContext is DecimalParameterViewModel { DisplayName: var name } && name == StringResources.AntennaHeight, "the antenna height");
            await Type(entry, "1.85");
            // Letters typed after a valid number are expected to be refused, leaving the text at
            // "1.85", so the value saved below is the number typed first.
            await Type(entry, "abc");
            Assert.Equal("1.85", entry.Text);

            await app.Tap(page.FindByName<IconButton>("SaveBtn"));
            // The save is awaited through the live settings object before a new AppSettings reads
            // it, so the restarted read sees what was written.
            await app.WaitUntil(() => settings.AntennaHeight == 1.85, "the antenna height saved");
            Assert.Equal(1.85, new Galsanex.AppSettings(app.Hosted.Services.Locations).AntennaHeight);
        }
        finally
        {
            // Restoring and saving the earlier value keeps later tests in the collection from
            // seeing 1.85.
            settings.AntennaHeight = old;
            await settings.Save();
            await app.BackToHome();
        }
    }

    /// <summary>
    /// The integer entry (the template a receiver's numeric settings take; the host's Hemisphere stand-in lists none on
    /// its page): Preferences' map geometry limit.
    /// </summary>
    [Fact]
    public async Task The_map_geometry_limit_typed_in_Preferences_is_saved()
    {
        var settings = app.Hosted.Services.AppSettings;
        var old = settings.MapGeometryLimit;
        var page = await _settings.OpenSettings<ApplicationPreferencesViewModel>(StringResources.SettingsMenu_Preferences);
        try
        {
            // Integer settings bind a NumericParameterViewModel rather than the decimal one, so
            // this pattern differs from the antenna height lookup.
            var entry = await _settings.Find<EntryView>(page, e => e.Entry != null && e.BindingContext is NumericParameterViewModel { DisplayName: var name } && name == StringResources.MapPreferences_GeometryLimitTitle, "the geometry limit");
            await Type(entry, "1500");
            await app.Tap(page.FindByName<IconButton>("SaveBtn"));
            await app.WaitUntil(() => settings.MapGeometryLimit == 1500, "the geometry limit saved");
            // Saving returns to the settings menu; waiting for it keeps BackToHome in finally from
            // racing that navigation.
            await app.WaitForScreen<SettingsMenuViewModel>();
        }
        finally
        {
            settings.MapGeometryLimit = old;
            await settings.Save();
            await app.BackToHome();
        }
    }

    /// <summary>
    /// The integer geometry limit entry's maximum (2000), lowered to a fraction, is rounded down, and raised back it
    /// is 2000 again.
    /// </summary>
    [Fact]
    public async Task The_integer_entry_s_maximum_lowered_is_rounded_down_and_raised_again_is_raised()
    {
        var page = await _settings.OpenSettings<ApplicationPreferencesViewModel>(StringResources.SettingsMenu_Preferences);
        try
        {
            var entry = await _settings.Find<EntryView>(page, e => e.Entry != null && e.BindingContext is NumericParameterViewModel { DisplayName: var name } && name == StringResources.MapPreferences_GeometryLimitTitle, "the geometry limit");
            // Both maximum changes run on the main thread because they touch a bindable control.
            var (lowered, raised) = await app.OnMainThread(() =>
            {
                // With a maximum of 1500.5 the entry is expected to read back 1500, rounded down
                // to an integer; setting 2000 afterwards should read back 2000.
                NumericEntry.SetMaximumValue(entry, 1500.5);
                var lowered = NumericEntry.GetMaximumValue(entry);
                NumericEntry.SetMaximumValue(entry, 2000);
                return Task.FromResult((lowered, NumericEntry.GetMaximumValue(entry)));
            });

            Assert.Equal(1500, lowered);
            Assert.Equal(2000, raised);
        }
        finally
        {
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task The_coordinate_system_s_Other_opens_the_search_on_each_of_ten_taps_and_a_search_closed_unpicked_keeps_the_choice()
    {
        var page = await _settings.OpenSettings<LocationSourceSettingsViewModel>(StringResources.LocationSettings);
        try
        {
            await app.Tap(await _settings.Find<ContentButton>(page, b => b.BindingContext is SpatialReferencePageItem, "the coordinate system's entry"));
            // Looked up only after the entry's tap, since the choice list appears once the
            // coordinate system's entry is open.
            var pickList = await _settings.Find<PickListSelector>(page, p => (p.ItemsSource as IEnumerable)?.OfType<object>().Contains(CoordinateSystemPickListItem.Other) == true, "the coordinate system's choice");
            // Every round must end with this same choice, because each search is closed without
            // picking anything.
            var before = pickList.SelectedItem;
            for (var tap = 0; tap < 10; tap++)
            {
                // The shown choice tapped: the list's pop-up; its Other row tapped (what the row's tap runs).
                await app.Tap(Elements(pickList).OfType<ContentButton>().Single());
                var list = await app.WaitForScreen<PickListViewModel>();
                await app.OnMainThread(() =>
                {
                    // Executing the selector's command runs what a tap on the Other row runs,
                    // without needing the row rendered.
                    list.Selector.SelectItemCommand.Execute(CoordinateSystemPickListItem.Other);
                    return Task.CompletedTask;
                });
                // The search screen is given up to ten seconds to open.
                await app.WaitForScreen<SpatialReferenceSearchViewModel>(TimeSpan.FromSeconds(10));
                await app.Back();
                // A round passes only when the choice is unchanged and the settings page is again
                // on top of the navigation stack; a failure names its round, e.g. "tap 3: the
                // choice kept".
                await app.WaitUntil(() => Equals(pickList.SelectedItem, before) && app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last() == page, $"tap {tap + 1}: the choice kept");
            }
        }
        finally
        {
            await app.BackToHome();
        }
    }

    /// <summary>Text typed into the entry as a user does: the entry focused, the text typed, the entry left (IsFocused set as the renderer sets it).</summary>
    private Task Type(EntryView entry, string text) => app.OnMainThread(() =>
    {
        // The controller interface gives SetValueFromRenderer, needed because IsFocused cannot be
        // set directly from outside a renderer.
        var input = (IVisualElementController)entry.Entry;
        input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
        // The text is set while focused and focus is dropped afterwards, so whatever the entry
        // does on being left runs with the new text in place.
        entry.Entry.Text = text;
        input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        return Task.CompletedTask;
    });
}
