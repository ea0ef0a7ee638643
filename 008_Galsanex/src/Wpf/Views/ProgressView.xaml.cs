using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(IProgressViewModel))]
public partial class ProgressView : UserControl, IWinView<IProgressViewModel>
{
    /// <summary>
    /// Holds the view model passed to BindViewModel; while null, ViewModel falls back to reading
    /// DataContext.
    /// </summary>
    private IProgressViewModel? _boundViewModel;

    public ProgressView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gets the ViewModel that was bound to this view at construction.
    /// </summary>
    public IProgressViewModel ViewModel
    {
        get
        {
            // Prefers the explicitly bound view model; otherwise reads DataContext, which may
            // still be null despite the null-forgiving operator.
            return _boundViewModel ?? SafeCastDataContext()!;
        }
    }

    /// <summary>
    /// The <see cref="IViewModel"/> that is bound to this view.
    /// It's recommended to use <see cref="ViewModel"/> for a strongly typed value if this instance is
    /// a <see cref="IWinView{TViewModel}"/> of TViewModel.
    /// </summary>
    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Provide the view with the ViewModel to use.
    /// While this method has some overhead, it is <see href="https://docs.microsoft.com/en-us/dotnet/desktop/wpf/data/data-binding-overview">the way to take advantage of data binding in WPF</see>.
    /// The view will not provide synchronization context during execution of this method.
    /// </summary>
    /// <param name="viewModel">
    /// Pass <see langword="null"/> to remove the current ViewModel.
    /// </param>
    /// <exception cref="ArgumentException">
    /// The arugment did not derive from <see cref="IViewModel"/>.
    /// </exception>
    public void BindViewModel(IProgressViewModel? viewModel)
    {
        // clean up event handlers of current viewmodel
        if (ViewModel != null)
        {
            // Handlers come off the previous view model before the new one is stored, so a
            // replaced view model no longer raises events into this view.
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext is a dependency property and may only be set on the UI thread, so calls from
        // other threads are marshalled through the dispatcher.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;

            if (viewModel != null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            // Invoke runs synchronously, so the new view model is in place when BindViewModel
            // returns.
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    /// <summary>
    /// Reads DataContext on the dispatcher thread, because dependency properties cannot be read
    /// from other threads.
    /// </summary>
    private IProgressViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as IProgressViewModel;
        }
        else
        {
            return Dispatcher.Invoke<IProgressViewModel?>(new Func<IProgressViewModel?>(() =>
            {
                return DataContext as IProgressViewModel;
            }));
        }
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // The cast throws InvalidCastException when a view model of another type is passed; null
        // passes through and unbinds.
        BindViewModel((IProgressViewModel)viewModel);
    }

    /// <summary>
    /// Only unsubscribes from Disposed; the bound field and DataContext keep referring to the
    /// disposed view model.
    /// </summary>
    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not IProgressViewModel viewModel)
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not IProgressViewModel viewModel)
        {
            return;
        }

    }

}
