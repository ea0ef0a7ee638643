using System;
using System.Threading.Tasks;
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Services;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// The model for a menu item
    /// </summary>
    public partial class MenuItem : ViewModelBase, IMenuItem
    {
        /// <summary>
        /// The default color of a menu item.
        /// </summary>
        public const string DefaultColor = "#5f5f5f";

        /// <summary>
        /// The color white.
        /// </summary>
        public const string WhiteColor = "#FFFFFF";

        /// <summary>
        /// Created lazily by SelectCommand or replaced by OverrideSelectCommand; it stays null
        /// until one of those runs.
        /// </summary>
        private ICommand _selectedCommand;
        private AsyncRelayCommand _moreOptionsCommand;
        private bool _isBeta;
        private bool _showSeparator;
        private string _description;
        private AppIcon _icon;
        private string _text;
        private bool _isSelected;
        private string _pressedColor;
        private string _rollOverColor;
        private bool _isVisible;
        /// <summary>
        /// Items whose required level the user lacks are left out of the menu.
        /// </summary>
        private UserAccessLevel _requiredAccess;
        private string _color;

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Action<MenuItem> action, string text = null, string color = null, AppIcon icon = AppIcon.None) : this(action, text, icon)
        {
            // Color is set after the chained constructor runs, so it overrides whatever that
            // constructor left in place.
            Color = color;
        }

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Action<MenuItem> action, string text) : this(action, text, AppIcon.None)
        {
            
        }

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Func<MenuItem, Task> action, string text, string color, AppIcon icon = AppIcon.None) : this(action, text, icon)
        {
            // Color is set after the chained constructor runs, so it overrides whatever that
            // constructor left in place.
            Color = color;
        }

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Func<MenuItem, Task> action, string text) : this(action, text, AppIcon.None)
        {
        }

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Action<MenuItem> action, string text, AppIcon icon)
            : this(action == null ? null : m => { action(m); return Task.CompletedTask; }, text, icon)
        {
        }

        /// <inheritdoc cref="ViewModelBase.ViewModelBase()"/>
        public MenuItem(Func<MenuItem, Task> action, string text, AppIcon icon)
        {
            Action = action;
            _text = text;
            _icon = icon;
            _color = DefaultColor;
            _isVisible = true;
        }

        /// <summary>
        /// A menu item that runs <paramref name="command"/> when selected.
        /// </summary>
        public MenuItem(string text, AppIcon icon, ICommand command)
            : this(null, text, icon)
        {
            _selectedCommand = command;
        }

        /// <inheritdoc cref="p:Galsanex.ViewModel.IMenuItem.Text" />
        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        /// <inheritdoc cref="P:Galsanex.ViewModel.IMenuItem.IsSelected"/>
        public virtual bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// This menu item's Select action (i.e. what it does when selected)
        /// </summary>
        protected Func<MenuItem, Task> Action { get; set; }

        /// <summary>
        /// The color of the item when it's rolled over.
        /// </summary>
        public string RollOverColor
        {
            get => _rollOverColor;
            set => SetProperty(ref _rollOverColor, value);
        }

        /// <summary>
        /// The color of the item when it's pressed.
        /// </summary>
        public string PressedColor
        {
            get => _pressedColor;
            set => SetProperty(ref _pressedColor, value);
        }
        
        /// <inheritdoc cref="IMoreOption.MoreOptionsCommand"/>
        public bool HasMoreOptions => MoreOptionsCommand != null;

        /// <inheritdoc cref="IMoreOption.MoreOptionsCommand"/>
        public AsyncRelayCommand MoreOptionsCommand
        {
            get => _moreOptionsCommand;
            set
            {
                // HasMoreOptions is derived from this command, so a change must also raise
                // HasMoreOptions or bound views keep the old value.
                if (SetProperty(ref _moreOptionsCommand, value))
                    OnPropertyChanged(nameof(HasMoreOptions));
            }
        }

        /// <inheritdoc cref="P:Galsanex.ViewModel.IMenuItem.IsVisible"/>
        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        /// <inheritdoc cref="P:Galsanex.ViewModel.IMenuItem.IsBetaFeature"/>
        public bool IsBetaFeature
        {
            get => _isBeta;
            protected set => SetProperty(ref _isBeta, value);
        }

        /// <summary>
        /// If the user does not have the specified <see cref="UserAccessLevel"/>
        /// then this <see cref="MenuItem"/> will not be present in the menu.
        /// </summary>
        public UserAccessLevel RequiredAccess
        {
            get => _requiredAccess;
            set => SetProperty(ref _requiredAccess, value);
        }

        /// <inheritdoc cref="P:Galsanex.ViewModel.IMenuItem.ShowSeparator"/>
        public bool ShowSeparator
        {
            get => _showSeparator;
            protected set => SetProperty(ref _showSeparator, value);
        }

        // Unique key to use for this menu item. Not guaranteed to be unique throughout the application.
        object IMenuItem.Key { get; }

        /// <inheritdoc/>
        public bool HasDescription => !(string.IsNullOrEmpty(Description));

        /// <inheritdoc/>
        public string Color
        {
            get => _color;
            set => SetProperty(ref _color, value);
        }

        /// <inheritdoc cref="p:Galsanex.ViewModel.IMenuItem.Description" />
        public string Description
        {
            get => _description;
            set
            {
                // HasDescription is derived from the description, so it is raised only when the
                // value really changed; null and empty both count as no description.
                if (SetProperty(ref _description, value))
                    OnPropertyChanged(nameof(HasDescription));
            }
        }

        /// <summary>
        /// This is the command that gets executed when SelectCommand.
        /// </summary>
        public ICommand SelectCommand => _selectedCommand ?? (_selectedCommand = new AsyncRelayCommand(Select, CanSelect));

        /// <summary>
        /// A command that can be used to trigger the ICommand validator again
        /// </summary>
        protected void InvalidateCanSelect() => _selectedCommand.InvalidateCanExecute();

        /// <summary>
        /// The method used to determine if the item can be selected. Used to populate CanExecute
        /// of the SelectCommand.
        /// </summary>
        protected virtual bool CanSelect() => true;

        /// <summary>
        /// The icon displayed for this menu item
        /// </summary>
        public AppIcon Icon
        {
            get => _icon;
            set
            {
                // HasIcon is derived from the icon and is raised only when SetProperty reports a
                // change.
                if (SetProperty(ref _icon, value))
                    OnPropertyChanged(nameof(HasIcon));
            }
        }

        /// <inheritdoc cref="P:Galsanex.ViewModel.IMenuItem.HasIcon" />
        public bool HasIcon => Icon != 0;

        /// <inheritdoc />
        public void OverrideSelectCommand(ICommand selectCommand)
        {
            // The replacement is stored directly, so InvalidateCanSelect afterwards calls
            // InvalidateCanExecute on this command, not on the lazily built AsyncRelayCommand.
            _selectedCommand = selectCommand;
            OnPropertyChanged(nameof(SelectCommand));
        }

        /// <summary>
        /// The default action used to select this menu item
        /// </summary>
        protected virtual Task Select() => Action(this);

        /// <inheritdoc cref="p:object.ToString" />
        public override string ToString() => Text;
    }
}
