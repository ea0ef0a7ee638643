/*
 * Lists a project-setting reference layer as a grey, non-selectable option whose click runs the
 * supplied download action for this option instead of toggling selection.
 */
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Services;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public class ProjectSettingReferenceLayerOption : MapLayerOption
{
	public ProjectSettingReferenceLayerOption(
		ISelectableLayerMapViewModel map,
		ICascadingSelectionHost host,
		string layerName,
		OfflineReferenceLayerMetaData metaData,
		Func<ProjectSettingReferenceLayerOption, Task> downloadAction,
		AppIcon alternateActionIcon)
		: base(map, host, layerName, MapLayerType.ProjectSetting, false, AppIcon.Print, true)
	{
		this.MetaData = metaData;
		this.AlternateActionIcon = alternateActionIcon;
		// The command passes this option to the action, so the caller knows which layer to
		// download.
		this.AlternateActionCommand = new AsyncRelayCommand(() => downloadAction.Invoke(this));
		this.LayerStatusIconColor = "LightSlateGray";
		this.Color = "LightSlateGray";
		// Overrides the isSelectable value of true passed to the base constructor.
		this.IsSelectable = false;
	}

	public OfflineReferenceLayerMetaData MetaData { get; }

	protected override Task Click()
	{
		if (this.AlternateActionCommand != null)
		{
			return this.AlternateActionCommand.ExecuteAsync();
		}

		return base.Click();
	}
}
