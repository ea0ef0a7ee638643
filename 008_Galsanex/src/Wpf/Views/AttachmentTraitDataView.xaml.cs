/*
 * Shows a single attachment and adjusts sizes and margins in code when ViewStyle is Small or
 * Micro. A click first raises PreviewClick. If no subscriber marks the event handled, a context
 * menu is built once on the clicked element from its IAttachmentRenderer data context and then
 * opened. The menu's commands come from the renderer, except Save As, which runs Save to ask for a
 * target path and downloads the attachment there through the renderer's DownloadCommand.
 */
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.TraitDataValues; using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Wpf.Properties;
using DevExpress.Mvvm;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using Galsanex.Wpf.Views.MapViews;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// A view for attachments.
    /// </summary>
    public partial class AttachmentTraitDataView : UserControl
    {
        /// <summary>
        /// Raised before the menu is shown. A handler that sets Handled on the arguments stops the
        /// menu from opening.
        /// </summary>
        public event EventHandler<RoutedEventArgs> PreviewClick;

        /// <summary>
        /// <see cref="AttachmentTraitDataView"/>'s dependency property for <see cref="ViewStyle"/>.
        /// </summary>
        public static readonly DependencyProperty ViewStyleProperty = DependencyProperty.Register(
            "ViewStyle", 
            typeof(AttachmentViewStyle), 
            typeof(AttachmentTraitDataView), 
            new PropertyMetadata(AttachmentViewStyle.Normal, OnDependencyPropertyChanged));

        /// <summary>
        /// Gets or sets an <see cref="AttachmentViewStyle"/> indicating the style of the attachment box.
        /// </summary>
        public AttachmentViewStyle ViewStyle
        {
            // Reads and writes go through the dependency property, so XAML bindings, styles and
            // the change callback all see the same value.
            get => (AttachmentViewStyle)GetValue(ViewStyleProperty);
            set => SetValue(ViewStyleProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AttachmentTraitDataView"/> class.
        /// </summary>
        public AttachmentTraitDataView()
        {
            InitializeComponent();
        }


        /// <summary>
        /// PropertyMetadata calls this static callback for every instance. It casts d back to the
        /// control and forwards the change so the style can be applied to that control's named
        /// elements.
        /// </summary>
        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AttachmentTraitDataView)d).OnDependencyPropertyChanged(e);
        }

        private void OnDependencyPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property.Equals(ViewStyleProperty))
            {
                // Small keeps a one-pixel border, a visible 12-pixel link icon, and 100-pixel
                // limits on the image and caption. Micro below removes the border, padding and
                // icon, caps the image at 75 and the caption at 70, and uses a smaller font.
                if (ViewStyle == AttachmentViewStyle.Small)
                {
                    AttachmentBorder.Padding = new Thickness(10);
                    AttachmentBorder.BorderThickness = new Thickness(1);
                    LinkIcon.Visibility = Visibility.Visible;
                    LinkIcon.Height = 12;
                    StackPanel.Margin = new Thickness(0,-8,0,0);
                    Image.MaxHeight = 100;
                    Image.MaxWidth = 100;
                    Image.Margin = new Thickness(6);
                    Image.Stretch = System.Windows.Media.Stretch.Uniform;        
                    SubText.TextWrapping = TextWrapping.Wrap;
                    SubText.Margin = new Thickness(1);
                    SubText.MaxWidth = 100;
                    SubText.FontSize = 13;
                    SubText.TextTrimming = TextTrimming.CharacterEllipsis;
                    GenericImage.Margin = new Thickness(6);
                }
                else if (ViewStyle == AttachmentViewStyle.Micro)
                {
                    AttachmentBorder.Padding = new Thickness(0);
                    AttachmentBorder.BorderThickness = new Thickness(0);
                    LinkIcon.Visibility = Visibility.Collapsed;
                    StackPanel.Margin = new Thickness(0);
                    Image.MaxHeight = 75;
                    Image.MaxWidth = 75;
                    Image.Margin = new Thickness(1);
                    Image.Stretch = System.Windows.Media.Stretch.Uniform;        
                    SubText.MaxWidth = 70;
                    SubText.TextWrapping = TextWrapping.Wrap;
                    SubText.Margin = new Thickness(1);
                    SubText.FontSize = 11;
                    SubText.TextTrimming = TextTrimming.CharacterEllipsis;
                    GenericImage.Margin = new Thickness(1);
                }
                else if (!e.OldValue.Equals(e.NewValue))
                {
                    InitializeComponent();
                }
            }
        }

        /// <summary>
        /// The clicked element owns the menu, so the menu is created on its first click and reused
        /// afterwards. Choices made while building it are fixed at that time, such as the View or
        /// Open label and whether Save As appears.
        /// </summary>
        private void DownloadAttachmentClicked(object sender, RoutedEventArgs e)
        {
            PreviewClick?.Invoke(this, e);

            if (e.Handled)
            {
                return;
            }

            var b = (FrameworkElement)sender;
            var dataContext = b.DataContext;

            if (dataContext is not IAttachmentRenderer vm)
            {
                // Any data context other than IAttachmentRenderer is logged and ignored, and no
                // menu is created.
                App.Logger.LogWarning($"Unexpected attachment datacontext {b.DataContext}");
                return;
            }

            // instantiate the popup on demand. it's needed by all attachment renderers.
            if (b.ContextMenu is null)
            {
                var menu = new ContextMenu();
                b.ContextMenu = menu;

                var header = new TextBlock
                {
                    FontSize = 20, 
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(2),
                    Foreground = System.Windows.Media.Brushes.Black,
                    DataContext = vm
                };

                header.SetBinding(TextBlock.TextProperty, new Binding(nameof(vm.FileName)));
                
                // The file name header sits in a disabled item, so it shows as a title and cannot
                // be clicked.
                menu.Items.Add(new System.Windows.Controls.MenuItem
                {
                    Header = header,
                    IsEnabled = false,
                });

                menu.Items.Add(new Separator());
                
                // create a menu item for attachment downloading
                var downloadMenuItem = ResourceKeys.CreateMenuItem(
                    this, 
                    StringResources.Attachment_MenuItem_Download, 
                    AppIcon.CloudDownloadOutline,
                    vm.DownloadCommand);
                
                // Download and launch use opposite converters on IsDownloadedLocal. With a false
                // value only Download is visible, and with a true value only the launch item is.
                downloadMenuItem.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(vm.IsDownloadedLocal))
                {
                    Converter = new InverseBoolToVisibilityConverter(),
                });

                // Each item's DataContext is set to vm, so its Visibility binding resolves against
                // the renderer.
                downloadMenuItem.DataContext = vm;

                // create a menu item for attachment launching
                var launchMenuItem = ResourceKeys.CreateMenuItem(
                    this, 
                    vm.HasThumbnail ? StringResources.Attachment_MenuItem_View : StringResources.Attachment_MenuItem_Open, 
                    AppIcon.None,
                    vm.ViewCommand);
                
                launchMenuItem.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(vm.IsDownloadedLocal))
                {
                    Converter = new System.Windows.Controls.BooleanToVisibilityConverter(),
                });
                
                launchMenuItem.DataContext = vm;
                
                // create a menu item for attachment renaming
                var renameMenuItem = ResourceKeys.CreateMenuItem(
                    this, 
                    Galsanex.Properties.StringResources.Rename, 
                    AppIcon.RenameTextBox,
                    vm.RenameAndSaveCommand);

                renameMenuItem.DataContext = vm;
                
                // create a menu item for "Save As"
                var saveAsMenuItem = ResourceKeys.CreateMenuItem(
                    this, 
                    StringResources.Attachment_MenuItem_SaveAs, 
                    AppIcon.ContentSave,
                    new AsyncCommand(() => Save(vm)));

                saveAsMenuItem.DataContext = vm;

                menu.Items.Add(downloadMenuItem);
                menu.Items.Add(launchMenuItem);
                menu.Items.Add(renameMenuItem);

                // Save As is offered only for trait data that has an Id and is active.
                if (vm.TraitData?.Id is not null && vm.TraitData?.IsActive == true)
                {
                    menu.Items.Add(saveAsMenuItem);
                }

                // deletion
                if (vm is AttachmentItemEditor editor)
                {
                    var deleteMenuItem = ResourceKeys.CreateMenuItem(
                        this, 
                        StringResources.Attachment_MenuItem_Delete, 
                        AppIcon.Delete,
                        editor.DeleteCommand);

                    deleteMenuItem.DataContext = vm;

                    menu.Items.Add(deleteMenuItem);
                }
            }

            if (b.ContextMenu is not null)
            {
                b.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Opens a save dialog prefilled with the attachment's name without its extension. When the
        /// user confirms, it passes the chosen path to DownloadCommand. A cancelled dialog returns
        /// false, and GetValueOrDefault also turns a null result into false, so nothing is
        /// downloaded in either case.
        /// </summary>
        public async Task Save(IAttachmentRenderer vm)
        {
            // native file/folder selector
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = StringResources.Attachment_DownloadAndSaveTitle,
                FileName = Path.GetFileNameWithoutExtension(vm.FileName) ?? vm.FileName
            };

            var fileType = Path.GetExtension(vm.FileName);
            // The filter offers the attachment's own extension first. For example, report.pdf
            // gives ".pdf", then "pdf" after the slice, and the filter becomes PDF Files|*.pdf|All
            // Files|*.*. A name with no extension gets only All Files|*.*.
            dialog.Filter = string.IsNullOrEmpty(fileType)
                ? "All Files|*.*"
                : $"{fileType[1 ..].ToUpper()} Files|*{fileType}|All Files|*.*";
            
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                // The command's parameter is the full path chosen in the dialog.
                await vm.DownloadCommand.ExecuteAsync(dialog.FileName);
            }
        }
    }
}
