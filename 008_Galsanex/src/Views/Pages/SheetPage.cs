/*
 * Presents a popup page as a sheet that slides in from the bottom or right edge, or fades in, over
 * an optional scrim. OnApplyTemplate finds the template parts, builds the move animation and wires
 * pan and tap gestures on the scrim, content and thumb to the close command. It then runs the
 * positioning, interaction and screen-rect updates, which later run again on property changes,
 * size allocation and display changes. PrepareToShow and PrepareToHide pick the animation from a
 * navigation message. The nested animations raise Opening and Closing while they play, and popup
 * navigation pushes and pops raise Opened and Closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using Mvvm.Core;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Animations.Base;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Controls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using iOSPage = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;

namespace Galsanex.Views.Pages
{
    /// <inheritdoc />
    public partial class SheetPage : PopupPage, IPreparablePage
    {
        /// <summary>
        /// Read-only key, so only this class can assign CloseCommand. The constructor sets it once,
        /// and the scrim and thumb bind to it.
        /// </summary>
        private static readonly BindablePropertyKey CloseCommandPropertyKey =
            BindableProperty.CreateReadOnly(
                nameof(CloseCommand),
                typeof(System.Windows.Input.ICommand),
                typeof(SheetPage),
                default(System.Windows.Input.ICommand));

        /// <summary>
        /// Close Command Bindable Property
        /// </summary>
        public static readonly BindableProperty CloseCommandProperty = CloseCommandPropertyKey.BindableProperty;

        /// <summary>
        /// Header Text Bindable Property
        /// </summary>
        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(
            nameof(HeaderText),
            typeof(string),
            typeof(SheetPage));

        /// <summary>
        /// Interaction Bindable Property
        /// </summary>
        public static readonly BindableProperty InteractionProperty =
            BindableProperty.Create(
                nameof(Interaction),
                typeof(SheetInteraction),
                typeof(SheetPage),
                SheetInteraction.Modal,
                propertyChanged: (bindable, _, _) => (bindable as SheetPage)?.UpdateInteraction());

        /// <summary>
        /// Read-only key for the computed position. UpdateContentPositioning writes it through
        /// SetValueFromRenderer, so it stays Auto until that method first runs with a content part
        /// present.
        /// </summary>
        private static readonly BindablePropertyKey PositionPropertyKey =
            BindableProperty.CreateReadOnly(
                nameof(Position),
                typeof(SheetPosition),
                typeof(SheetPage),
                SheetPosition.Auto);

        /// <summary>
        /// Position Bindable Property.
        /// This is always Side or Bottom.
        /// </summary>
        /// <seealso cref="RequestedPosition"/>
        public static readonly BindableProperty PositionProperty = PositionPropertyKey.BindableProperty;

        /// <summary>
        /// Requested Position Bindable Property
        /// </summary>
        public static readonly BindableProperty RequestedPositionProperty =
            BindableProperty.Create(
                nameof(RequestedPosition),
                typeof(SheetPosition),
                typeof(SheetPage),
                SheetPosition.Auto,
                propertyChanged: (b, _, _) => (b as SheetPage)?.UpdateContentPositioning());

        /// <summary>
        /// Sheet Color Bindable Property.
        /// </summary>
        public static readonly BindableProperty SheetColorProperty = BindableProperty.Create(
            nameof(SheetColor),
            typeof(Color),
            typeof(SheetPage),
            defaultValueCreator: _ => ResourceKeys.SurfaceColor);

        /// <summary>
        /// Show Thumb Bindable Property
        /// </summary>
        public static readonly BindableProperty ShowThumbProperty = BindableProperty.Create(
            nameof(ShowThumb),
            typeof(bool),
            typeof(SheetPage),
            true);

        /// <summary>
        /// Skip Bottom Padding iOS Bindable Property. This is used when a <see cref="TabbedPage" /> is used as
        /// it already has padding at the bottom of it for its footer.
        /// </summary>
        public static readonly BindableProperty SkipBottomPaddingiOSProperty = BindableProperty.Create(
            nameof(SkipBottomPaddingiOS),
            typeof(bool),
            typeof(SheetPage),
            false);

        /// <summary>
        /// Size Bindable Property
        /// </summary>
        public static readonly BindableProperty SizeProperty = BindableProperty.Create(
            nameof(Size),
            typeof(SheetSize),
            typeof(SheetPage),
            SheetSize.Fit,
            propertyChanged: (b, _, _) => (b as SheetPage)?.UpdateContentPositioning());

        /// <summary>
        /// Creates the sheet page with its close command.
        /// </summary>
        public SheetPage()
        {
            // Routes closing through PageNavigationBehavior.ClosePopup for this page. A pan
            // release past the edge, a scrim tap and a thumb tap all execute this one command.
            CloseCommand = new AsyncCommand(() => PageNavigationBehavior.ClosePopup(this));
        }

        /// <summary>
        /// Event that occurs after the sheet has closed;
        /// it waits before the sheet dismisses to do any asynchronous operations.
        /// </summary>
        public event EventHandler<AsyncEventArgs> Closed;

        /// <summary>
        /// Event that occurs after the sheet has been asked to close
        /// and before it actually closes; it waits before the sheet dismisses
        /// to do any asynchronous operations.
        /// </summary>
        public event EventHandler<AsyncEventArgs> Closing;

        /// <summary>
        /// EventHandler that occurs when the sheet size changes.
        /// </summary>
        public event EventHandler ContentSizeChanged;

        /// <summary>
        /// Event that occurs after the sheet has been shown;
        /// it waits before the sheet appears to do any asynchronous operations.
        /// </summary>
        public event EventHandler<AsyncEventArgs> Opened;

        /// <summary>
        /// Event that occurs before the sheet has started appearing;
        /// it waits before the sheet appears to do any asynchronous operations.
        /// </summary>
        public event EventHandler<AsyncEventArgs> Opening;

        /// <summary>
        /// When the sheet pop up is about to be hidden
        /// </summary>
        public void PrepareToHide(ScreenChangeMessage message)
        {
            // A null message leaves the current animation choice unchanged.
            if (message is null)
            {
                return;
            }

            // Choosing the animation before the pop makes the closing animation match the message:
            // FadeInOut fades, and any other type slides.
            ConfigureAnimation(message.Animation);
        }

        /// <summary>
        /// When the sheet pop up is shown
        /// </summary>
        public void PrepareToShow(ScreenChangeMessage message)
        {
            if (message is null)
            {
                return;
            }

            ConfigureAnimation(message.Animation);

            // Sheet messages also carry interaction, size and thumb settings. Assigning
            // Interaction and Size fires their property-changed callbacks, which re-run
            // UpdateInteraction and UpdateContentPositioning.
            if (message is ISheetMessage sheetMessage)
            {
                Interaction = sheetMessage.SheetInteraction;
                Size = sheetMessage.SheetSize;
                ShowThumb = sheetMessage.ShowSheetThumb;
            }
        }

        /// <inheritdoc />
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Makes sure a SheetInteractionBehavior is attached; WhenPopupPopped removes it after
            // the sheet has closed.
            this.GetOrAddBehavior<SheetInteractionBehavior>();
            DeviceDisplay.MainDisplayInfoChanged += WhenDisplayInfoChanges;
            // The push and pop handlers ignore other popups and unsubscribe themselves after
            // handling this page, so Opened and Closed follow this sheet's own navigation.
            PopupNavigation.Instance.Pushed += WhenPopupPushed;
            PopupNavigation.Instance.Popped += WhenPopupPopped;

            // The safe-area insets feed the side-sheet widths and the iOS bottom padding in
            // UpdateContentPositioning.
            _safeAreaInsets = iOSPage.SafeAreaInsets(On<iOS>());
        }

        /// <inheritdoc />
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each template part may be missing, and later code checks each one before use. The
            // sizable fields are set only when the parts are SheetLayouts, which add minimum and
            // maximum width and height limits.
            _scrim = GetTemplateChild("PART_Scrim") as View;
            _content = GetTemplateChild("PART_Content") as Layout;
            _thumb = GetTemplateChild("PART_Thumb") as View;
            _innerContent = GetTemplateChild("PART_InnerContent") as StackLayout;
            _sizableContent = _content as SheetLayout;
            _sizableScrim = _scrim as SheetLayout;

            // The move animation needs the content and scrim parts, so it can only be built here.
            // It must exist before ConfigureAnimation and UpdateContentPositioning, because both
            // set its values.
            _sheetMoveAnimation = new SheetMoveAnimation(_content, _scrim)
            {
                EasingIn = Easing.CubicOut,
                EasingOut = Easing.CubicIn
            };

            // Defaults to the slide animation until a message passed to PrepareToShow or
            // PrepareToHide picks another.
            ConfigureAnimation(AnimationType.ModalSlide);

            // The scrim closes the sheet on tap. It also sends drags to the same pan handler as
            // the content, so a drag that starts outside the sheet still moves it.
            if (_scrim is not null)
            {
                PanGestureRecognizer sheetPan = new();

                sheetPan.PanUpdated += WhenPanUpdated;

                InteractionBehavior interactionBehavior = new()
                {
                    ShowVisualFeedBackWhenTapped = false,
                    PlayAudioFeedbackWhenTapped = false
                };

                // The binding ties the tap to this page's CloseCommand, which is set before the
                // template is applied.
                interactionBehavior.SetBinding(InteractionBehavior.TappedCommandProperty, new Binding(nameof(CloseCommand), source: this));

                _scrim.Behaviors.Add(interactionBehavior);
                _scrim.GestureRecognizers.Add(sheetPan);
            }

            if (_content is not null)
            {
                // Size and property changes keep the closing edge and ActualContentRect current
                // while the content is laid out.
                _content.SizeChanged += WhenContentSizeChanges;
                _content.PropertyChanged += WhenContentPropertyChanges;

                PanGestureRecognizer contentBehaviorPan = new();

                contentBehaviorPan.PanUpdated += WhenPanUpdated;

                _content.GestureRecognizers.Add(contentBehaviorPan);

                // Computes a first edge from the current width; WhenContentSizeChanges recomputes
                // it once layout gives the content its real width.
                FindClosingEdge();
            }

            if (_thumb is not null)
            {
                // The thumb closes the sheet on tap and can also be dragged like the content.
                PanGestureRecognizer thumbPan = new();

                thumbPan.PanUpdated += WhenPanUpdated;

                TapGestureRecognizer thumbTap = new();
                thumbTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(CloseCommand), source: this));

                _thumb.GestureRecognizers.Add(thumbTap);
                _thumb.GestureRecognizers.Add(thumbPan);
            }

            // Before the parts existed, UpdateContentPositioning returned early and
            // UpdateInteraction could only set the page background. All three updates therefore
            // run now that the parts are known.
            UpdateContentPositioning();
            UpdateInteraction();
            UpdateContentRect();
        }

        /// <inheritdoc />
        protected override bool OnBackgroundClicked() =>
            Interaction != SheetInteraction.Standard && base.OnBackgroundClicked();

        /// <inheritdoc />
        protected override void OnDisappearing()
        {
            // Only the display handler is removed here; the push and pop handlers remove
            // themselves once they have handled this page.
            DeviceDisplay.MainDisplayInfoChanged -= WhenDisplayInfoChanges;

            base.OnDisappearing();
        }

        /// <inheritdoc />
        protected override void OnSizeAllocated(double width, double height)
        {
            // The insets are re-read on each allocation and positioning is redone first, so the
            // base lays out children with size requests based on the new dimensions.
            _safeAreaInsets = iOSPage.SafeAreaInsets(On<iOS>());
            UpdateContentPositioning();

            base.OnSizeAllocated(width, height);
        }

        /// <summary>
        /// Built here at construction because it needs no template part, unlike the move animation.
        /// </summary>
        private readonly SheetFadeAnimation _sheetFadeAnimation = new();

        /// <summary>
        /// Drag distance, in layout units, past which a release closes the sheet. It also serves as
        /// the flick-speed threshold in units per second.
        /// </summary>
        private int _closingEdge;
        private Layout _content;
        /// <summary>
        /// Non-null only while a pan is in progress, so Running updates without a preceding Started
        /// are ignored.
        /// </summary>
        private double? _currentPan;

        private DisplayOrientation? _orientation;
        /// <summary>
        /// Start time of the current pan; the release uses it to compute the flick speed.
        /// </summary>
        private DateTimeOffset? _panStart;
        private View _scrim;
        private StackLayout _innerContent;
        /// <summary>
        /// Zero until OnAppearing or OnSizeAllocated reads the platform insets.
        /// </summary>
        private Thickness _safeAreaInsets = new(0);
        private SheetMoveAnimation _sheetMoveAnimation;
        private SheetLayout _sizableContent;
        private SheetLayout _sizableScrim;
        private View _thumb;

        /// <summary>
        /// Open and close animation durations and easings of the current animation.
        /// </summary>
        public AnimationParameters AnimationParameters { get; private set; }

        /// <summary>
        /// The actual height of the content.
        /// </summary>
        public double ActualContentHeight => _content?.Height ?? 0;

        /// <summary>
        /// The actual screen rectangle the content is presented across
        /// </summary>
        public Rect ActualContentRect { get; private set; }

        /// <summary>
        /// The actual width of the content.
        /// </summary>
        public double ActualContentWidth => _content?.Width ?? 0;

        /// <summary>
        /// Close Command; used by the scrim and the thumb.
        /// </summary>
        public System.Windows.Input.ICommand CloseCommand
        {
            get => (System.Windows.Input.ICommand)GetValue(CloseCommandProperty);
            private set => SetValue(CloseCommandPropertyKey, value);
        }

        /// <summary>
        /// Header Text
        /// </summary>
        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        /// <summary>
        /// Interaction
        /// </summary>
        public SheetInteraction Interaction
        {
            get => (SheetInteraction)GetValue(InteractionProperty);
            set => SetValue(InteractionProperty, value);
        }

        /// <summary>
        /// The calculated direction from the <see cref="RequestedPosition" /> and available screen space;
        /// if <see cref="RequestedPosition" /> is <see cref="SheetPosition.Auto" /> the <see cref="SheetPage" />
        /// will change the positioning when the orientation of the device changes.
        /// </summary>
        public SheetPosition Position
        {
            get => (SheetPosition)GetValue(PositionProperty);
            private set => SetValue(PositionPropertyKey, value);
        }

        /// <summary>
        /// The direction requested for the SheetPage. If the value is
        /// <see cref="SheetPosition.Auto" /> the <see cref="SheetPage" />
        /// will automatically change the positioning when the orientation of the device changes.
        /// </summary>
        public SheetPosition RequestedPosition
        {
            get => (SheetPosition)GetValue(RequestedPositionProperty);
            set => SetValue(RequestedPositionProperty, value);
        }

        /// <summary>
        /// Allows you to change the background color of the sheet from the
        /// default, which is <see cref="ResourceKeys.SurfaceColor"/>.
        /// </summary>
        public Color SheetColor
        {
            get => (Color)GetValue(SheetColorProperty);
            set => SetValue(SheetColorProperty, value);
        }

        /// <summary>
        /// Shows a thumb to indicate the page can be closed by swiping
        /// or tapping on the thumb.
        /// </summary>
        public bool ShowThumb
        {
            get => (bool)GetValue(ShowThumbProperty);
            set => SetValue(ShowThumbProperty, value);
        }

        /// <summary>
        /// Skip Bottom Padding iOS. This is used when a <see cref="TabbedPage" /> is used as
        /// it already has padding at the bottom of it for its footer.
        /// </summary>
        public bool SkipBottomPaddingiOS
        {
            get => (bool)GetValue(SkipBottomPaddingiOSProperty);
            set => SetValue(SkipBottomPaddingiOSProperty, value);
        }

        /// <summary>
        /// How to present the <see cref="SheetPage"/>; as a fit to the screen width or height
        /// based on <see cref="RequestedPosition"/> or greedy across half of the screen.
        /// </summary>
        public SheetSize Size
        {
            get => (SheetSize)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        /// <summary>
        /// AnimationParameters mirrors the chosen animation's durations and easings so other code
        /// can time its own work to them. Any type other than FadeInOut selects the move animation,
        /// which stays null until OnApplyTemplate has run.
        /// </summary>
        private void ConfigureAnimation(AnimationType animationType)
        {
            if (animationType == AnimationType.FadeInOut)
            {
                Animation = _sheetFadeAnimation;
                AnimationParameters = new AnimationParameters(
                    _sheetFadeAnimation.DurationIn,
                    _sheetFadeAnimation.DurationOut,
                    _sheetFadeAnimation.EasingIn,
                    _sheetFadeAnimation.EasingOut);

                return;
            }

            Animation = _sheetMoveAnimation;
            AnimationParameters = new AnimationParameters(
                _sheetMoveAnimation.DurationIn,
                _sheetMoveAnimation.DurationOut,
                _sheetMoveAnimation.EasingIn,
                _sheetMoveAnimation.EasingOut);
        }

        /// <summary>
        /// For Up/Down and Side/Side type pages the closing edge
        /// is the content's width divided by the sheet size ratio, which is the "edge" user
        /// has to get past on a gesture to close the sheet.
        /// </summary>
        private void FindClosingEdge()
        {
            // Example: a content width of 400 gives 400 / 1.618 ≈ 247.2, which is truncated to an
            // edge of 247.
            _closingEdge = (int)(_content.Width / SheetSizeRatio);
        }

        /// <summary>
        /// Each raiser returns the task from InvokeAsync, so the animations and navigation handlers
        /// can await the event handlers.
        /// </summary>
        private Task RaiseClosed()
        {
            return Closed.InvokeAsync(this, new AsyncEventArgs());
        }

        private Task RaiseClosing()
        {
            return Closing.InvokeAsync(this, new AsyncEventArgs());
        }

        private Task RaiseOpened()
        {
            return Opened.InvokeAsync(this, new AsyncEventArgs());
        }

        private Task RaiseOpening()
        {
            return Opening.InvokeAsync(this, new AsyncEventArgs());
        }

        /// <summary>
        /// Golden-ratio divisor shared by the closing edge and the minimum width of a side sheet.
        /// </summary>
        public const double SheetSizeRatio = 1.618;
        /// <summary>
        /// Half-transparent black, used for the modal scrim or, when there is no scrim, for the
        /// page background.
        /// </summary>
        private static readonly Color ModalBackgroundColor = Color.FromHex("#80000000");
        private static readonly TimeSpan QuickFlickCloseTime = TimeSpan.FromMilliseconds(500);

        private void UpdateContentPositioning()
        {
            if (_content is null)
            {
                return;
            }

            // Orientation is read on every call, so Auto follows rotation: Landscape gives Side
            // and any other orientation gives Bottom.
            _orientation = DeviceDisplay.MainDisplayInfo.Orientation;
            SheetPosition position = RequestedPosition switch
            {
                SheetPosition.Bottom => SheetPosition.Bottom,
                SheetPosition.Side => SheetPosition.Side,
                _ => _orientation is DisplayOrientation.Landscape ? SheetPosition.Side : SheetPosition.Bottom
            };

            // In Standard interaction the page is padded down by the top navigation bar's offset,
            // so the sheet starts below the bar. Other interactions add no top padding.
            double navigationBarOffset = Interaction is SheetInteraction.Standard
                ? PageNavigationBehavior.GetTopNavigationBarOffset(this)
                : 0;

            Padding = new Thickness(0, navigationBarOffset, 0, 0);

            if (position is SheetPosition.Side)
            {
                // A side sheet slides in and out at the right and fills the height. Setting the
                // height values to -1 clears any height request or limit left from a bottom
                // layout.
                _sheetMoveAnimation.PositionIn = MoveAnimationOptions.Right;
                _sheetMoveAnimation.PositionOut = MoveAnimationOptions.Right;

                _content.HorizontalOptions = LayoutOptions.End;
                _content.VerticalOptions = LayoutOptions.FillAndExpand;
                _content.HeightRequest = -1;

                if (_sizableContent is not null)
                {
                    _sizableContent.MinimumHeight = -1;
                    _sizableContent.MaximumHeight = -1;
                }

                // Widths are in device-independent units. Example: 2400 pixels at density 3 is 800
                // units, so the greedy width is 400 plus the right inset. The fit minimum is 800 −
                // 800/1.618 ≈ 305.6 plus the right inset.
                var displayWidth = DeviceDisplay.MainDisplayInfo.Width;
                var displayDensity = DeviceDisplay.MainDisplayInfo.Density;
                var deviceWidth = displayWidth / displayDensity;
                var greedyWidth = (deviceWidth / 2) + _safeAreaInsets.Right;
                var minimumWidth = deviceWidth - (deviceWidth / SheetSizeRatio) + _safeAreaInsets.Right;

                // Greedy pins the width at half the screen. Fit sets no width request, so the
                // content sizes itself between the fit minimum and half the screen.
                if (Size is SheetSize.Greedy)
                {
                    _content.WidthRequest = greedyWidth;
                    _content.MinimumWidthRequest = greedyWidth;

                    if (_sizableContent is not null)
                    {
                        _sizableContent.MinimumWidth = greedyWidth;
                        _sizableContent.MaximumWidth = greedyWidth;
                    }
                }
                else
                {
                    _content.WidthRequest = -1;
                    _content.MinimumWidthRequest = minimumWidth;

                    if (_sizableContent is not null)
                    {
                        _sizableContent.MinimumWidth = minimumWidth;
                        _sizableContent.MaximumWidth = greedyWidth;
                    }
                }
            }
            else
            {
                // A bottom sheet slides at the bottom and fills the width. Setting the width
                // values to -1 clears width limits left from a side layout.
                _sheetMoveAnimation.PositionIn = MoveAnimationOptions.Bottom;
                _sheetMoveAnimation.PositionOut = MoveAnimationOptions.Bottom;

                _content.HorizontalOptions = LayoutOptions.FillAndExpand;
                _content.VerticalOptions = LayoutOptions.End;
                _content.WidthRequest = -1;

                if (_sizableContent is not null)
                {
                    _sizableContent.MinimumWidth = -1;
                    _sizableContent.MaximumWidth = -1;
                }

                // The available height excludes the navigation padding set above. Example: 1800
                // pixels at density 3 is 600 units; with 60 units of padding, 540 remain and the
                // greedy height is 270.
                var displayHeight = DeviceDisplay.MainDisplayInfo.Height;
                var displayDensity = DeviceDisplay.MainDisplayInfo.Density;
                var deviceHeight = (displayHeight / displayDensity) - Padding.Top;
                var greedyHeight = deviceHeight / 2;

                if (Size is SheetSize.Greedy)
                {
                    _content.HeightRequest = greedyHeight;
                    _content.MinimumHeightRequest = greedyHeight;

                    if (_sizableContent is not null)
                    {
                        _sizableContent.MinimumHeight = greedyHeight;
                        _sizableContent.MaximumHeight = greedyHeight;
                    }
                }
                else
                {
                    // Fit has no minimum height and grows up to half of the available height.
                    _content.HeightRequest = -1;
                    _content.MinimumHeightRequest = -1;

                    if (_sizableContent is not null)
                    {
                        _sizableContent.MinimumHeight = -1;
                        _sizableContent.MaximumHeight = greedyHeight;
                    }
                }
            }

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // On iOS the inner content is padded by the bottom safe-area inset unless
                // SkipBottomPaddingiOS is set.
                _innerContent.Padding = new Thickness(
                    0,
                    0,
                    0,
                    SkipBottomPaddingiOS
                        ? 0
                        : _safeAreaInsets.Bottom);
            }

            // Callers see Position as read-only, so it is written through its key. The scrim is
            // then matched to the new content layout.
            SetValueFromRenderer(PositionPropertyKey, position);

            UpdateScrimPositioning();
        }

        private void UpdateContentRect()
        {
            // ContentSizeChanged is raised only when the on-screen rectangle actually changes, so
            // repeated geometry notifications with the same result stay silent.
            Rect newRect = _content.GetScreenRect();

            if (newRect == ActualContentRect)
            {
                return;
            }

            ActualContentRect = newRect;
            ContentSizeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateInteraction()
        {
            // Only Modal interaction fades the scrim or page background; in Standard the
            // background stays transparent, so there is nothing to fade.
            if (_sheetMoveAnimation is not null)
            {
                _sheetMoveAnimation.HasBackgroundAnimation = Interaction is SheetInteraction.Modal;
                _sheetFadeAnimation.HasBackgroundAnimation = Interaction is SheetInteraction.Modal;
            }

            if (_scrim is not null)
            {
                // With a scrim part, the page itself becomes transparent and click-through, and
                // the scrim takes over the tint and the taps. Modal tints the scrim, and Standard
                // lets input pass through it.
                BackgroundColor = Color.Transparent;
                CloseWhenBackgroundIsClicked = false;
                BackgroundInputTransparent = true;

                _scrim.BackgroundColor = Interaction is SheetInteraction.Modal ? ModalBackgroundColor : Color.Transparent;
                _scrim.InputTransparent = Interaction is SheetInteraction.Standard;

                if (_sizableScrim is not null)
                {
                    // In Standard the scrim is input-transparent and the cascade is off, so its
                    // children still receive input. In Modal the cascade is on, but the scrim
                    // itself accepts input.
                    _sizableScrim.CascadeInputTransparent = !_scrim.InputTransparent;
                }
            }
            else
            {
                // Without a scrim part, the page background takes the scrim's role for both tint
                // and input.
                BackgroundColor = Interaction is SheetInteraction.Modal ? ModalBackgroundColor : Color.Transparent;
                BackgroundInputTransparent = Interaction is SheetInteraction.Standard;
            }

            UpdateScrimPositioning();
        }

        private void UpdateScrimPositioning()
        {
            if (_scrim is null)
            {
                return;
            }

            // A Modal scrim, or one with no content to follow, fills the page and drops every size
            // request and limit.
            if (Interaction is SheetInteraction.Modal || _content is null)
            {
                _scrim.HorizontalOptions = LayoutOptions.Fill;
                _scrim.VerticalOptions = LayoutOptions.Fill;

                _scrim.MinimumHeightRequest = -1;
                _scrim.HeightRequest = -1;
                _scrim.MinimumWidthRequest = -1;
                _scrim.WidthRequest = -1;

                if (_sizableScrim is not null)
                {
                    _sizableScrim.MinimumWidth =
                    _sizableScrim.MaximumWidth =
                    _sizableScrim.MinimumHeight =
                    _sizableScrim.MaximumHeight = -1;
                }

                return;
            }

            // In Standard the scrim copies the content's alignment and size requests, so it covers
            // only the sheet's area instead of the whole page.
            _scrim.HorizontalOptions = _content.HorizontalOptions;
            _scrim.VerticalOptions = _content.VerticalOptions;

            _scrim.MinimumHeightRequest = _content.MinimumHeightRequest;
            _scrim.HeightRequest = _content.HeightRequest;
            _scrim.MinimumWidthRequest = _content.MinimumWidthRequest;
            _scrim.WidthRequest = _content.WidthRequest;

            if (_sizableScrim is not null)
            {
                // Falls back to 1 for each limit when the content part is not a SheetLayout.
                _sizableScrim.MinimumWidth = _sizableContent?.MinimumWidth ?? 1;
                _sizableScrim.MaximumWidth = _sizableContent?.MaximumWidth ?? 1;
                _sizableScrim.MinimumHeight = _sizableContent?.MinimumHeight ?? 1;
                _sizableScrim.MaximumHeight = _sizableContent?.MaximumHeight ?? 1;
            }
        }

        private void WhenContentPropertyChanges(object sender, PropertyChangedEventArgs e)
        {
            // Only the position and size properties can change the on-screen rectangle; other
            // property changes are ignored.
            if (e.PropertyName == VisualElement.XProperty.PropertyName
                || e.PropertyName == VisualElement.YProperty.PropertyName
                || e.PropertyName == VisualElement.WidthProperty.PropertyName
                || e.PropertyName == VisualElement.HeightProperty.PropertyName)
            {
                UpdateContentRect();
            }
        }

        /// <summary>
        /// Drags the content towards its closing side (down for a bottom sheet, right for a side
        /// sheet). On release the sheet closes when dragged past the closing edge or flicked
        /// faster than the edge per second; otherwise it slides back.
        /// </summary>
        private void WhenPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            // A missing content part leaves nothing to drag. Started resets the pan, Running
            // follows the drag along the closing axis, and Completed or Canceled decides whether
            // to close.
            if (_content is null)
            {
                return;
            }

            var isSide = Position is SheetPosition.Side;
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    _panStart = DateTimeOffset.Now;
                    _currentPan = 0;
                    break;
                case GestureStatus.Running when _currentPan.HasValue:
                    // Clamped at 0 so the sheet never moves past its resting place. Example: on a
                    // bottom sheet, a TotalY of -30 gives 0, and 120 moves the content down 120
                    // units.
                    _currentPan = Math.Max(0, isSide ? e.TotalX : e.TotalY);
                    if (isSide)
                    {
                        _content.TranslationX = _currentPan.Value;
                    }
                    else
                    {
                        _content.TranslationY = _currentPan.Value;
                    }
                    break;
                case GestureStatus.Completed:
                case GestureStatus.Canceled:
                    // The pan state is read and then cleared first, so a later Running update
                    // without a new Started is ignored.
                    var pan = _currentPan ?? 0;
                    var seconds = _panStart.HasValue ? (DateTimeOffset.Now - _panStart.Value).TotalSeconds : 0;
                    _currentPan = null;
                    _panStart = null;
                    // Example with an edge of 247: a 300-unit drag closes the sheet, and a
                    // 100-unit drag in 0.2 s is 500 per second and also closes it. The same drag
                    // over 1 s is 100 per second, so the content slides back over 150 ms.
                    if (pan > 0 && (pan > _closingEdge || (seconds > 0 && pan / seconds > _closingEdge)))
                    {
                        CloseCommand?.Execute(null);
                    }
                    else
                    {
                        _content.TranslateTo(0, 0, 150, Easing.CubicOut);
                    }
                    break;
            }
        }

        private void WhenContentSizeChanges(object sender, EventArgs e)
        {
            // The edge depends on the content width, so it is recomputed on every resize before
            // the screen rectangle is refreshed.
            FindClosingEdge();
            UpdateContentRect();
        }

        private async void WhenDisplayInfoChanges(object sender, DisplayInfoChangedEventArgs e)
        {
            // Re-positioning lets an Auto sheet switch between Side and Bottom after a rotation.
            UpdateContentPositioning();

            await RaiseOpened()
                .ConfigureAwait(false);
        }

        private async void WhenPopupPopped(object sender, PopupNavigationEventArgs e)
        {
            // Pops of other popups are ignored; the handler unsubscribes after this sheet's own
            // pop.
            if (e.Page != this)
            {
                return;
            }

            PopupNavigation.Instance.Popped -= WhenPopupPopped;
            // Closed handlers finish before the behavior is removed. Because ConfigureAwait(false)
            // can resume off the UI thread, the removal is sent back to the main thread.
            await RaiseClosed()
                .ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                this.RemoveBehavior<SheetInteractionBehavior>();
            });
        }

        private async void WhenPopupPushed(object sender, PopupNavigationEventArgs e)
        {
            if (e.Page != this)
            {
                return;
            }

            // One-time subscription: after this, Opened is raised only from this page's first
            // push, not from later pushes.
            PopupNavigation.Instance.Pushed -= WhenPopupPushed;
            await RaiseOpened()
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public abstract class FadeScrimAnimation : BaseAnimation
        {
            /// <summary>
            /// Full background color captured in Preparing or Disappearing; the fades change only
            /// its alpha.
            /// </summary>
            private Color _backgroundColor;
            /// <summary>
            /// Element that fades; when it is null, every method fades the page's own background
            /// instead.
            /// </summary>
            private readonly VisualElement _scrim;

            /// <summary>
            /// Whether the scrim's background color animates from transparent to the
            /// color itself; if the <see cref="SheetPage"/> is <see cref="SheetInteraction.Modal"/>
            /// it would be a bit odd and jumpy to show a background color; if the
            /// <see cref="SheetPage"/> is <see cref="SheetInteraction.Standard"/> it would look weird
            /// if a background color was shown as interaction with the page is possible and not
            /// blocked.
            /// </summary>
            public bool HasBackgroundAnimation { get; set; } = true;

            /// <inheritdoc />
            protected FadeScrimAnimation(VisualElement scrim)
            {
                _scrim = scrim;
            }

            /// <inheritdoc />
            public override Task Appearing(View content, PopupPage page)
            {
                // Preparing has already set the alpha to 0, so this fades from 0 up to the stored
                // alpha over DurationIn.
                VisualElement backgroundElement = _scrim ?? page;

                if (HasBackgroundAnimation)
                {
                    // The task completes from the animation's finished callback, so awaiting
                    // Appearing waits for the whole fade.
                    TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
                    backgroundElement.Animate(
                        "backgroundFade",
                        d => { backgroundElement.BackgroundColor = GetColor(d); },
                        0,
                        _backgroundColor.A,
                        length: DurationIn,
                        finished: (_, _) => { task.SetResult(true); });

                    return task.Task;
                }

                return Task.FromResult(0);
            }

            /// <inheritdoc />
            public override Task Disappearing(View content, PopupPage page)
            {
                VisualElement backgroundElement = _scrim ?? page;

                if (HasBackgroundAnimation)
                {
                    TaskCompletionSource<bool> task = new();
                    // The fade-out starts from the current color, which may have changed since
                    // Preparing, and that color is what Disposing restores.
                    _backgroundColor = backgroundElement.BackgroundColor;
                    backgroundElement.Animate(
                        "backgroundFade",
                        d => { backgroundElement.BackgroundColor = GetColor(d); },
                        _backgroundColor.A,
                        0,
                        length: DurationOut,
                        finished: (_, _) => { task.SetResult(true); });

                    return task.Task;
                }

                return Task.FromResult(0);
            }

            /// <inheritdoc />
            public override void Disposing(View content, PopupPage page)
            {
                VisualElement backgroundElement = _scrim ?? page;

                if (HasBackgroundAnimation)
                {
                    // The fade-out left the alpha at 0, so the full color is put back for the next
                    // time the element is shown.
                    backgroundElement.BackgroundColor = _backgroundColor;
                }
            }

            /// <inheritdoc />
            public override void Preparing(View content, PopupPage page)
            {
                VisualElement backgroundElement = _scrim ?? page;

                if (HasBackgroundAnimation)
                {
                    // Stores the target color and starts the element fully transparent, ready for
                    // the fade-in.
                    _backgroundColor = backgroundElement.BackgroundColor;
                    backgroundElement.BackgroundColor = GetColor(0);
                }
            }

            /// <summary>
            /// Keeps the stored red, green and blue and replaces only the alpha, which the animate
            /// callback passes in.
            /// </summary>
            private Color GetColor(double transparent) =>
                new(_backgroundColor.R, _backgroundColor.G, _backgroundColor.B, transparent);
        }

        /// <summary>
        /// The library fade, with the sheet's Opening or Closing raised alongside so handlers run
        /// while it plays.
        /// </summary>
        private sealed class SheetFadeAnimation : FadeAnimation
        {
            /// <inheritdoc />
            public override Task Appearing(View content, PopupPage page)
            {
                // Only a SheetPage host raises Opening. The returned task waits for both the fade
                // and the handlers.
                return page is SheetPage sheet
                    ? Task.WhenAll(
                        base.Appearing(content, page),
                        sheet.RaiseOpening())
                    : base.Appearing(content, page);
            }

            /// <inheritdoc />
            public override Task Disappearing(View content, PopupPage page)
            {
                return page is SheetPage sheet
                    ? Task.WhenAll(
                        base.Disappearing(content, page),
                        sheet.RaiseClosing())
                    : base.Disappearing(content, page);
            }
        }

        /// <summary>
        /// Slides the content part in from the edge set by PositionIn and out to the edge set by
        /// PositionOut, while the base class fades the scrim.
        /// </summary>
        private sealed class SheetMoveAnimation : FadeScrimAnimation
        {
            /// <summary>
            /// The content part from construction; the overrides ignore the content they are passed
            /// and use this one instead.
            /// </summary>
            private readonly View _content;

            /// <summary>
            /// Resting translation recorded in Preparing; the slide-in returns the content to it.
            /// </summary>
            private double _defaultTranslationX;
            private double _defaultTranslationY;

            public SheetMoveAnimation(
                View content,
                View scrim,
                MoveAnimationOptions positionIn = MoveAnimationOptions.Bottom,
                MoveAnimationOptions positionOut = MoveAnimationOptions.Bottom)
                : base(scrim)
            {
                _content = content;

                PositionIn = positionIn;
                PositionOut = positionOut;

                // 300 ms each way; SheetPage replaces the easings after construction, and
                // UpdateContentPositioning sets the edges.
                DurationIn = DurationOut = 300;
                EasingIn = Easing.SinOut;
                EasingOut = Easing.SinIn;
            }

            public MoveAnimationOptions PositionIn { get; set; }

            public MoveAnimationOptions PositionOut { get; set; }

            /// <inheritdoc />
            public override async Task Appearing(View content, PopupPage page)
            {
                // The scrim fade-in starts first, and the Opening handlers run alongside the
                // slide.
                List<Task> taskList = new() { base.Appearing(_content, page) };

                if (page is SheetPage sheet)
                {
                    taskList.Add(sheet.RaiseOpening());
                }

                if (_content is not null)
                {
                    // The offsets from the library base place the content away from its entry edge
                    // before it slides back to rest.
                    int topOffset = GetTopOffset(_content, page);
                    int leftOffset = GetLeftOffset(_content, page);

                    if (PositionIn is MoveAnimationOptions.Top)
                    {
                        _content.TranslationY = -topOffset;
                    }
                    else if (PositionIn is MoveAnimationOptions.Bottom)
                    {
                        _content.TranslationY = topOffset;
                    }
                    else if (PositionIn is MoveAnimationOptions.Left)
                    {
                        _content.TranslationX = -leftOffset;
                    }
                    else if (PositionIn is MoveAnimationOptions.Right)
                    {
                        _content.TranslationX = leftOffset;
                    }

                    // The 50 ms wait separates placing the content off its edge from starting the
                    // slide.
                    await Task.Delay(50);

                    taskList.Add(_content.TranslateTo(
                        _defaultTranslationX,
                        _defaultTranslationY,
                        DurationIn,
                        EasingIn));
                }

                // Reverses the HidePage from Preparing once the content has been moved off its
                // edge.
                ShowPage(page);

                await Task.WhenAll(taskList);
            }

            /// <inheritdoc />
            public override Task Disappearing(View content, PopupPage page)
            {
                // The content slides toward PositionOut while keeping its resting value on the
                // other axis. The scrim fades and the Closing handlers run, and the returned task
                // waits for all of them.
                List<Task> taskList = new() { base.Disappearing(_content, page) };

                if (page is SheetPage sheet)
                {
                    taskList.Add(sheet.RaiseClosing());
                }

                if (_content is not null)
                {
                    // The resting translation recorded in Preparing is kept: a close during a
                    // partial pan must not take the panned offset as the resting one.
                    int topOffset = GetTopOffset(_content, page);
                    int leftOffset = GetLeftOffset(_content, page);

                    if (PositionOut is MoveAnimationOptions.Top)
                    {
                        taskList.Add(_content.TranslateTo(
                            _defaultTranslationX,
                            -topOffset,
                            DurationOut,
                            EasingOut));
                    }
                    else if (PositionOut is MoveAnimationOptions.Bottom)
                    {
                        taskList.Add(_content.TranslateTo(
                            _defaultTranslationX,
                            topOffset,
                            DurationOut,
                            EasingOut));
                    }
                    else if (PositionOut is MoveAnimationOptions.Left)
                    {
                        taskList.Add(_content.TranslateTo(
                            -leftOffset,
                            _defaultTranslationY,
                            DurationOut,
                            EasingOut));
                    }
                    else if (PositionOut is MoveAnimationOptions.Right)
                    {
                        taskList.Add(_content.TranslateTo(
                            leftOffset,
                            _defaultTranslationY,
                            DurationOut,
                            EasingOut));
                    }
                }

                return Task.WhenAll(taskList);
            }

            /// <inheritdoc />
            public override void Disposing(View content, PopupPage page)
            {
                // Restores the scrim color, the page visibility and the resting translation after
                // the closing animation.
                base.Disposing(_content, page);

                ShowPage(page);

                if (_content is null)
                {
                    return;
                }

                _content.TranslationX = _defaultTranslationX;
                _content.TranslationY = _defaultTranslationY;
            }

            /// <inheritdoc />
            public override void Preparing(View content, PopupPage page)
            {
                // Captures the scrim color, hides the page before it is shown, and records the
                // content's resting translation for Appearing and Disposing.
                base.Preparing(_content, page);

                HidePage(page);

                if (_content is null)
                {
                    return;
                }

                UpdateDefaultTranslations(_content);
            }

            /// <inheritdoc />
            protected override int GetLeftOffset(View content, Page page) =>
                base.GetLeftOffset(_content, page);

            /// <inheritdoc />
            protected override int GetTopOffset(View content, Page page) =>
                base.GetTopOffset(_content, page);

            private void UpdateDefaultTranslations(View content)
            {
                _defaultTranslationX = content.TranslationX;
                _defaultTranslationY = content.TranslationY;
            }
        }
    }
}
