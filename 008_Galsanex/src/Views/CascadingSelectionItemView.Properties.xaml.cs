/*
 * Shows one CascadingSelectionItem as a view that nests further views of the same class for the
 * item's children, so the items form a tree on screen. Each displayed value lives twice: as a
 * bindable property on the view and as a member of the item held in root. When the binding context
 * becomes an item, OnPropertyChanged stores it in root and copies its members onto the view. After
 * that, view-side changes reach the item through the change callbacks and the setters. Nested
 * views are built by CreateChildItemView, which binds each one to its own child item, so the same
 * steps repeat at every level.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Galsanex.Model;
using Galsanex.ViewModel.Filtering;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CascadingSelectionItemView : ContentView
    {
        /// <summary>
        /// Each property below mirrors one member of CascadingSelectionItem. Its change callback
        /// forwards the new value into root, the item being shown, and does nothing while root is
        /// null. Values set before a CascadingSelectionItem becomes the binding context therefore
        /// stay only on the view. Command, IsEditable, Children and IsRoot are read-only on the item
        /// and are not forwarded. This declaration also hides VisualElement.IsVisibleProperty, so
        /// IsVisibleProperty inside this class means this one.
        /// </summary>
        public static readonly BindableProperty IsVisibleProperty = 
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.IsVisible = (bool)c; });
        /// <summary>
        /// Carries the item's ClickCommand; it has no change callback, so a new value stays on the
        /// view and is never pushed into root.
        /// </summary>
        public static readonly BindableProperty CommandProperty = 
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(CascadingSelectionItemView));
        public static readonly BindableProperty IsBusyProperty = 
            BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.IsBusy = (bool)c; });
        public static readonly BindableProperty ShowRecordCountProperty = 
            BindableProperty.Create(nameof(ShowRecordCount), typeof(bool), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.ShowRecordCount = (bool)c; });
        public static readonly BindableProperty RecordCountProperty = 
            BindableProperty.Create(nameof(RecordCount), typeof(long?), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.RecordCount = (long?)c; });
        /// <summary>
        /// If ParentItem is read before anything sets it, the default is created from root at that
        /// moment, which is null while no item is the binding context. Child views bind it to ".",
        /// so there it holds the child's own item, the same object as root.
        /// </summary>
        public static readonly BindableProperty ParentItemProperty = 
            BindableProperty.Create(nameof(ParentItem), typeof(CascadingSelectionItem), typeof(CascadingSelectionItemView), default(CascadingSelectionItem), defaultValueCreator: b => (b as CascadingSelectionItemView)?.root);
        public static readonly BindableProperty EditCommandProperty = 
            BindableProperty.Create(nameof(EditCommand), typeof(ICommand), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.EditCommand = (ICommand)c; });
        public static readonly BindableProperty EditCommandIconProperty = 
            BindableProperty.Create(nameof(EditCommandIcon), typeof(AppIcon), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.EditCommandIcon = (AppIcon)c; });
        public static readonly BindableProperty IsEditableProperty = 
            BindableProperty.Create(nameof(IsEditable), typeof(bool), typeof(CascadingSelectionItemView));
        public static readonly BindableProperty IconProperty = 
            BindableProperty.Create(nameof(Icon), typeof(AppIcon), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.Icon = (AppIcon)c; });
        public static readonly BindableProperty TextProperty = 
            BindableProperty.Create(nameof(Text), typeof(string), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.Text = (string)c; });
        public static readonly BindableProperty IsGroupProperty = 
            BindableProperty.Create(nameof(IsGroup), typeof(bool), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.IsGroup = (bool)c; });
        public static readonly BindableProperty ChildrenProperty = 
            BindableProperty.Create(nameof(Children), typeof(ObservableCollection<CascadingSelectionItem>), typeof(CascadingSelectionItemView));
        /// <summary>
        /// The only property that binds two-way by default, so a child view's binding sends changes
        /// of IsToggled back to the item, besides the callback's write to root.
        /// </summary>
        public static readonly BindableProperty IsToggledProperty = 
            BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(CascadingSelectionItemView), propertyChanged: (a, b, c) => { if (a is CascadingSelectionItemView f && f.root != null) f.root.IsToggled = (bool)c; }, defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty IsRootProperty = 
            BindableProperty.Create(nameof(IsRoot), typeof(bool), typeof(CascadingSelectionItemView));

        /// <summary>
        /// Setting this property stores the value under this class's IsVisibleProperty, not
        /// VisualElement's, so the two visibility values are kept separately.
        /// </summary>
        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set
            {
                SetValue(IsVisibleProperty, value);
              
                // Bindings call SetValue directly and never reach this setter, so the change
                // callback is what forwards bound values; this write covers assignments from code
                // and runs even when the value is unchanged, when the callback does not fire.
                if (root != null)
                {
                    root.IsVisible = value;
                }
            }
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set
            {
                SetValue(CommandProperty, value);
            }
        }


        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set
            {
                SetValue(IsBusyProperty, value);
                if (root != null)
                {
                    root.IsBusy = value;
                }
            }
        }


        public bool ShowRecordCount
        {
            get => (bool)GetValue(ShowRecordCountProperty);
            set
            {
                SetValue(ShowRecordCountProperty, value);
                if (root != null)
                {
                    root.ShowRecordCount = value;
                }
            }
        }

        /// <summary>
        /// Nullable, so an item without a count passes null through unchanged; the callback casts
        /// with (long?) for the same reason.
        /// </summary>
        public long? RecordCount
        {
            get => (long?)GetValue(RecordCountProperty);
            set
            {
                SetValue(RecordCountProperty, value);
                if (root != null)
                {
                    root.RecordCount = value;
                }
            }
        }

        /// <summary>
        /// It is neither forwarded to root nor set by SetValuesFromViewModel; in a view not built
        /// by CreateChildItemView it keeps the default taken from root unless something sets or
        /// binds it.
        /// </summary>
        public CascadingSelectionItem ParentItem
        {
            get => (CascadingSelectionItem)GetValue(ParentItemProperty);
            set => SetValue(ParentItemProperty, value);
        }

        public ICommand EditCommand
        {
            get => (ICommand)GetValue(EditCommandProperty);
            set
            {
                SetValue(EditCommandProperty, value);
                if (root != null)
                {
                    root.EditCommand = value;
                }
            }
        }

        public AppIcon EditCommandIcon
        {
            get => (AppIcon)GetValue(EditCommandIconProperty);
            set
            {
                SetValue(EditCommandIconProperty, value);
                if (root != null)
                {
                    root.EditCommandIcon = value;
                }
            }
        }


        public bool IsEditable
        {
            get => (bool)GetValue(IsEditableProperty);
            set
            {
                SetValue(IsEditableProperty, value);
            }
        }


        public AppIcon Icon
        {
            get => (AppIcon)GetValue(IconProperty);
            set
            {
                SetValue(IconProperty, value);

                if (root != null)
                {
                    root.Icon = value;
                }

            }
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set
            {
                SetValue(TextProperty, value);
                if (root != null)
                {
                    root.Text = value;
                }
            }
        }

        public bool IsGroup
        {
            get => (bool)GetValue(IsGroupProperty);
            set
            {
                SetValue(IsGroupProperty, value);
                if (root != null)
                {
                    root.IsGroup = value;
                }
            }
        }

        /// <summary>
        /// The stored collection is the item's own object, not a copy, so edits made to it through
        /// the view change the item's children.
        /// </summary>
        public ObservableCollection<CascadingSelectionItem> Children
        {
            get => (ObservableCollection<CascadingSelectionItem>)GetValue(ChildrenProperty);
            set
            {
                SetValue(ChildrenProperty, value);
            }
        }


        public bool IsToggled
        {
            get => (bool)GetValue(IsToggledProperty);
            set
            {
                SetValue(IsToggledProperty, value);
                if (root != null)
                {
                    root.IsToggled = value;
                }
           }
        }
        public bool IsRoot
        {
            get => (bool)GetValue(IsRootProperty);
            set
            {
                SetValue(IsRootProperty, value);
            }
        }

        /// <summary>
        /// Set only in OnPropertyChanged and never cleared, so after the binding context changes to
        /// something that is not a CascadingSelectionItem it still points at the last item shown.
        /// </summary>
        CascadingSelectionItem root { get; set; }


        public CascadingSelectionItemView()
        {
            // Must run before the next line, since it creates ChildrenLayout from the XAML.
            InitializeComponent();
            // Every item placed in ChildrenLayout gets a new view from CreateChildItemView, so
            // children, grandchildren and deeper levels are all shown with this same class.
            BindableLayout.SetItemTemplate(ChildrenLayout, new DataTemplate(CreateChildItemView));
        }

        /// <summary>
        /// Builds the view for one child item; each binding resolves against that item once the
        /// layout makes it the binding context, at which point OnPropertyChanged also copies the
        /// same values through SetValuesFromViewModel.
        /// </summary>
        static CascadingSelectionItemView CreateChildItemView()
        {
            var view = new CascadingSelectionItemView();
            view.SetBinding(IsVisibleProperty, nameof(CascadingSelectionItem.IsVisible));
            // The view's Command comes from the item's ClickCommand, the one pair whose names
            // differ.
            view.SetBinding(CommandProperty, nameof(CascadingSelectionItem.ClickCommand));
            view.SetBinding(IsBusyProperty, nameof(CascadingSelectionItem.IsBusy));
            view.SetBinding(ShowRecordCountProperty, nameof(CascadingSelectionItem.ShowRecordCount));
            view.SetBinding(RecordCountProperty, nameof(CascadingSelectionItem.RecordCount));
            // "." binds to the binding context itself, so ParentItem receives the child item this
            // view shows.
            view.SetBinding(ParentItemProperty, ".");
            view.SetBinding(EditCommandProperty, nameof(CascadingSelectionItem.EditCommand));
            view.SetBinding(EditCommandIconProperty, nameof(CascadingSelectionItem.EditCommandIcon));
            view.SetBinding(IsEditableProperty, nameof(CascadingSelectionItem.IsEditable));
            view.SetBinding(IconProperty, nameof(CascadingSelectionItem.Icon));
            view.SetBinding(TextProperty, nameof(CascadingSelectionItem.Text));
            view.SetBinding(IsGroupProperty, nameof(CascadingSelectionItem.IsGroup));
            view.SetBinding(ChildrenProperty, nameof(CascadingSelectionItem.Children));
            view.SetBinding(IsToggledProperty, nameof(CascadingSelectionItem.IsToggled));
            // IsRoot, like IsEditable, Children and Command, reaches the view only through these
            // bindings and the copy in SetValuesFromViewModel, since none of them is forwarded
            // back.
            view.SetBinding(IsRootProperty, nameof(CascadingSelectionItem.IsRoot));
            return view;
        }

        /// <summary>
        /// Watches for the binding context change that attaches an item; every other property
        /// change only goes to the base class.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {

            base.OnPropertyChanged(propertyName);

            // The literal matches nameof(BindingContext); a context that is null or of another
            // type leaves root and all property values as they were.
            if (propertyName == "BindingContext")
            {
                if (BindingContext is CascadingSelectionItem item)
                {
                    // root is assigned before the copy, so each setter that forwards writes the
                    // item's own value straight back into it.
                    root = item;
                    SetValuesFromViewModel(item);

                }
            }

        }

        /// <summary>
        /// Copies fourteen item members onto the view through the CLR setters; ParentItem is left
        /// out and keeps its bound or default value.
        /// </summary>
        private void SetValuesFromViewModel(CascadingSelectionItem viewModel)
        {
            IsVisible = viewModel.IsVisible;
            Command = viewModel.ClickCommand;
            IsBusy = viewModel.IsBusy;
            ShowRecordCount = viewModel.ShowRecordCount;
            RecordCount = viewModel.RecordCount;
            EditCommand = viewModel.EditCommand;
            EditCommandIcon = viewModel.EditCommandIcon;
            IsEditable = viewModel.IsEditable;
            Icon = viewModel.Icon;
            Text = viewModel.Text;
            IsGroup = viewModel.IsGroup;
            Children = viewModel.Children;
            IsToggled = viewModel.IsToggled;
            IsRoot = viewModel.IsRoot;
        }

    }
}
