/*
 * Shows the condition editor view model's current step inside MainContentGrid and swaps it with a
 * 300 ms slide-and-fade whenever CurrentStep changes. The view model comes from DataContext, and
 * its handler is detached before a new one is attached. Each step value gets one ContentControl,
 * built on first use and then reused from a cache. NavigatingBack flips the slide direction.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galsanex.ViewModel.FormDesign.Conditions;

namespace Galsanex.Wpf.Views.FormDesign
{
    /// <summary>
    /// Interaction logic for FormConditionEditorView.xaml
    /// </summary>
    public partial class FormConditionEditorView : UserControl, IView
    {
        private readonly Duration _animationDuration = new Duration(TimeSpan.FromMilliseconds(300));
        /// <summary>
        /// Entries are never removed, so each step keeps one ContentControl and TranslateTransform
        /// for the life of this view.
        /// </summary>
        private readonly Dictionary<EditFormConditionStep, ContentControl> _viewCache = new Dictionary<EditFormConditionStep, ContentControl>();

        public FormConditionEditorView()
        {
            this.InitializeComponent();

            DataContextChanged += OnDataContextChanged;
        }

        public FormConditionEditorViewModel ViewModel { get; private set; }

        /// <summary>
        /// If DataContext is not a FormConditionEditorViewModel, ViewModel becomes null and the
        /// refresh below clears the grid.
        /// </summary>
        private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            ViewModel = DataContext as FormConditionEditorViewModel;

            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
            
            InvalidateCurrentStepView();
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only CurrentStep changes start a transition, and the rebuild is queued through
            // BeginInvokeOnUI rather than run inline.
            if (e.PropertyName.Equals(nameof(FormConditionEditorViewModel.CurrentStep)))
            {
                Application.Current.BeginInvokeOnUI(InvalidateCurrentStepView);
            }
        }

        private void InvalidateCurrentStepView()
        {            
            if (ViewModel?.CurrentStep == null)
            {
                MainContentGrid.Children.Clear();
                return;
            }

            // The outgoing view is assumed to be the last child.
            if (MainContentGrid.Children.Count > 0)
            {
                var existingStepView = MainContentGrid.Children[MainContentGrid.Children.Count - 1];
                var existingStepTransform = (TranslateTransform)existingStepView.RenderTransform;

                var exitDirection = -1;
                if (ViewModel.NavigatingBack)
                {
                    exitDirection = 1;
                }
                // Forward moves slide the outgoing view left by the grid's full width and back
                // moves slide it right, so a 600-wide grid animates X to -600 or 600.
                existingStepTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(MainContentGrid.ActualWidth * exitDirection, _animationDuration));

                var fadeOutAnimation = new DoubleAnimation(1.0, 0.0, _animationDuration);
                fadeOutAnimation.Completed += (sender, args) =>
                {
                    // If the same step was re-added as the incoming view, it is now the last child
                    // and is kept rather than removed.
                    if (MainContentGrid.Children.IndexOf(existingStepView) != MainContentGrid.Children.Count - 1)
                    {
                        MainContentGrid.Children.Remove(existingStepView);
                    }
                };
                existingStepView.BeginAnimation(OpacityProperty, fadeOutAnimation);
            }

            TranslateTransform translateTransform;
            ContentControl contentControl;

            if (_viewCache.ContainsKey(ViewModel.CurrentStep))
            {
                contentControl = _viewCache[ViewModel.CurrentStep];
                translateTransform = (TranslateTransform)contentControl.RenderTransform;
            }
            else
            {
                translateTransform = new TranslateTransform();

                contentControl = new ContentControl
                {
                    Content = ViewModel.CurrentStep,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = translateTransform
                };

                _viewCache.Add(ViewModel.CurrentStep, contentControl);
            }

            // Removing and re-adding moves a cached view to the end, so it draws on top and
            // becomes the last child that the next transition treats as outgoing.
            MainContentGrid.Children.Remove(contentControl);
            MainContentGrid.Children.Add(contentControl);

            var animationDirection = 1;
            if (ViewModel.NavigatingBack)
            {
                animationDirection = -1;
            }

            // The incoming view starts one grid width away on the side opposite the exit and
            // slides to 0 while fading in.
            translateTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(MainContentGrid.ActualWidth * animationDirection, 0, _animationDuration));            
            contentControl.BeginAnimation(OpacityProperty, new DoubleAnimation(0.0, 1.0, _animationDuration));
        }
    }
}
