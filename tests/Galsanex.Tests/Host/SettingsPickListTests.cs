using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Configuration.Parameters;
using Galsanex.Views.Controls;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xunit;
using PickListItem = GARRINIX.Devices.Configurations.PickListItem;

namespace Galsanex.Tests.Host;

/// <summary>The settings rows' pick lists show the choices' names; the receiver page shows its current rate; a receiver's Reset shows its title and resets.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class SettingsPickListTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_settings_pick_list_s_rows_and_its_shown_choice_read_the_choices_names()
    {
        var settings = app.Hosted.Services.AppSettings;
        var oldText = settings.LocationHudText;
        var settings56 = new SettingsChoicesTests(app);
        var page = await settings56.OpenSettings<LocationSourceSettingsViewModel>(StringResources.LocationSettings);
        try
        {
            // The location status text's pick list, tapped: its pop-up's rows, each as the list's cell shows it.
            var pickList = await settings56.Find<PickListSelector>(page, p => (p.ItemsSource as IEnumerable)?.OfType<PickListItem>().Any(i => Equals(i.Item, LocationHUDText.Coordinates)) == true, "the status text's pick list");
            var items = ((IEnumerable)pickList.ItemsSource).OfType<PickListItem>().ToList();
            await app.Tap(SettingsChoicesTests.Elements(pickList).OfType<ContentButton>().Single());
            await app.WaitForScreen<PickListViewModel>();
            var list = ((PickListPage)await app.TopPage()).FindByName<CollectionView>("PickListCollectionView");
            var rows = await app.OnMainThread(() => Task.FromResult(items.Select(item =>
            {
                var row = (View)list.ItemTemplate.CreateContent();
                list.AddLogicalChild(row);
                row.BindingContext = item;
                return row;
            }).ToList()));
            // Read on the main thread, after the rebuild each row's template posted there as it was set.
            var shown = await app.OnMainThread(() => Task.FromResult(rows.Select(r => string.Concat(SettingsChoicesTests.Elements(r).OfType<Label>().Select(l => l.Text))).ToList()));
            Assert.Equal(items.Select(i => i.DisplayName), shown);

            // Coordinates' row tapped: the pick list shows it as its choice.
            var coordinates = items.Single(i => Equals(i.Item, LocationHUDText.Coordinates));
            await app.TapTouch(rows[items.IndexOf(coordinates)]);
            await app.WaitUntil(() => SettingsChoicesTests.Elements(pickList).OfType<Label>().Any(l => l.Text == coordinates.DisplayName), $"{coordinates.DisplayName} shown as the choice");
            await app.Tap(page.FindByName<IconButton>("SaveBtn"));
            await app.WaitUntil(() => settings.LocationHudText == LocationHUDText.Coordinates, "the settings saved");
        }
        finally
        {
            settings.LocationHudText = oldText;
            await settings.Save();
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task The_receiver_page_shows_its_rate_and_its_Reset_shows_its_title_and_a_tap_sends_the_reset_to_the_receiver()
    {
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var gnss = await app.ConnectReceiver();
        var device = app.Receiver.Device;
        app.Hosted.Services.AnswerPrompt = () => GARRINIX.Properties.Resources.SoftReset;
        try
        {
            // The GNSS screen's settings, the receiver's entry; its page's Reset.
            await app.OnMainThread(() => gnss.NavigateToAdditionalSettingsCommand.ExecuteAsync(null));
            await app.WaitForScreen<LocationSourceSettingsViewModel>();
            var page = await app.TopPage();
            var settings56 = new SettingsChoicesTests(app);
            await app.Tap(await settings56.Find<ContentButton>(page, b => b.BindingContext is GnssReceiverConfigurationsPageItem, "the receiver's entry"));
            // The rate's pick list shows the receiver's current rate, read from it as the page opens.
            var rate = await settings56.Find<PickListSelector>(page, p => (p.ItemsSource as IEnumerable)?.OfType<PickListItem>().Any(i => i.Item is GARRINIX.Devices.ReceiverUpdateRates) == true, "the rate's pick list");
            var one = ((IEnumerable)rate.ItemsSource).OfType<PickListItem>().Single(i => Equals(i.Item, GARRINIX.Devices.ReceiverUpdateRates.One));
            await app.WaitUntil(() => SettingsChoicesTests.Elements(rate).OfType<Label>().Any(l => l.Text == one.DisplayName), $"{one.DisplayName} shown as the receiver's rate");
            var reset = await settings56.Find<LabelButton>(page, b => b.BindingContext is ButtonParameterViewModel, "the receiver's Reset");
            Assert.Contains(GARRINIX.Properties.Resources.ResetReceiver, SettingsChoicesTests.Elements(reset).OfType<Label>().Select(l => l.Text));

            // Tapped, Soft Reset chosen in its prompt: the receiver gets the reset, then the defaults saved.
            var sent = device.Commands.Count;
            await app.Tap(reset);
            await app.WaitUntil(() => device.Commands.ToArray().Skip(sent).SkipWhile(c => c != "$JRESET,ALL").Contains("$JSAVE"), "the reset and the saved defaults at the receiver", System.TimeSpan.FromMinutes(1));
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
            await app.BackToHome();
        }
    }
}
