/*
 * Code-behind for a XAML user control with no logic of its own; the constructor only builds the
 * markup-defined content through InitializeComponent.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Georeferencing
{
	public partial class CoordinateEntryCard : UserControl
	{
		public CoordinateEntryCard()
		{
			this.InitializeComponent();
		}
	}
}
