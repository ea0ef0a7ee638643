using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Models;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Picks an input view for each editor type and caches one template per concrete type for the life
/// of the selector, except for types whose view depends on the instance.
/// </summary>
public class TraitDataInputTemplateSelector : DataTemplateSelector
{
	//  We create new DataTemplate objects and we WANT to cache them here, for the lifetime of the application.
	//  "Caching" most WPF UI controls is a horrible idea, but one of the few cases where it should be done
	//  The WPF designer gets mad at this warning, but it's fine.
	#pragma warning disable WPF0041
	private readonly Dictionary<Type, DataTemplate> _dataTemplateDictionary = new();
	#pragma warning restore WPF0041

	/// <inheritdoc />
	public override DataTemplate? SelectTemplate(
		object? item,
		DependencyObject container
	)
	{
		// Only positive results are cached, so types with no template run the full type check on
		// every call.
		if (item is not null && _dataTemplateDictionary.ContainsKey(item.GetType()))
		{
			return _dataTemplateDictionary[item.GetType()];
		}

		// A null item falls through to the base selector, because HasTemplate returns false for
		// null.
		if (HasTemplate(item, out var template))
		{
			if (item is not null and not DateTimeTraitDataEditor and not StringTraitDataArrayEditor)
			{
				_dataTemplateDictionary.Add(item.GetType(), template);
			}

			return template;
		}

		return base.SelectTemplate(item, container);
	}

	public bool HasTemplate(object? viewModel)
	{
		return HasTemplate(viewModel, out _);
	}

	/// <summary>
	/// Case order matters: subclasses must come before their base types. The read-only date case
	/// must follow the editable one so that only editable dates get DateTraitDataView.
	/// </summary>
	public bool HasTemplate(object? viewModel, out DataTemplate? template)
	{
		Type? viewDefinition;

		switch (viewModel)
		{
			case StringTraitDataEditor:
				template = null;
				return false;

			case MultiSelectArrayEditor:
				viewDefinition = typeof(CheckboxTraitDataView);
				break;

			case SelectableListArrayEditor:
				viewDefinition = typeof(SelectableListInputView);
				break;

			case StringTraitDataArrayEditor stringTraitDataArrayEditor:
				// Only number-valued string arrays get a view; any other string array uses the
				// default template.
				if (stringTraitDataArrayEditor.Trait.ValueType == TraitValueType.NumberArray)
				{
					viewDefinition = typeof(NumberListTraitDataView);
				}
				else
				{
					template = null;
					return false;
				}

				break;

			case DateTimeTraitDataEditor { ReadOnly: false }:
				viewDefinition = typeof(DateTraitDataView);
				break;
			case DateTimeTraitDataEditor:
				template = null;
				return false;

			case DateRangeTraitDataEditor:
				viewDefinition = typeof(DateRangeTraitDataView);
				break;

			case DecimalTraitDataEditor:
				viewDefinition = typeof(NumberTraitDataView);
				break;

			case DecimalArrayEditor:
				viewDefinition = typeof(NumberListTraitDataView);
				break;

			case BoolTraitDataEditor:
				viewDefinition = typeof(BoolTraitDataView);
				break;

			case LinkTraitDataEditor:
				template = null;
				return false;

			case NumberTraitDataEditor:
				viewDefinition = typeof(NumberTraitDataView);
				break;

			case NumberArrayEditor:
				viewDefinition = typeof(NumberListTraitDataView);
				break;

			case RatingTraitDataEditor:
				viewDefinition = typeof(RatingTraitDataView);
				break;

			case AttachmentItemEditor:
				viewDefinition = typeof(AttachmentTraitDataView);
				break;

			case PickListTraitDataEditor:
				viewDefinition = typeof(PickListTraitDataView);
				break;

			case AttachmentArrayEditor:
				viewDefinition = typeof(AttachmentListTraitDataView);
				break;

			case GeoSpatialTraitDataEditor:
				template = null;
				return false;

			default:
				template = null;
				return false;
		}

		// The template is keyed to the runtime type, so a subclass gets its own cache entry.
		var dataTemplate = new DataTemplate(viewModel.GetType())
		{
			VisualTree = new FrameworkElementFactory(viewDefinition)
		};
		
		template = dataTemplate;
		return true;
	}
}
