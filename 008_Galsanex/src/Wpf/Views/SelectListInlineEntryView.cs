/*
 * A WPF content control that shows a record value inline, with a gray prompt stacked above a
 * display view of the trait's value inside a rounded border. The prompt is bound to the editor's
 * Description and runs through this control's own Convert, which swaps in click-to-select or
 * click-to-edit text. When the DataContext becomes a RecordValueEditor, the control hands its
 * TraitData to the display view and listens for TraitData changes. Each DisplayValue change reruns
 * the help-text update, which hides the prompt and the border once a value exists.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using Galsanex.Models;
using Galsanex.Properties;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
	public class SelectListInlineEntryView : ContentControl, IValueConverter
	{
		public SelectListInlineEntryView()
		{
			TraitDataDisplayView = new TraitDataDisplayValueView
			{
				ViewContext = TraitDataViewContext.RecordEdit
			};
			HorizontalAlignment = HorizontalAlignment.Left;

			DescriptionText = new TextBlock
			{
				FontSize = 15,
				Foreground = Brushes.Gray,
				Margin = new Thickness(5),
				IsHitTestVisible = false,
				TextTrimming = TextTrimming.CharacterEllipsis
			};

			// The binding path resolves against the inherited DataContext, so the prompt follows
			// whichever RecordValueEditor is set, and Convert runs on every update.
			DescriptionText.SetBinding(
				TextBlock.TextProperty,
				new Binding(nameof(RecordValueEditor.Description)) { Converter = this }
			);

			MainBorder = new Border
			{
				BorderBrush = Brushes.LightGray,
				CornerRadius = new CornerRadius(4),
				BorderThickness = new Thickness(1),
				Padding = new Thickness(4),
				Child = new StackPanel
				{
					Children =
					{
						DescriptionText,
						TraitDataDisplayView
					}
				},
			};

			Content = MainBorder;
			DataContextChanged += OnDataContextChanged;
		}

		public Border MainBorder { get; }
		public TextBlock DescriptionText { get; }

		public RecordValueEditor ViewModel { get; private set; } = null!;

		public TraitDataDisplayValueView TraitDataDisplayView { get; }

		public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		{
			switch (value)
			{
				// Just in case this is set to the DataContext of this control
				case string description when description == ViewModel?.TraitData?.TraitName:
					// Example: with TraitName "Color" and a Description of "Color", this yields
					// ClickToEdit once DisplayValue is "Red", and ClickToSelectValue while
					// DisplayValue is empty.
					return string.IsNullOrEmpty(ViewModel?.TraitData?.DisplayValue)
						? StringResources.ClickToSelectValue
						: StringResources.ClickToEdit;
				// Just in case.
				// I believe this was added to deal with when the value comes empty (or not set) to XAML.
				case string description when string.IsNullOrWhiteSpace(description):
				case null:
					return StringResources.ClickToSelectValue;
			}

			return value;
		}

		public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		{
			return value;
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Detaches from the previous TraitData before attaching to the new one, so a replaced
			// editor no longer drives this control.
			if (ViewModel is not null)
			{
				ViewModel.TraitData.PropertyChanged -= OnTraitDataPropertyChanged;
			}

			if (DataContext is RecordValueEditor ev)
			{
				ViewModel = ev;
				TraitDataDisplayView.DataContext = ev.TraitData;

				ViewModel.TraitData.PropertyChanged += OnTraitDataPropertyChanged;
				InvalidateHelpTextVisibility();
			}
		}

		private void OnTraitDataPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(ViewModel.TraitData.DisplayValue):
					InvalidateHelpTextVisibility();
					break;
			}

			switch (e.PropertyName)
			{
				// The name is matched on TraitData's events, but the condition reads
				// ViewModel.IsSelected; focus moves on the UI thread, either directly or through
				// Dispatcher.Invoke.
				case nameof(ViewModel.IsSelected) when ViewModel.IsSelected:
					// If the is edited, we are going to hide this and try to give focus to
					// the value editor. However, if the item comes into focus ever, we
					// take it away since we are not in edit mode.
					if (Dispatcher.CheckAccess())
					{
						Keyboard.ClearFocus();
						Focus();
					}
					else
					{
						Dispatcher.Invoke(() =>
						{
							Keyboard.ClearFocus();
							Focus();
						});
					}
					break;
			}
		}

		private void InvalidateHelpTextVisibility()
		{
			// Invoke runs synchronously, so callers on other threads wait until the border and
			// prompt are updated; an empty DisplayValue restores the gray border and the visible
			// prompt.
			Dispatcher.Invoke(() =>
			{
				if (!string.IsNullOrEmpty(ViewModel.TraitData.DisplayValue))
				{
					MainBorder.BorderBrush = Brushes.Transparent;
					DescriptionText.Visibility = Visibility.Collapsed;
				}
				else
				{
					MainBorder.BorderBrush = Brushes.LightGray;
					DescriptionText.Visibility = Visibility.Visible;
				}
			});
		}
	}
}
