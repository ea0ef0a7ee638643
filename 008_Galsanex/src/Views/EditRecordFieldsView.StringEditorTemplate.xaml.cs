/*
 * Builds the visual tree for editing one text field: an Editor bound to DisplayValue sits inside a
 * theme-coloured Frame, with a help label under it, and the stack is handed to a
 * TraitDataInputContentControl. Light and dark colours come from application resources.
 */
using System.Collections.Generic;
using Galsanex.Views.Controls;
using Galsanex.Views.Effects;
using Xamarin.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private sealed partial class StringEditorTemplate
        {
            internal object LoadDataTemplate()
            {
                Editor editor = new Editor();
                editor.SetValue(MaterialEntryEffect.IsEnabledProperty, true);
                // The editor grows in height as its text changes instead of keeping a fixed size.
                editor.AutoSize = EditorAutoSizeOption.TextChanges;
                editor.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                    FindColor("LightEntryBackgroundColor"),
                    FindColor("DarkEntryBackgroundColor"));
                // Paths are resolved against the BindingContext, so the editor reads DisplayValue
                // while the label reads ShowDescription and Description through Parent.
                editor.SetBinding(Editor.TextProperty, "DisplayValue");

                Frame frame = new Frame();
                frame.SetAppThemeColor(Frame.BorderColorProperty,
                    FindColor("LightEntryBorderColor"),
                    FindColor("DarkEntryBorderColor"));
                // Zero padding lets the editor fill the frame edge to edge.
                frame.Padding = new Thickness(0.0);
                frame.Content = editor;

                Label label = new Label();
                label.SetBinding(VisualElement.IsVisibleProperty, "Parent.ShowDescription");
                label.SetBinding(Label.TextProperty, "Parent.Description");
                label.StyleClass = new List<string> { "HelpTextLabel" };
                label.Margin = new Thickness(12.0, 2.0, 0.0, 0.0);

                StackLayout stackLayout = new StackLayout();
                // No spacing, so the label's 12-left, 2-top margin alone sets its gap below the
                // frame.
                stackLayout.Spacing = 0.0;
                stackLayout.Children.Add(frame);
                stackLayout.Children.Add(label);

                TraitDataInputContentControl traitDataInputContentControl = new TraitDataInputContentControl();
                traitDataInputContentControl.SetValue(TraitDataInputContentControl.InputControlProperty, stackLayout);
                return traitDataInputContentControl;
            }

            private static Color FindColor(string key)
            {
                // The indexer throws when the key is absent, and the cast throws when the resource
                // is not a Color.
                return (Color)Application.Current.Resources[key];
            }
        }
    }
}
