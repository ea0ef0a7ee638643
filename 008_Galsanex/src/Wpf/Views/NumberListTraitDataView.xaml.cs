/*
 * Follows whatever object is the current data context, listening to its PropertyChanged events so
 * that both a new data context and an IsSelected change on it run the same focus step.
 */
namespace Galsanex.Wpf.Views
{
	#region Namespaces

	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Controls;

	#endregion


	#region NumberListTraitDataView class

	public partial class NumberListTraitDataView : UserControl
	{
		#region Construction

		public NumberListTraitDataView()
		{
			InitializeComponent();

			DataContextChanged += OnDataContextChanged;
		}

		#endregion


		/// <summary>
		/// Detaches from the old object before attaching to the new one, so a replaced view model
		/// no longer calls into this view.
		/// </summary>
		void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if(e.OldValue is INotifyPropertyChanged oldObj) {
				oldObj.PropertyChanged -= OnViewModelPropertyChanged;
			}

			if(e.NewValue is INotifyPropertyChanged newObj) {
				newObj.PropertyChanged += OnViewModelPropertyChanged;
			}

			FocusIfSelected();
		}


		void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The property is matched by its literal name.
			if(e.PropertyName == "IsSelected") {
				FocusIfSelected();
			}
		}


		void FocusIfSelected()
		{
		}
	}

	#endregion
}
