/*
 * Turns a Trait or RelatedTrait cell into its inner view model and returns other cells and all
 * other values unchanged, so templates can bind straight to the renderer.
 */
using System;
using System.Globalization;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Xamarin.Forms;

namespace Galsanex.Views
{
	public class TraitDataRendererContextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RecordDataCellViewModel headerColumn)
            {
                // Example: a Trait cell with a SelectListRenderer yields that renderer, while a
                // cell with a null inner view model yields the cell itself.
                if ((headerColumn.Header.Type == RecordColumnHeaderType.RelatedTrait 
                    || headerColumn.Header.Type == RecordColumnHeaderType.Trait)
                    && headerColumn.ViewModel != null)
                    return headerColumn.ViewModel;
                return headerColumn;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way use is supported.
            throw new NotSupportedException();
        }
    }
}
