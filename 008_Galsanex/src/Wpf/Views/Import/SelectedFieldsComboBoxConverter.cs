/*
 * Value converter that lets a ComboBox binding exchange a selection of importable fields,
 * translating in both directions between the typed list and a plain object list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views.Import
{
	internal class SelectedFieldsComboBoxConverter : IValueConverter
	{
		public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
		{
			// Any other input, including null, converts to null rather than throwing.
			if (!(value is IList<ImportableFieldViewModel> selectedFields))
			{
				return null;
			}
			return selectedFields.Cast<object>().ToList();
		}

		public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is IList<object> comboboxElements))
			{
				return null;
			}
			// OfType drops nulls and elements of any other type. For example, a list holding one
			// field view model and one string converts back to a list with just that field.
			return comboboxElements.OfType<ImportableFieldViewModel>().ToList();
		}
	}
}
