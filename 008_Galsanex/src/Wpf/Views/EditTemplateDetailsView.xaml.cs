/*
 * Code-behind for the template details view tied to EditTemplateDetailsViewModel. It exposes the
 * view model through IView, preferring the bound field over DataContext, and handles text box
 * Loaded events so that existing text is focused and selected.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for EditTemplateDetailsView.xaml
    /// </summary>
    [SuppressMessage("Design", "RCS1021:Convert lambda expression body to expression body.")]
    [AutoView(typeof(EditTemplateDetailsViewModel))]
    public partial class EditTemplateDetailsView : UserControl, IView<EditTemplateDetailsViewModel>
    {
        private EditTemplateDetailsViewModel? _boundViewModel;

        public EditTemplateDetailsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles Loaded for text boxes; senders of any other type are ignored.
        /// </summary>
        private void OnTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBlock)
                return;

            // Empty or whitespace-only boxes keep their default focus and get no selection.
            if (string.IsNullOrWhiteSpace(textBlock?.Text))
                return;

            // Focus comes before SelectAll so the selection is visible and typing replaces the
            // whole existing text.
            textBlock.Focus();
            textBlock.SelectAll();
        }

        /// <summary>
        /// Null when nothing is bound and DataContext holds no EditTemplateDetailsViewModel.
        /// </summary>
        public EditTemplateDetailsViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

        IViewModel? IView.ViewModel => ViewModel;

        /// <summary>
        /// Reads DataContext directly on the UI thread, and from other threads through
        /// Dispatcher.Invoke, because dependency properties may only be read on their owning
        /// thread.
        /// </summary>
        private EditTemplateDetailsViewModel? SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
                return DataContext as EditTemplateDetailsViewModel;

            return Dispatcher.Invoke(() => DataContext as EditTemplateDetailsViewModel);
        }

        /// <summary>
        /// The cast throws InvalidCastException when given a view model of another type.
        /// </summary>
        void IView.BindViewModel(IViewModel viewModel)
        {
            BindViewModel((EditTemplateDetailsViewModel) viewModel);
        }

        private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not EditTemplateDetailsViewModel viewModel)
                return;
        }
    }
}
