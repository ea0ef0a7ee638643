/*
 * Builds workspace toolbar buttons, one per WorkspaceToolbarItems value. The constructor sets each
 * button's label, icon, priority and placement from that value. InvalidateIconColor rebuilds only
 * the icon from the same value. Clicks are passed on to the owning host page. All icons come from
 * one helper, so they share a size and theme colouring. A value outside the handled set throws in
 * both the constructor and InvalidateIconColor.
 */
using System;
using Xamarin.Forms;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Pages;

namespace Galsanex.Views
{
	public class WorkspaceToolbarItem : ToolbarItem
	{
		/// <summary>
		/// Page told about every click on this item through OnToolbarItemClicked.
		/// </summary>
		public WorkspaceHostPage Host { get; }
		/// <summary>
		/// Fixed at construction; it picks the text, icon, priority and placement here and the icon
		/// again in InvalidateIconColor.
		/// </summary>
		public WorkspaceToolbarItems Item { get; }

		/// <summary>
		/// Replaces IconImageSource with a newly built source so the theme colours are applied
		/// again; Text, Priority and Order are left as they are. Unlike the constructor, Search
		/// gets an icon here (Menu).
		/// </summary>
		public void InvalidateIconColor()
		{
			var icon = Item switch
			{
				WorkspaceToolbarItems.Search => Model.AppIcon.Menu,
				WorkspaceToolbarItems.Export => Model.AppIcon.Upload,
				WorkspaceToolbarItems.Edit => Model.AppIcon.Edit,
				WorkspaceToolbarItems.Delete => Model.AppIcon.Delete,
				WorkspaceToolbarItems.Filter => Model.AppIcon.Filter,
				WorkspaceToolbarItems.Layers => Model.AppIcon.Layers,
				WorkspaceToolbarItems.Sort => Model.AppIcon.Sort,
				WorkspaceToolbarItems.Columns => Model.AppIcon.Column,
				WorkspaceToolbarItems.Sync => Model.AppIcon.CloudSync,
				WorkspaceToolbarItems.Import => Model.AppIcon.Import,
				WorkspaceToolbarItems.ProjectEditor => Model.AppIcon.Project,
				WorkspaceToolbarItems.ManageGps => Model.AppIcon.Bluetooth,
				_ => throw new ArgumentOutOfRangeException()
			};
			IconImageSource = CreateAppIconImageSource(icon);
		}

		public WorkspaceToolbarItem(WorkspaceHostPage host, WorkspaceToolbarItems item)
		{
			Host = host;
			Item = item;
			// Items that set no Order keep the ToolbarItem default. Priority is set only on Export
			// 1, Import 2, ProjectEditor 3 and ManageGps 4; the rest keep the default of 0.
			switch (item)
			{
				// Search gets no text and no icon.
				case WorkspaceToolbarItems.Search:
					break;

				case WorkspaceToolbarItems.Export:
					Text = "Export";
					Priority = 1;
					Order = ToolbarItemOrder.Secondary;
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Upload);
					break;

				case WorkspaceToolbarItems.Edit:
					Text = "Edit";
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Edit);
					break;

				case WorkspaceToolbarItems.Delete:
					Text = "Delete";
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Delete);
					break;

				case WorkspaceToolbarItems.Filter:
					Text = "Filter";
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Filter);
					break;

				case WorkspaceToolbarItems.Layers:
					Text = "Layers";
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Layers);
					break;

				case WorkspaceToolbarItems.Sort:
					Text = "Sort";
					Order = ToolbarItemOrder.Secondary;
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Sort);
					break;

				case WorkspaceToolbarItems.Columns:
					Text = "Columns";
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Column);
					Order = ToolbarItemOrder.Secondary;
					break;

				case WorkspaceToolbarItems.Sync:
					Text = "Cloud Sync";
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.CloudSync);
					Order = ToolbarItemOrder.Secondary;
					break;

				case WorkspaceToolbarItems.Import:
					Text = "Import";
					Priority = 2;
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Import);
					Order = ToolbarItemOrder.Secondary;
					break;

				case WorkspaceToolbarItems.ProjectEditor:
					Text = "Project Editor";
					Priority = 3;
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Project);
					Order = ToolbarItemOrder.Secondary;
					break;

				case WorkspaceToolbarItems.ManageGps:
					Text = "Connect & Manage GPS";
					Priority = 4;
					IconImageSource = CreateAppIconImageSource(Model.AppIcon.Bluetooth);
					Order = ToolbarItemOrder.Secondary;
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(item), item, null);
			}
		}

		/// <summary>
		/// Every icon on these items is made here, so all are size 20 and take a theme colour
		/// chosen between the light and dark on-surface resources.
		/// </summary>
		private static AppIconImageSource CreateAppIconImageSource(Model.AppIcon icon)
		{
			var source = new AppIconImageSource { Icon = icon, Size = 20 };
			source.SetAppThemeColor(FontImageSource.ColorProperty, ResourceKeys.LightOnSurfaceColor,
				ResourceKeys.DarkOnSurfaceColor);
			return source;
		}

		protected override void OnClicked()
		{
			base.OnClicked();
			// Runs after the base call, so the item's own click handling comes first; the host
			// then gets this item and can act on its Item value.
			Host.OnToolbarItemClicked(this);
		}
	}
}
