using System;
using DataTemplate = Xamarin.Forms.DataTemplate;
using DataTemplateSelector = Xamarin.Forms.DataTemplateSelector;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;
using DevicePlatform = Xamarin.Essentials.DevicePlatform;
using FontAttributes = Xamarin.Forms.FontAttributes;
using Grid = Xamarin.Forms.Grid;
using Label = Xamarin.Forms.Label;
using WorkspaceType = Galsanex.Storage.Model.MetaData.WorkspaceType;
using WorkspaceTypeViewModel = Galsanex.ViewModel.Workspaces.WorkspaceTypeViewModel;

namespace Galsanex.Views
{
	public sealed class WorkspaceDataTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// The default data template to be used.
		/// </summary>
		public DataTemplate DefaultTemplate { get; set; }

		/// <summary>
		/// The data template to be used for list workspace types.
		/// </summary>
		public DataTemplate ListTemplate { get; set; }

		/// <summary>
		/// The data template to be used for list workspace types on iOS devices specifically.
		/// </summary>
		public DataTemplate ListiOSTemplate { get; set; }

		/// <summary>
		/// The data template to be used for the map workspace type.
		/// </summary>
		public DataTemplate MapTemplate { get; set; }

		/// <summary>
		/// The data template to be used for the Details/Blank workspace type.
		/// </summary>
		public DataTemplate DetailsTemplate { get; set; }

		/// <summary>
		/// Built once on first use and shared by every selector instance, so each mismatch returns
		/// the same template object.
		/// </summary>
		private static readonly Lazy<DataTemplate> UnMatchedTemplate = new Lazy<DataTemplate>(() =>
		{
			return new DataTemplate(() =>
			{
				var layout = new Grid();
				var text = new Label { FontAttributes = FontAttributes.Bold };
				text.Text = $"Unexpected item type provided to {nameof(WorkspaceDataTemplateSelector)}";
				layout.Children.Add(text);
				return layout;
			});
		});

		protected override DataTemplate OnSelectTemplate(object item, Xamarin.Forms.BindableObject container)
		{
			// Null and any other item type fail this pattern and get the error template rather
			// than DefaultTemplate.
			if (item is not WorkspaceTypeViewModel workspace)
				return UnMatchedTemplate.Value;

			switch (workspace.Type)
			{
				case WorkspaceType.List:
				case WorkspaceType.ListSelection:
				case WorkspaceType.Rows:
				case WorkspaceType.FixedRows:
				case WorkspaceType.Todo:
				case WorkspaceType.History:
					// On iOS only ListiOSTemplate is tried. ListTemplate is never used there, so a
					// missing iOS template falls straight to DefaultTemplate.
					return (DeviceInfo.Platform == DevicePlatform.iOS ? ListiOSTemplate : ListTemplate) ?? DefaultTemplate;
				case WorkspaceType.Map:
					return MapTemplate ?? DefaultTemplate;
				case WorkspaceType.Details:
				case WorkspaceType.Blank:
					return DetailsTemplate ?? DefaultTemplate;
				default:
					// Workspace types not listed above land here, and the result is null if
					// DefaultTemplate is unset.
					return DefaultTemplate;
			}
		}
	}
}
