/*
 * Wraps an offline reference layer as a selectable map layer option whose position offsets,
 * opacity and z-index can be overridden, each falling back to the layer's loaded metadata while
 * unset. Selection is kept in step with the map's SelectedOfflineLayers list, matched by file
 * name. A selection change loads metadata, adds or removes the list entry and, for user-made
 * changes, stores or deletes a local "ref_layers" setting. Clicking an MBTile or Image option
 * selects it first and then opens its settings message, hiding any open layer selector meanwhile.
 * Equality and hashing both rest on Filepath.
 */
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public class OfflineLayerOption : MapLayerOption
{
	private readonly OfflineLayer layer;
	private double? xOffsetMeters;
	private double? yOffsetMeters;
	private double? opacity;
	private string? filterText;
	private int? zIndex;
	private GeographicBoundingBox? boundingBox;

	public OfflineLayerOption(
		IMapLayerService mapLayerService,
		ISelectableLayerMapViewModel map,
		ICascadingSelectionHost host,
		OfflineLayer layer,
		AppIcon? layerStatusIcon = null,
		bool isSelectable = true,
		bool? isSelected = null)
		: base(map, host, layer.Name, MapLayerType.Offline, isSelected, layerStatusIcon, isSelectable)
	{
		this.MapLayerService = mapLayerService;
		this.OfflineType = layer.OfflineType;
		this.Layer = layer;
		this.XOffsetMeters = this.Layer.MetaData?.ImageMetaData?.XOffsetMeters;
		this.YOffsetMeters = this.Layer.MetaData?.ImageMetaData?.YOffsetMeters;

		// With no explicit selection given, the option counts as selected when the map already
		// lists a layer with the same file name.
		if (!isSelected.HasValue)
		{
			this.InvalidateSelected();
		}

		// Only MBTile and Image layers get the settings panel that Click opens.
		this.HasAdvancedOptions = this.OfflineType is OfflineType.MBTile or OfflineType.Image;
	}

	public OfflineLayer Layer
	{
		get => this.layer;
		private init => this.SetProperty(ref this.layer, value);
	}

	public string? Filepath => this.Layer.FullPath;

	public OfflineType OfflineType { get; }

	public IMapLayerService MapLayerService { get; }

	public double? XOffsetMeters
	{
		// A null override means the metadata value is used: with no override and a metadata
		// XOffsetMeters of 2.5 this returns 2.5, and after setting 0 it returns 0.
		get => this.xOffsetMeters ?? this.Layer.MetaData?.ImageMetaData?.XOffsetMeters;
		set => this.SetProperty(ref this.xOffsetMeters, value);
	}

	public double? YOffsetMeters
	{
		get => this.yOffsetMeters ?? this.Layer.MetaData?.ImageMetaData?.YOffsetMeters;
		set => this.SetProperty(ref this.yOffsetMeters, value);
	}

	public double? Opacity
	{
		get => this.opacity ?? this.Layer.MetaData?.Opacity;
		set => this.SetProperty(ref this.opacity, value);
	}

	public string? FilterText
	{
		get => this.filterText;
		set => this.SetProperty(ref this.filterText, value);
	}

	public int? ZIndex
	{
		get => this.zIndex ?? this.Layer.MetaData?.ZIndex;
		set => this.SetProperty(ref this.zIndex, value);
	}

	public GeographicBoundingBox? BoundingBox
	{
		get => this.boundingBox ?? this.Layer.BoundingBox;
		set => this.boundingBox = value;
	}

	/// <inheritdoc />
	public override bool Equals(object? obj)
	{
		if (obj == null)
		{
			return false;
		}

		// && binds tighter than ||, so this reads as: the same instance, or the same runtime type
		// with an equal Filepath via the typed overload below.
		return ReferenceEquals(this, obj) || obj.GetType() == this.GetType() && this.Equals((OfflineLayerOption)obj);
	}

	protected override async Task Click()
	{
		switch (this.OfflineType)
		{
			case (OfflineType.MBTile or OfflineType.Image):
				{
					// Selecting first lets OnIsSelectedChanged load the metadata before the
					// settings are shown.
					if (this.IsSelected != true)
					{
						await this.SetIsSelected(true, SelectionChangeSource.Self, this);

						var watch = Stopwatch.StartNew();
						// For vector tiles whose style metadata has not arrived yet, poll every 2
						// ms for at most about one second; after that the settings open anyway.
						while (this.Layer.MetaData is
							{
								IsVectorTile: true,
								StyleMetaData: null,
							}
							&& watch.Elapsed.TotalSeconds <= 1)
						{
							await Task.Delay(2);
						}
					}

					await this.ShowReferenceLayerSettings();
					return;
				}
			default:
				{
					break;
				}
		}

		await base.Click();
	}

	private async Task ShowReferenceLayerSettings()
	{
		IMapLayerSelectorMessage? previousMsg = null;

		// An open layer selector is hidden while the settings show, and the AfterHidden callback
		// shows it again once the settings message closes.
		if (this.Map.LayerSelectorMessage?.IsShowing ?? false)
		{
			previousMsg = this.Map.LayerSelectorMessage;
			await this.Map.LayerSelectorMessage.Hide();
		}

		var settingsMsg = new ReferenceLayerSettingsMessage(this);
		if (previousMsg != null)
		{
			settingsMsg.AfterHidden(async (_) => await previousMsg.Show());
		}

		await settingsMsg.Show();
	}

	public event EventHandler? ZoomToBounds;

	public void RaiseZoomToBounds()
	{
		this.ZoomToBounds?.Invoke(this, EventArgs.Empty);
	}

	public override int GetHashCode()
	{
		// Matches Equals: options with the same Filepath hash alike, and a null path hashes to 0.
		return this.Filepath?.GetHashCode() ?? 0;
	}

	protected bool Equals(OfflineLayerOption other)
	{
		return string.Equals(this.Filepath, other.Filepath);
	}

	protected override async Task OnIsSelectedChanged(bool? previous, bool? value, SelectionChangeSource source, CascadingSelectionItem? originator)
	{
		// Matched by file name, so the entry found can be a different instance for the same file.
		var existing = this.Map.SelectedOfflineLayers.FirstOrDefault(x => x.Layer.FileName == this.Layer.FileName);

		// Disconnect tracking from a reference layer

		if (value == true && this.Map.AutoTrack)
		{
			this.Map.AutoTrack = false;
		}

		// Adding only when nothing is listed yet keeps one entry per file name.
		if (value == true && existing == null)
		{
			if (this.Layer.MetaData == null)
			{
				try
				{
					var mgr = this.Host.App.Ioc.Get<IReferenceLayerManager>();
					await this.Layer.LoadMetaData(mgr);

					// Seed the overrides from the freshly loaded metadata.
					this.XOffsetMeters = this.Layer.MetaData?.ImageMetaData?.XOffsetMeters;
					this.YOffsetMeters = this.Layer.MetaData?.ImageMetaData?.YOffsetMeters;
					this.Opacity = this.Layer.MetaData?.Opacity;
					this.ZIndex = this.Layer.MetaData?.ZIndex;
				}
				catch (Exception ex)
				{
					this.Logger.LogWarning(ex, "Failed to load reference layer metadata");
					await ToastNotification.ShowError(StringResources.Map_LayerFailedToLoadMessage);
					// On failure the option is neither added to the list nor passed on to the base
					// handler.
					return;
				}
			}
			else
			{
				// Metadata already exists, so only a missing extent is refreshed.
				await this.Layer.ReloadMissingExtentAsync(this.Host.App.Ioc.Get<IReferenceLayerManager>(), this.Logger);
			}

			this.Map.SelectedOfflineLayers.Add(this);
		}
		else if (value != true && existing != null)
		{
			this.Map.SelectedOfflineLayers.Remove(existing);
		}

		// Persist user-driven toggles so the user's last selection survives
		// across sessions. Programmatic / restore-path / project-wide
		// selections don't persist here.
		if (source == SelectionChangeSource.Self)
		{
			try
			{
				var storage = this.Host.App.Ioc.Get<Model.IProjectStorage>();

				// A null value neither saves nor deletes the setting.
				if (value == true)
				{
					await storage.SaveSettingAsync(
						"ref_layers",
						this.Layer.FileName,
						true,
						Galsanex.Storage.SettingType.Local);
				}
				else if (value == false)
				{
					await storage.DeleteSetting(
						"ref_layers",
						this.Layer.FileName,
						Galsanex.Storage.SettingType.Local);
				}
			}
			catch (Exception ex)
			{
				this.Logger.LogWarning(ex, "Failed to persist user-selected reference layer toggle");
			}
		}

		await base.OnIsSelectedChanged(previous, value, source, originator);
	}

	private void InvalidateSelected()
	{
		this.IsSelected = this.Map.SelectedOfflineLayers.Any(x => x.Layer.FileName == this.Layer.FileName);
	}
}
