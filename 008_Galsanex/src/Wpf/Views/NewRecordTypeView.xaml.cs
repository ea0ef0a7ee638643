/*
 * Code-behind for the record-type creation view, linked to NewRecordTypeViewModel by AutoView,
 * plus an icon value converter. The constructor clears the theme name and swaps one color picker
 * palette for a fixed set of ten colors. FormName gets focus when the text box loads. Pressing Z
 * turns on advanced icon options in the view model and advanced form features on
 * TemplateDesignerViewModel, and records an analytics event. FormIconConverter turns ints and
 * numeric strings into int icon values. Its ConvertBack also accepts a single character and uses
 * that character's code point.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.Wpf.Properties;
using Color = System.Windows.Media.Color;
using ILogger = LorroMex.Logging.ILogger;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for NewRecordTypeView.xaml
    /// </summary>
    [AutoView(typeof(NewRecordTypeViewModel))]
    public partial class NewRecordTypeView : UserControl
    {
        public NewRecordTypeView()
        {
            InitializeComponent();

            // Ensure that the theme is not "AutoDetect"
            ApplicationThemeHelper.ApplicationThemeName = null;

            // Replace the default palette with the material colors
            var defaultPalette = ColorPicker.Palettes[2];
            ColorPicker.Palettes.Remove(defaultPalette);
            ColorPicker.Palettes.Add(new CustomPalette("Material Colors", new List<Color> { Color.FromRgb(0xF4, 0x43, 0x36), Color.FromRgb(0xE9, 0x1E, 0x63), Color.FromRgb(0x9C, 0x27, 0xB0), Color.FromRgb(0x21, 0x96, 0xF3), Color.FromRgb(0x00, 0xBC, 0xD4), Color.FromRgb(0x00, 0x96, 0x88), Color.FromRgb(0x4C, 0xAF, 0x50), Color.FromRgb(0xFF, 0xC1, 0x07), Color.FromRgb(0xFF, 0x98, 0x00), Color.FromRgb(0x79, 0x55, 0x48) }));
        }

        private void OnTextBoxLoad(object sender, RoutedEventArgs e)
        {
            FormName.Focus();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The event is never marked handled, so the Z key still reaches the focused child
            // control after this runs.
            base.OnPreviewKeyDown(e);

            // Only the key is compared, not the modifiers. Because this is the tunneling preview
            // event, typing Z into any child text box, the name box included, also triggers it.
            if (e.Key != Key.Z) return;

            if (DataContext is NewRecordTypeViewModel newRecordTypeViewModel)
            {
                newRecordTypeViewModel.ShowAdvancedIconOptions = true;
            }

            // This is set through the type rather than an instance, and nothing here resets it.
            // The analytics event is sent on every Z press.
            TemplateDesignerViewModel.AllowAdvancedFormFeatures = true;
            AnalyticsWrapper.TrackEvent("Advanced Features");
        }
    }

    public class FormIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int i)
            {
                return i;
            }

            if (value is string s)
            {
                // Decimal parsing runs first, so "10" becomes 10, not 16. Only strings that fail
                // decimal parsing, such as "E001", are read as hex (0xE001 = 57345).
                if (int.TryParse(s, out var i1))
                {
                    return i1;
                }

                if (int.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentUICulture, out var i2))
                {
                    return i2;
                }
            }

            // Non-numeric strings, null and other types come back unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An int coming back is not handled here and falls through to the final return
            // unchanged.
            if (value is string s)
            {
                if (int.TryParse(s, out var i1))
                {
                    return i1;
                }

                if (int.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentUICulture, out var i2))
                {
                    return i2;
                }

                try
                {
                    // As a last resort, the code point of the first character is used, so "A"
                    // gives 65 and a surrogate pair gives the full code point. An empty string or
                    // a lone surrogate throws; the exception is swallowed and the original string
                    // is returned.
                    return char.ConvertToUtf32(s, 0);
                }
                catch (Exception)
                {
                    // Ignore 
                }
            }

            return value;
        }
    }
}
