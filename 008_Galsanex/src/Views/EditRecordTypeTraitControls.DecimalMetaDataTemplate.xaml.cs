/*
 * Builds the row template for a decimal field: a numeric text entry bound to the item's Header and
 * Value, followed by two round icon buttons bound to its IncrementCommand and DecrementCommand.
 * Binding paths are relative to each templated item's binding context, and the entry's size
 * changes are routed to the class's OnDecimalFieldSizeChanged handler.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.Views.Controls;
using Galsanex.Views.Effects;
using Galsanex.Storage.Model.MetaData;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views {
    /// <summary>
    ///   Interaction logic for EditRecordTypeTraitControls.xaml.
    /// </summary>
    public partial class EditRecordTypeTraitControls: ContentView {
        /// <summary>
        ///   Creates the template that shows a decimal field with buttons to step its value up and down.
        /// </summary>
        private DataTemplate CreateDecimalMetaDataTemplate() {
            // The factory lambda runs once per templated item, so every item gets its own entry,
            // buttons and event subscription.
            return new DataTemplate(() => {
                var entry = new EntryView {
                    Margin = new Thickness(0, 10),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                // Requests a number input scope through the keyboard effect so the soft keyboard
                // offers digits.
                entry.SetValue(KeyboardEffect.InputScopeProperty, (InputScope?)InputScope.Number);
                entry.SetValue(EntryView.FontSizeProperty, 16d);
                entry.SetBinding(EntryView.PlaceholderProperty, nameof(DecimalMetaDataControl.Header));
                // Every entry created by the template subscribes to the same shared handler.
                entry.SizeChanged += OnDecimalFieldSizeChanged;
                // The text is two-way tied to Value by the binding, so typing and the step
                // commands both act on it.
                entry.SetBinding(EntryView.TextProperty, nameof(DecimalMetaDataControl.Value));

                var incrementButton = new IconButton {
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 40
                };
                incrementButton.SetBinding(TouchButton.CommandProperty, nameof(DecimalMetaDataControl.IncrementCommand));
                // A radius of 20 is half the 40-unit width and height, which makes the button a
                // circle.
                incrementButton.SetValue(TouchButton.CornerRadiusProperty, 20d);
                incrementButton.SetValue(IconButton.IconProperty, AppIcon.Plus);

                var decrementButton = new IconButton {
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 40
                };
                decrementButton.SetBinding(TouchButton.CommandProperty, nameof(DecimalMetaDataControl.DecrementCommand));
                decrementButton.SetValue(TouchButton.CornerRadiusProperty, 20d);
                decrementButton.SetValue(IconButton.IconProperty, AppIcon.Minus);

                // The entry fills the remaining width, with the plus button followed by the minus
                // button on its right.
                return new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Children = { entry, incrementButton, decrementButton }
                };
            });
        }
    }
}
