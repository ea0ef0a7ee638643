using System;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

public partial class StartScreenItemView : UserControl
	{
	public StartScreenItemView()
		{
		// Handler is attached before InitializeComponent so no Loaded is missed. Loaded can fire
		// again each time the item is re-shown.
		this.Loaded += OnItemLoaded;
		this.InitializeComponent();
		}

	private async void OnItemLoaded(object sender, RoutedEventArgs e)
		{
		// The null check stops a reload when the item is re-shown after its data has arrived.
		if (DataContext is StartScreenItem screenItem && screenItem.RelatedData == null)
			{
			// Load the related data asynchronously. Might be nice to do this in the viewmodel,
			// but there's a few complications
			try
				{
				await screenItem.LoadRelatedData();
				}
			catch (Exception ex)
				{
				App.Logger.LogWarning(screenItem.RecordName + " failed to load related data");
				App.Logger.LogError(ex, "Failed to load related start screen item data");
				}
			}
		}
	}
