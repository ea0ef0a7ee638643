using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    /// <summary> Represents a detailed description of an item in a selection list. </summary>
    public partial class SelectListItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when the item was created with the parameterless constructor, meaning it is a new
        /// entry.
        /// </summary>
        private readonly SelectListItem _original;
        
        /// <summary> Initializes an instance of the <see cref="SelectListItemViewModel"/> class. </summary>
        public SelectListItemViewModel(SelectListItem item)
        {
            _original = item;

            // The stored icon is an int and is cast straight to the enum, so its value is not
            // checked against AppIcon.
            Icon = (AppIcon?)item.Icon;
            Color = item.Color;
            Id = item.Id;
            Text = item.Text;
            Default = item.Default;
        }

        /// <summary> Initializes an instance of the <see cref="SelectListItemViewModel"/> class. </summary>
        public SelectListItemViewModel()
        {
        }
        
        /// <summary> Gets whether or not this instance has any unapplied changes. </summary>
        public bool HasChanges => ToItem() != _original;
        
        /// <summary> Convert this instance to a <see cref="SelectListItem"/>. </summary>
        public SelectListItem ToItem()
        {
            if (_original == null)
            {
                return new SelectListItem(Id, Text)
                {
                    Icon = (int?)Icon,
                    Color = Color,
                    Default = Default
                };
            }

            // Copies the original with `with`, so any members that this view model does not edit
            // are kept.
            return _original with
            {
                Icon = (int?)Icon,
                Color = Color,
                Id = Id,
                Text = Text,
                Default = Default
            };
        }
        
        [ObservableProperty] private AppIcon? _icon;
        [ObservableProperty] private string _color;
        [ObservableProperty] private string _id;
        [ObservableProperty] private string _text;
        [ObservableProperty] private bool _default;
    }
}
