/*
 * WPF value converter that turns a RecordTypeLayout into a localized display string: Default gets
 * the vertical layout label and SingleEntrySpreadsheet the horizontal one. Values that are not a
 * RecordTypeLayout pass through unchanged, and converting back is not supported.
 */
using System;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.Wpf.Properties;

namespace Galsanex.Wpf.Views
{
    public class FormLayoutToDisplayConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is RecordTypeLayout layout)
            {
                switch (layout)
                {
                    case RecordTypeLayout.Default:
                        return StringResources.RecordType_LayoutVertical;
                    case RecordTypeLayout.SingleEntrySpreadsheet:
                        return StringResources.RecordType_LayoutHorizontal;
                    default:
                        // Any other RecordTypeLayout value throws instead of falling back, so each
                        // new layout member needs its own case here.
                        throw new ArgumentOutOfRangeException();
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
