/*
 * Hosts screen views in one Grid, where the last child is the top-most view, and animates them in
 * and out. Show adds the view or moves it to the top, then starts a show animation. Hide clears
 * the grid, puts back only the top view and animates it out, removing it when the animation
 * completes. The in/out flags and the _lastAnimation time feed IsAnimating, which blocks mouse and
 * key input. _lastHide weakly remembers the latest hide request, so a shown view whose message is
 * later hidden can tell whether that hide was its own. ViewChanged fires after an animation
 * completes, either when a hide animation finishes or when the top view has changed by the end of
 * a show animation.
 */
using Mvvm.Core;
using Mvvm.Core.ViewModel; using DorneBex.Mvvm.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galsanex.Wpf
{
    public class WpfViewHost : ContentControl
    {
        bool _animatingIn;
        /// <summary>
        /// Holds the value of View when a show animation starts; FinishShowAnimation compares it
        /// with View to decide whether to raise ViewChanged.
        /// </summary>
        object _animatingInView;
        bool _animatingOut;
        DateTime _lastAnimation;
        /// <summary>
        /// Weak, so the host does not keep old requests alive; TryGetLastHidden returns null once
        /// the request is collected.
        /// </summary>
        WeakReference<ScreenRequest> _lastHide;
        public WpfViewHost()
        {
            MainGrid = new Grid();
            Content = MainGrid;
        }

        /// <summary>
        /// Only turning a flag on stamps _lastAnimation; turning it off leaves the time alone.
        /// </summary>
        bool AnimatingOut
        {
            get => _animatingOut;
            set
            {
                _animatingOut = value;

                if (value)
                    _lastAnimation = DateTime.Now;
            }
        }

        bool AnimatingIn
        {
            get => _animatingIn;
            set
            {
                _animatingIn = value;

                if (value)
                    _lastAnimation = DateTime.Now;
            }
        }

        /// <summary>
        /// Needs both a set flag and a flag set within the last 500 ms. If a Completed event never
        /// arrives, input is accepted again 500 ms after the flag was set.
        /// </summary>
        public bool IsAnimating { get { return (DateTime.Now - _lastAnimation).TotalMilliseconds < 500 && (AnimatingOut || AnimatingIn); } }
        public Grid MainGrid { get; }

        public object View
        {
            get
            {
                // While a view is animating out, it is taken to be the last child, so the
                // second-last is reported as the current view.
                if (AnimatingOut && MainGrid.Children.Count >= 2)
                    return MainGrid.Children[MainGrid.Children.Count - 2];
                else if (MainGrid.Children.Count > 0)
                    return MainGrid.Children[MainGrid.Children.Count - 1];
                else
                    return null;
            }
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // Marking the event handled stops clicks and key presses from reaching views
            // mid-animation.
            if (IsAnimating)
            {
                e.Handled = true;
                return;
            }
            base.OnPreviewMouseDown(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (IsAnimating)
            {
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        public void Show(object nativeView, ScreenRequest request)
        {
            if (nativeView is UIElement view)
            {
                // When this request's message is hidden, the handler unsubscribes itself. If the
                // latest Hide was for a different request (compared by reference), the view is
                // showing behind another one and is removed.
                void Message_Hidden(object sender, EventArgs args)
                {
                    var message = (ScreenChangeMessage)sender;
                    message.Hidden -= Message_Hidden;
                    var hiddenRequest = TryGetLastHidden();
                    if (hiddenRequest != request)
                    {
                        // This is showing behind some other view so we need to quickly remove this view
                        Application.Current.BeginInvokeOnUI(() =>
                        {
                            // The removal is queued on the UI thread, so the view may already be
                            // gone when it runs.
                            if (MainGrid.Children.Contains(view))
                                MainGrid.Children.Remove(view);
                        });
                    }
                }

                request.Message.Hidden += Message_Hidden;

                // There are three cases. A new view is appended. A view present but not on top is
                // moved to the top. A view already on top that is still animating in as the same
                // view returns early, so its animation is not restarted.
                if (!MainGrid.Children.Contains(view))
                {
                    MainGrid.Children.Add(view);
                }
                else if (MainGrid.Children.IndexOf(view) != (MainGrid.Children.Count - 1)) //Moved to top
                {
                    MainGrid.Children.Remove(view);
                    MainGrid.Children.Add(view);
                }
                else if (IsAnimating && _animatingInView == nativeView)
                {
                    return;
                }

                // GoTo trims the stack to the last two children, the outgoing view and the new
                // one: 5 children lose the first 3.
                if (request.Type == ScreenRequestType.GoTo && MainGrid.Children.Count > 2)
                {
                    MainGrid.Children.RemoveRange(0, MainGrid.Children.Count - 2);
                }

                TimeSpan? duration = null;
                // Re-showing a content screen right after a content screen was hidden uses zero
                // duration, so the view appears at once.
                if (TryGetLastHidden() is ScreenRequest lastHidden && lastHidden.Type == ScreenRequestType.Content
                    && request.Type == ScreenRequestType.Content
                    && request.IsReshow)
                {
                    duration = TimeSpan.Zero;
                }

                BeginShowAnimation(request, view, duration);
            }
            else
            {
                App.Logger.Error("Cannot show view of type " + nativeView.GetType());
            }
        }

#pragma warning disable CA1031
        /// <summary>
        /// Returns null if Hide was never called or its request has been collected.
        /// </summary>
        private ScreenRequest TryGetLastHidden()
        {
            ScreenRequest request = null;
            _lastHide?.TryGetTarget(out request);
            return request;
        }
#pragma warning restore CA1031

        void BeginShowAnimation(ScreenRequest request, UIElement view, TimeSpan? duration = null)
        {
            // No animation and progress screens skip the animation entirely, so the view simply
            // appears on top.
            if (request.Message.Animation == AnimationType.None || request.Message is ProgressMessage)
                return;

            // The slide animations target the X or Y property of a TranslateTransform, so one is
            // put in place first.
            if (!(view.RenderTransform is TranslateTransform))
                view.RenderTransform = new TranslateTransform();

            var dp = TranslateTransform.XProperty;
            double? from, to = null;
            DoubleAnimation db;
            switch (request.Message?.Animation)
            {
                case AnimationType.None:
                    return;

                // With To left null, the slide runs from the grid's right edge back to the
                // transform's base value.
                case AnimationType.SlideLeftToRight:
                    dp = TranslateTransform.XProperty;
                    from = MainGrid.ActualWidth;
                    break;

                case AnimationType.SlideBottomToTop:
                    dp = TranslateTransform.YProperty;
                    from = MainGrid.ActualHeight;
                    break;

                case AnimationType.Fade:
                    dp = UIElement.OpacityProperty;
                    // Fade returns before AnimatingIn is set, so it neither blocks input nor
                    // raises ViewChanged on completion.
                    view.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration ?? TimeSpan.FromSeconds(0.2)));
                    return;

                default:
                    // A content screen with back navigation not prevented fades in rather than
                    // slides.
                    if (request.Type == ScreenRequestType.Content && request.Message?.IsBackPrevented == false)
                    {
                        view.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration ?? TimeSpan.FromSeconds(0.2)));
                        return;
                    }

                    // The default slides in from the right (width to 0), or from the bottom when
                    // navigation is prevented.
                    from = MainGrid.ActualWidth;
                    to = 0;
                    if (request.Message.IsNavigationPrevented)
                    {
                        dp = TranslateTransform.YProperty;
                        from = MainGrid.ActualHeight;
                    }

                    // A re-shown view enters from the opposite side: with a width of 800 it runs
                    // from -800 to 0.
                    if (request.IsReshow)
                    {
                        from = -from;

                        // While the previous view is still sliding out, the re-shown view is
                        // placed just under it with no animation, so the outgoing slide reveals
                        // it.
                        if (AnimatingOut && MainGrid.Children.Count >= 2)
                        {
                            MainGrid.Children.Remove(view);
                            MainGrid.Children.Insert(MainGrid.Children.Count - 1, view);//Insert before last
                            return;
                        }
                    }
                    break;
            }

            db = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = duration ?? TimeSpan.FromSeconds(0.33),
                EasingFunction = new SineEase()
            };

            // The flag and the captured View are set, and the Completed handler attached, before
            // the animation starts.
            AnimatingIn = true;
            _animatingInView = View;
            MonitorShowAnimationComplete(view, db);
            view.RenderTransform.BeginAnimation(dp, db);
        }

        void MonitorShowAnimationComplete(UIElement view, DoubleAnimation db)
        {
            // The handler detaches itself, so a reused animation object does not finish this view
            // again.
            void OnCompleted(object o, EventArgs eventArgs)
            {
                FinishShowAnimation(view);
                db.Completed -= OnCompleted;
            }

            db.Completed += OnCompleted;
        }

        /// <summary>
        /// Clears the in-flag and raises ViewChanged if the top view changed during the animation.
        /// It then drops the bottom child once the shown view is on top, so [A, B, C] with C shown
        /// becomes [B, C]. The drop is skipped when the bottom child's view model came from a Back
        /// request.
        /// </summary>
        void FinishShowAnimation(UIElement view)
        {
            AnimatingIn = false;

            if (_animatingInView != View)
                RaiseViewChanged();
            _animatingInView = null;

            if (MainGrid.Children.Count > 1)
            {
                if (Equals(MainGrid.Children[MainGrid.Children.Count - 1], view)) //Last Item is active
                {
                    var lastShowing = MainGrid.Children[0] as FrameworkElement;
                    if (lastShowing != null)
                    {
                        var lastVM = lastShowing.DataContext as IScreenViewModel;
                        if (lastVM?.Message?.Type == ScreenRequestType.Back)
                            return;
                    }
                    MainGrid.Children.RemoveAt(0);
                }
            }
        }

        public void Hide(ScreenRequest request)
        {
            // Recorded before any early return, because pending Hidden handlers from Show compare
            // against it.
            _lastHide = new WeakReference<ScreenRequest>(request);
            if (MainGrid.Children.Count == 0)
                return;

            // Hiding a progress screen removes only the child whose DataContext is the request's
            // view model. The full hide below continues only if another child of the same type
            // remains; [Page, Loading] becomes [Page] and the method returns.
            if (request.Type == ScreenRequestType.Content && request.Message is ProgressMessage)
            {
                bool removed = false;
                var loadingScreen = MainGrid.Children.OfType<FrameworkElement>().FirstOrDefault(e => e.DataContext != null && e.DataContext == request.ViewModel);
                if (loadingScreen != null)
                {
                    MainGrid.Children.Remove(loadingScreen);
                    foreach (var item in MainGrid.Children)
                    {
                        if (item.GetType() == loadingScreen.GetType())
                            removed = true;
                    }
                }

                if (!removed)
                    return;
            }

            // Every child except the top one is dropped at once, and the top one is put back alone
            // to animate out.
            var lastView = MainGrid.Children[MainGrid.Children.Count - 1];
            MainGrid.Children.Clear();

            // With no animation, the grid is simply left empty.
            if (request.Message?.Animation == AnimationType.None)
                return;

            // A view without a TranslateTransform is not put back, so it vanishes with the clear.
            if (lastView.RenderTransform is TranslateTransform)
            {
                MainGrid.Children.Add(lastView);
                // A fresh transform resets any leftover offset, so the slide starts from 0.
                lastView.RenderTransform = new TranslateTransform();

                var dp = TranslateTransform.XProperty;

                DoubleAnimation db;
                bool useRenderTransform = true;
                switch (request.Message?.Animation)
                {
                    case AnimationType.SlideLeftToRight:
                        dp = TranslateTransform.XProperty;
                        // This constructor sets only To and Duration, so the view slides from its
                        // current offset to the grid's full width.
                        db = new DoubleAnimation(MainGrid.ActualWidth, TimeSpan.FromSeconds(0.33));
                        break;

                    case AnimationType.SlideBottomToTop:
                        dp = TranslateTransform.YProperty;
                        db = new DoubleAnimation(MainGrid.ActualHeight, TimeSpan.FromSeconds(0.33));
                        break;

                    case AnimationType.Fade:
                        // Fade-out takes 0.05 s to zero opacity and animates the element itself
                        // rather than its transform.
                        db = new DoubleAnimation(0, TimeSpan.FromSeconds(0.05));
                        dp = UIElement.OpacityProperty;
                        useRenderTransform = false;
                        break;

                    default:
                        // GoTo with back prevented uses the same quick fade instead of a slide.
                        if (request.Type == ScreenRequestType.GoTo && request.Message?.IsBackPrevented == true)
                        {
                            db = new DoubleAnimation(0, TimeSpan.FromSeconds(0.05));
                            dp = UIElement.OpacityProperty;
                            useRenderTransform = false;
                        }
                        else
                        {
                            // The default slides out to the right, or downward when navigation is
                            // prevented.
                            db = new DoubleAnimation
                            {
                                To = MainGrid.ActualWidth,
                                Duration = TimeSpan.FromSeconds(0.33),
                                EasingFunction = new SineEase()
                            };

                            if (request.Message?.IsNavigationPrevented == true)
                            {
                                dp = TranslateTransform.YProperty;
                                db.To = MainGrid.ActualHeight;
                            }
                        }
                        break;
                }

                // The completion handler is attached before the flag is set and the animation
                // starts.
                MonitorHideAnimationComplete(lastView, db);
                AnimatingOut = true;
                // Opacity is a property of the element, while X and Y belong to its transform.
                if (useRenderTransform)
                    lastView.RenderTransform.BeginAnimation(dp, db);
                else
                    lastView.BeginAnimation(dp, db);
            }
        }

        void MonitorHideAnimationComplete(UIElement lastView, DoubleAnimation db)
        {
            void OnCompleted(object o, EventArgs eventArgs)
            {
                RemoveViewOnAnimationComplete(lastView);
                db.Completed -= OnCompleted;
            }

            db.Completed += OnCompleted;
        }

        /// <summary>
        /// Removes the hidden view, raises ViewChanged and clears the out-flag. It then resets the
        /// transform and clears the opacity animation (BeginAnimation with null), so the view comes
        /// back at base opacity if shown again.
        /// </summary>
        void RemoveViewOnAnimationComplete(UIElement lastView)
        {
            MainGrid.Children.Remove(lastView);
            RaiseViewChanged();
            AnimatingOut = false;
            lastView.RenderTransform = new TranslateTransform();
            lastView.BeginAnimation(UIElement.OpacityProperty, null);
        }

        void RaiseViewChanged()
        {
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ViewChanged;
    }
}
