/*
 * Keeps the view's ContentGrid minimum height in step with the available height: size changes of
 * both the control and the grid run through one check that can raise or lower MinHeight. On
 * construction it also records an analytics event, and text boxes hooked to OnTextBoxLoad take
 * keyboard focus when loaded.
 */
namespace Galsanex.Wpf.Views
{
	#region Namespaces

	using System;
	using System.Windows;
	using System.Windows.Controls;

	using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
	using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
	using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
	using DorneBex.Wpf;

	#endregion


	#region NewTraitView class

	[AutoView(typeof(Galsanex.ViewModel.NewTraitViewModel))]
	public partial class NewTraitView : UserControl, IView<Galsanex.ViewModel.NewTraitViewModel>
	{
		public NewTraitView()
		{
			InitializeComponent();

			// treatment for docking panel
			SizeChanged += OnSizeChanged;

			AnalyticsWrapper.TrackEvent("Add Field");
		}


		#region Event Handling

		void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			InvalidateMinHeight();
		}


		/// <summary>
		/// Casts to FrameworkElement, so any element can use this handler to take focus once it has
		/// loaded.
		/// </summary>
		void OnTextBoxLoad(object sender, RoutedEventArgs e)
		{
			var textBox = (FrameworkElement)sender;
			textBox.Focus();
		}


		void OnContentSizeChanged(object sender, SizeChangedEventArgs e)
		{
			InvalidateMinHeight();
		}

		#endregion


		/// <summary>
		/// Skips unlaid-out grids and controls under 250 high; e.g. ActualHeight 400, grid 300,
		/// MinHeight 0 gives MinHeight = min(250, 300) = 250, keeping 150 spare.
		/// </summary>
		void InvalidateMinHeight()
		{
			if(ContentGrid.ActualHeight <= 0) {
				return;
			}

			if(ActualHeight < 250) {
				return;
			}

			if(ContentGrid.ActualHeight > ContentGrid.MinHeight
				|| ContentGrid.ActualHeight > ActualHeight - 150) {
				ContentGrid.MinHeight = Math.Min(ActualHeight - 150, ContentGrid.ActualHeight);
			}
		}
	}

	#endregion
}
