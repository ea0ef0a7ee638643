using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

/// <summary>
/// ViewModel for the SortOptionsView.
/// </summary>
public class SortOptionsViewModel : ScreenViewModel<SortOptionsMessage>
{
	private AsyncRelayCommand? _hideCommand;

	/// <summary>
	/// Gets the command to hide this screen.
	/// </summary>
	public AsyncRelayCommand HideCommand => _hideCommand ??= new AsyncRelayCommand(Hide);

	/// <summary>
	/// Gets the SortOptions for the view.
	/// </summary>
	public IReadOnlyList<SortOptionItem>? SortOptions => Message?.Parent?.SortOptions;

	/// <inheritdoc />
	public override async Task OnAppeared(SortOptionsMessage message)
	{
		await base.OnAppeared(message);
		// Raised after appearing because Message, and with it Parent, may not be available when
		// the view first binds.
		OnPropertyChanged(nameof(SortOptions));
	}
	
	private async Task Hide()
	{
		// TryHide may decline, in which case the screen stays open.
		await Message.TryHide().ConfigureAwait(false);
	}
}
