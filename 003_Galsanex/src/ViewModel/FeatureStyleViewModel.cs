namespace Galsanex.ViewModel;

using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents a view model for managing the feature style properties, including color, opacity, stroke thickness, and
/// point size.
/// </summary>
/// <remarks>This view model allows for dynamic updates to the style properties and provides a preview of the
/// selected style. The selectable colors and styles are collections that can be used to populate UI elements,
/// such as dropdown menus, for user interaction.</remarks>
public class FeatureStyleViewModel : ObservableObject, ISelectableColorHost
{
	private IList<MenuItem> _selectableColors;
	private MenuItem _selectedColor;
	private double _strokeThickness;
	private double _pointSize;
	private double _opacity;
	private MenuItem<StrokeStyle> _selectedLineStyle;
	private IList<MenuItem<StrokeStyle>> _selectableLineStyles;
	private ReferenceLayerFeatureStyle _style;
	private byte[] _sampleImage;
	private readonly Func<ReferenceLayerFeatureStyle, byte[]> _getImageForStyle;
	public FeatureStyleViewModel(ReferenceLayerFeatureStyle style, Func<ReferenceLayerFeatureStyle, byte[]> getImageForStyle)
	{
		// Colours are built before Style is assigned, because the Style setter and later setters
		// rely on SelectableColors being present.
		SelectableColors = SelectableIconsAndColors.GetSelectableColors(OnColorSelected, this, true);
		Style = style;

		// A missing point size becomes 0; the PointSize setter still stores the raw 0 while the
		// style receives the clamped value 1.
		PointSize = style.PointSize ?? 0d;
		// Line styles are only offered when the style has a stroke width, so SelectableLineStyles
		// stays null for styles without one and colour changes skip recolouring them.
		if (style.StrokeWidth.HasValue)
		{
			StrokeWidth = style.StrokeWidth.Value;
			SelectableLineStyles = [..Enum.GetValues(typeof(StrokeStyle)).OfType<StrokeStyle>().Select((o) => new MenuItem<StrokeStyle>(OnLineStyleSelected, o, o.ToDisplayText()))];
			SelectedLineStyle = SelectableLineStyles.FirstOrDefault(s => s.Key == style.StrokeStyle);
		}

		if (style.FillOpacity.HasValue) 
		{
			Opacity = style.FillOpacity.Value;
		}
		// A colour not in the palette is added at the front as a custom entry, so the saved colour
		// is always selectable.
		SelectedColor = SelectableColors.FirstOrDefault(f => f.Color == style.Color) ?? AddCustomColor(style.Color);
		// The setters above retarget the geometry; the loaded style keeps its own.
		Style = Style with { TargetGeometry = style.TargetGeometry };
		_getImageForStyle = getImageForStyle;
		// The preview delegate is optional; without it SampleImage stays null.
		if(getImageForStyle != null)
			SampleImage = getImageForStyle(style);
	}

	public ReferenceLayerFeatureStyle Style
	{
		get => _style;
		set
		{
			if(_style != value)
			{
				_style = value;
				OnPropertyChanged(nameof(Style));
				UpdateStylePreview();
			}
		}
	}

	public IList<MenuItem<StrokeStyle>> SelectableLineStyles
	{
		get => _selectableLineStyles;
		internal set => SetProperty(ref _selectableLineStyles, value);
	}

	/// <summary>
	/// Gets or sets the preview image for the style preview
	/// </summary>
	public byte[] SampleImage
	{
		get => _sampleImage;
		set
		{
			_sampleImage = value;
			OnPropertyChanged(nameof(SampleImage));
		}
	}

	/// <summary>
	/// Gets or set the current stroke thickness of the shape.
	/// </summary>
	public double StrokeWidth
	{
		get => _strokeThickness;
		set
		{
			// Widths outside 1–20 are clamped before comparison, so setting 25 twice raises only
			// one change.
			value = Math.Clamp(value, 1d, 20d);
			if (SetProperty(ref _strokeThickness, value))
			{
				// Changing the width also retargets the style to line geometry, which changes the
				// icon.
				Style = Style with { StrokeWidth = value, TargetGeometry = ReferenceLayerFeatureStyle.Geometry.Line };
				// The Style setter already refreshes the preview, so this second call renders the
				// same style again.
				UpdateStylePreview();
			}
		}
	}

	/// <summary>
	/// Gets or sets the opacity value.
	/// </summary>
	/// <remarks>This allows the user to set the opacity value to a new value.</remarks>
	public double Opacity
	{
		get => _opacity;
		set
		{
			// Opacity is a fraction from 0 to 1; editing it retargets the style to area geometry.
			value = Math.Clamp(value, 0d, 1d);
			if (SetProperty(ref _opacity, value))
			{
				Style = Style with { FillOpacity = value, TargetGeometry = ReferenceLayerFeatureStyle.Geometry.Polygon };
			}
		}
	}

	/// <summary>
	/// Gets or sets the point size.
	/// </summary>
	/// <remarks>This property has nothing to do with point size when viewing the report. This is solely for 
	/// map symbology</remarks>
	public double PointSize
	{
		get => _pointSize;
		set
		{
			if (SetProperty(ref _pointSize, value))
			{
				// Only the style value is clamped to 1–60 and rounded to one decimal, e.g. 72.46
				// is stored in the style as 60 and 3.14 as 3.1, while the property keeps the raw
				// input.
				Style = Style with { PointSize = Math.Round(Math.Clamp(value, 1d, 60d), 1), TargetGeometry = ReferenceLayerFeatureStyle.Geometry.Point };
			}
		}
	}

	/// <summary>
	/// Gets or sets the selectable colors
	/// </summary>
	public IList<MenuItem> SelectableColors
	{
		get => _selectableColors;
		internal set => SetProperty(ref _selectableColors, value);
	}

	/// <summary>
	/// Gets the name of the feature style
	/// </summary>
	public string Name => Style.Name;

	public AppIcon Icon => GetAppIcon();

	/// <summary>
	/// Gets or sets the selected color.
	/// </summary>
	/// <remarks>This property sets the resulting feature style color when changed</remarks>
	public MenuItem SelectedColor
	{
		get => _selectedColor;
		set
		{
			if (SetProperty(ref _selectedColor, value))
			{
				foreach (var item in SelectableColors)
				{
					// This assignment marks exactly one item selected and the rest unselected, and
					// the line-style swatches follow the chosen colour.
					if (item.IsSelected = value == item)
					{
						Style = Style with { Color = item.Color };
						if (SelectableLineStyles != null)
						{
							foreach (var l in this.SelectableLineStyles)
							{
								l.Color = item.Color;
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Gets or sets the line style.
	/// </summary>
	/// <remarks>This property sets the style when changed</remarks>
	public MenuItem<StrokeStyle> SelectedLineStyle
	{
		get => _selectedLineStyle;
		set
		{
			if (SetProperty(ref _selectedLineStyle, value))
			{
				foreach (MenuItem<StrokeStyle> item in SelectableLineStyles)
				{
					if (item.IsSelected = value == item)
					{
						Style = Style with { StrokeStyle = item.Key, TargetGeometry = ReferenceLayerFeatureStyle.Geometry.Line };
					}
				}
			}
		}
	}

	private void OnLineStyleSelected(MenuItem<StrokeStyle> obj)
	{
		SelectedLineStyle = obj;
	}

	private void OnColorSelected(MenuItem item)
	{
		SelectedColor = item;
		Style = Style with { Color = item.Color };
	}

	private AppIcon GetAppIcon()
	{
		if (Style.TargetGeometry != ReferenceLayerFeatureStyle.Geometry.Point)
		{
			return Style.TargetGeometry == ReferenceLayerFeatureStyle.Geometry.Polygon
				? AppIcon.WebSquare
				: AppIcon.ChevronRightDash;
		}
		// Point styles take their icon from the marker; unknown markers fall back to a circle.
		return Style.MarkerSymbol switch
		{
			Marker.Diamond => AppIcon.Diamond,
			Marker.Square => AppIcon.WebSquare,
			Marker.Triangle => AppIcon.Triangle,
			_ => AppIcon.Circle,
		};
	}

	private void UpdateStylePreview()
	{
		if (_getImageForStyle != null)
			SampleImage = _getImageForStyle(Style);
	}

	/// <summary>
	/// Adds a new color to the <c>SelectableColors</c> collection.
	/// </summary>
	/// <param name="color">The color to add to the selection options.</param>
	public MenuItem AddCustomColor(string color)
	{
		var item = new MenuItem(OnColorSelected, color: color, icon: AppIcon.Draw);
		// The list is replaced with a copy after inserting so bindings observing the property see
		// a new collection and refresh.
		SelectableColors.Insert(0, item);
		this.SelectableColors = new List<MenuItem>(SelectableColors);

		return item;
	}
}
