using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using System.Windows;
using System.Windows.Input;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for DateTraitDataInputItem.xaml
    /// </summary>
    public partial class DateTraitDataInputItem
    {
        private DateTimeTraitDataEditor _viewModel;

        public DateTraitDataInputItem()
        {
            InitializeComponent();
            this.DataContextChanged += this.OnDataContextChanged;
        }

		/// <summary>
		/// Keys that map to a numpad key go to the editor, which decides whether the key was
		/// consumed; other keys pass through untouched.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			if (this._viewModel is null)
			{
				return;
			}

			NumPadKey? key = NumPadView.ToNumPadKey(e);

			if (key is not null)
			{
				// The editor's handler is asynchronous, but Handled must be set before this method
				// returns, so the call blocks until it finishes.
				e.Handled = SyncOverAsync.RunSync<bool>(() => this._viewModel.HandleNumPadKey(key.Value));
			}
		}

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
	        // Unsubscribe from the previous editor first so a replaced data context no longer
	        // drives this item's selection.
	        if (this._viewModel is not null)
	        {
				this._viewModel.Selected -= this.OnViewModelSelected;
	        }

	        if (e.NewValue is DateTimeTraitDataEditor vm)
	        {
		        this._viewModel = vm;
		        this._viewModel.Selected += this.OnViewModelSelected;
	        }

	        this.InvalidateSelection();
        }

        private void OnViewModelSelected(object sender, System.EventArgs e)
        {
	        this.InvalidateSelection();
        }

        /// <summary>
        /// Assumes an editor has already been attached; a data context of another type would leave
        /// it null here.
        /// </summary>
        private void InvalidateSelection()
        {
	        // Uses a non-short-circuit AND, so both IsSelected and IsVisible are always evaluated.
	        if (this._viewModel.IsSelected & this.IsVisible)
	        {
		        if (MainWindow.Main.TouchKeyboardDecorator.KeyboardShowing)
				{
					MainWindow.Main.TouchKeyboardDecorator.HideKeyboard();
				}

				// Attempt to give focus to the selected date button
				if (this.Dispatcher.CheckAccess())
				{
					this.DateButton.Focus();
				}
				else
				{
					// This is possible if the UI has virtualized this item in a list
					this.Dispatcher.BeginInvoke(() => this.DateButton.Focus());
				}

				if (!this._viewModel.HasDateComponentSelected)
				{
					// The ViewModel typically selects the first available component, but if we're here
					// it means we are able to give focus, and we're not configured to automatically
					// push the user to the day or year properties
					this._viewModel.IsMonthSelected = true;
				}
	        }
	        else if (!this._viewModel.IsSelected)
	        {
		        // A deselected item clears all three date components so none stays highlighted.
		        this._viewModel.IsMonthSelected = this._viewModel.IsDaySelected = this._viewModel.IsYearSelected = false;
	        }
        }
	}
}
