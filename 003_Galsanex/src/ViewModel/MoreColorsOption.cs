using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Activates a native color picker on the device it's hosted on.
    /// </summary>
    public class MoreColorsOption : MenuItem
    {
        /// <summary>
        /// Creates a new instance of <see cref="MoreColorsOption"/>
        /// </summary>
        public MoreColorsOption(ISelectableColorHost host) : base(null, StringResources.MoreColors, AppIcon.Settings)
        {
            Host = host;
            Host.PropertyChanged += OnHostPropertyChanged;
            Color = "#7C4DFF";
        }

        /// <summary>
        /// The host terminal view-model
        /// </summary>
        public ISelectableColorHost Host { get; }

        /// <summary>
        /// Indicates that the item should be shown as selected user selects
        /// the native color picker and pick a color
        /// </summary>
        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                // The early return stops a repeated true from opening the picker a second time.
                if (value == base.IsSelected) return;
                
                // The base setter raises the change before the picker opens, so the item shows as
                // selected while the picker is up.
                base.IsSelected = value;
                if (value)
                    Select().SafeFireAndForget();
            }
        }
        
        private void OnHostPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only SelectedColor changes matter; when this option itself is selected, the previous
            // real colour is kept so a cancelled pick can go back to it.
            if (!e.PropertyName.Equals("SelectedColor")) return;
            if (Host.SelectedColor != this)
            {
                _lastSelectedColor = Host.SelectedColor;
            }
        }

        private MenuItem _lastSelectedColor;
        
        /// <inheritdoc cref="MenuItem.Select"/>
        protected override async Task Select()
        {
            ColorPickerMessage msg = new ColorPickerMessage();
            if (_lastSelectedColor != null)
                msg.Color = _lastSelectedColor.Color;
            msg.Hidden += (sender, args) =>
            {
                if (msg.Color != null)
                {
                    // A picked colour that is already in the list is selected again instead of
                    // being added as a duplicate custom colour.
                    MenuItem existingColor = Host.SelectableColors.FirstOrDefault(c => c.Color == msg.Color);
                    if (existingColor != null)
                    {
                        Host.SelectedColor = existingColor;
                        return;
                    }
                    Host.SelectedColor = Host.AddCustomColor(msg.Color);
                }
                // If no color was selected, and this is currently the selected
                // color, restore to the last selected color.
                else if (Host.SelectedColor == this)
                    Host.SelectedColor = _lastSelectedColor;
            };
            // The Hidden handler sets the result; after Show returns only the clean-up below is
            // left.
            await msg.Show().ConfigureAwait(true);

            // This delay provides a visual queue to the user
            // that the more color picker has completely closed
            // before clearing the selection.
            await Task.Delay(200);
            // If nothing else was selected in the meantime, clear this option so it does not stay
            // highlighted.
            if (Host.SelectedColor == this)
                Host.SelectedColor = null;
        }
    }
}
