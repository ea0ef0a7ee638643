/*
 * Two one-way XAML converters that show and size the error list from an error collection. Each
 * returns itself from ProvideValue, so it can be used inline as a markup extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using DevExpress.DataAccess.Native.ExpressionEditor;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    public class ExpressionErrorsToErrorsListVisibilityConverter : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Visibility.Collapsed;
            // A non-null value must be an IEnumerable of ErrorInfo, or the cast throws. Both null
            // and an empty collection collapse the list.
            var errors = (IEnumerable<ExpressionEditorController.ErrorInfo>)value;
            return errors.Any() ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    public class ExpressionErrorsToErrorsListHeightConverter : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        /// <summary>
        /// The star weight given to the row while errors exist. If it is never set, it stays 0.
        /// </summary>
        public double Stars { get; set; }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return GridLength.Auto;
            var errors = (IEnumerable<ExpressionEditorController.ErrorInfo>)value;
            // With Stars = 2 and at least one error, the row gets 2*. With no errors it shrinks to
            // Auto.
            return errors.Any() ? new GridLength(Stars, GridUnitType.Star) : GridLength.Auto;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
