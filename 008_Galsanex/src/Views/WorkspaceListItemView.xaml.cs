/*
 * Builds a rounded list-item card in code: a header row with a selection checkbox, icon, name and
 * date text, then a divider, then a cells layout that the containing cell compares against its
 * view model's cells. Two data triggers on Result.IsSelected swap the background and border
 * colors, and a tap behavior re-raises taps as ItemTapped. When the binding context changes, the
 * view moves its PropertyChanged subscription from the old view model to the new one. It forwards
 * each change through ViewModelPropertyChanged, so the containing cell can react without
 * subscribing itself.
 */
using System;
using System.ComponentModel;

using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

using Galsanex.Views.Behaviors;
using Galsanex.ViewModel;

namespace Galsanex.Views
{
	public class WorkspaceListItemView : Frame
	{
		public WorkspaceListItemView()
		{
			HasShadow = false;
			CornerRadius = 6;
			Margin = new Thickness(0, 6, 0, 0);
			Padding = new Thickness(0, 10);
			
			// Selected state gets the secondary surface and accent border; the theme is read once
			// here, so existing items keep the colors chosen at construction.
			Triggers.Add(new DataTrigger(typeof(Frame))
			{
				Value = true,
				Binding = new Binding(nameof(ViewModel.Result) + "." + nameof(ViewModel.Result.IsSelected)),
				Setters =
				{
					new Setter{ Property = Frame.BackgroundColorProperty, Value = ResourceKeys.IsDarkTheme ? ResourceKeys.DarkSurfaceSecondaryColor : ResourceKeys.LightSurfaceSecondaryColor },
					new Setter{ Property = BorderColorProperty, Value = ResourceKeys.SecondaryColor },
				}
			});

			// Mirrors the selected trigger so clearing IsSelected restores the plain surface and a
			// transparent border instead of leaving the selected colors in place.
			Triggers.Add(new DataTrigger(typeof(Frame))
			{
				Value = false,
				Binding = new Binding(nameof(ViewModel.Result) + "." + nameof(ViewModel.Result.IsSelected)),
				Setters =
				{
					new Setter{ Property = Frame.BackgroundColorProperty, Value = ResourceKeys.IsDarkTheme ? ResourceKeys.DarkSurfaceColor : ResourceKeys.LightSurfaceColor },
					new Setter{ Property = BorderColorProperty, Value = Color.Transparent },
				}
			});

			Behaviors.Add(InteractionBehavior.Create(OnListItemTapped));

			// Input transparency cascades to every cell view, so taps on cell content pass through
			// to the frame's tap behavior.
			CellsLayout = new ListViewCellsLayout
			{
				Margin = new Thickness(10, 0),
				InputTransparent = true,
				CascadeInputTransparent = true,
			};

			// Transparent but not cascading, so children such as the header checkbox can still
			// take input.
			var stackLayout = new StackLayout()
			{
				Spacing = 0,
				CascadeInputTransparent = false,
				InputTransparent = true,
				Children =
				{
					CreateListItemHeader(),
					new BoxView
					{
						HeightRequest = 1,
						Color = ResourceKeys.IsDarkTheme ? ResourceKeys.LightDividerOnSurfaceColor : Color.WhiteSmoke,
						TranslationY = -1,
						Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 25 : 15, 0, Device.Idiom == TargetIdiom.Tablet ? 25 : 15, 10),
						InputTransparent = true,
					},
					CellsLayout,
				}
			};

			Content = stackLayout;
		}

		public ListViewCellsLayout CellsLayout { get; }

		public RecordListItemViewModel ViewModel { get; private set; }


		#region Events

		public event EventHandler ItemTapped;

		public event EventHandler<PropertyChangedEventArgs> ViewModelPropertyChanged;

		#endregion

		#region Methods

		#region Events

		protected virtual void OnListItemTapped(object sender, EventArgs e)
		{
			ItemTapped?.Invoke(this, e);
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Rebinding the same instance returns early, which keeps the handler from being
			// attached twice.
			if (ViewModel == BindingContext)
			{
				return;
			}

			// Pushes the new context into Content so the header bindings resolve against it.
			SetInheritedBindingContext(Content, BindingContext);

			if (ViewModel != null)
			{
				// Detach from the previous view model first, or a reused view would keep
				// forwarding changes from an item it no longer shows.
				ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
			}

			// Any other context type gives null here, leaving no subscription.
			ViewModel = BindingContext as RecordListItemViewModel;

			if (ViewModel != null)
			{
				ViewModel.PropertyChanged += OnViewModelPropertyChanged;
			}
		}

		protected virtual void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ViewModelPropertyChanged?.Invoke(this, e);
		}

		#endregion


		private static View CreateListItemHeader()
		{
			var checkbox = new CheckBox
			{
				Color = ResourceKeys.SecondaryColor,
			};

			// IsChecked binds two-way by default, so ticking the box writes Result.IsSelected,
			// which fires the color triggers.
			checkbox.SetBinding(CheckBox.IsCheckedProperty, nameof(ViewModel.Result) + "." + nameof(ViewModel.Result.IsSelected));

			// The negative shift pulls the icon in toward the checkbox.
			var icon = new AppIconView
			{
				TranslationX = -8,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 16,
				InputTransparent = true,
				WidthRequest = 16,
			};
			icon.SetBinding(AppIconView.IconProperty, nameof(ViewModel.Result) + "." + nameof(ViewModel.Result.Icon));
			icon.SetBinding(AppIconView.IconColorProperty, nameof(ViewModel.Result) + "." + nameof(ViewModel.Result.Color));

			var dateOffsetLabel = new Label
			{
				Margin = new Thickness(2, 0),
				HorizontalOptions = LayoutOptions.End,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				VerticalOptions = LayoutOptions.Center,
				InputTransparent = true,
			};
			dateOffsetLabel.SetBinding(Label.TextProperty, nameof(ViewModel.DateSubtext));

			var nameLabel = new Label
			{
				Margin = new Thickness(2, 0),
				InputTransparent = true,
				VerticalOptions = LayoutOptions.Center,
				LineBreakMode = LineBreakMode.TailTruncation,
				MaxLines = 1,
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
			};
			nameLabel.SetBinding(Label.TextProperty, nameof(ViewModel.DisplayName));
			nameLabel.SetBinding(Label.TextColorProperty, nameof(ViewModel.Result) + "." + nameof(ViewModel.Result.Color));

			var headerContainerLayout = new DockLayout
			{
				InputTransparent = true,
				CascadeInputTransparent = false,
				Margin = new Thickness(Device.Idiom == TargetIdiom.Tablet ? 25 : 15, 0),
				Children =
				{
					checkbox,
					icon,
					dateOffsetLabel,
					nameLabel,
				}
			};

			// The checkbox, icon and name dock left in child order, while the date is pinned to
			// the right edge.
			DockLayout.SetDock(checkbox, Dock.Left);
			DockLayout.SetDock(icon, Dock.Left);
			DockLayout.SetDock(dateOffsetLabel, Dock.Right);
			DockLayout.SetDock(nameLabel, Dock.Left);

			return headerContainerLayout;
		}

		#endregion
	}
}
