// Stand-in for Xamarin.CommunityToolkit: the value converters used by the pages.
using System.Collections;
using System.Globalization;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : throw new ArgumentException("Value is not a valid boolean", nameof(value));

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Convert(value, targetType, parameter, culture);
    }

    public class IsNullOrEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            IsNullOrEmpty(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();

        /// <summary>Null, an empty or blank string, or an empty collection.</summary>
        internal static bool IsNullOrEmpty(object value) =>
            value switch
            {
                null => true,
                string text => string.IsNullOrWhiteSpace(text),
                IEnumerable items => !items.GetEnumerator().MoveNext(),
                _ => false
            };
    }

    public class IsNotNullOrEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            !IsNullOrEmptyConverter.IsNullOrEmpty(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>True when the value differs from the converter parameter.</summary>
    public class NotEqualConverter : IValueConverter
    {
        /// <summary>
        /// The library's NotEqualConverter compares only with Equals, but this stub also treats
        /// matching ToString forms as equal. For example, int 5 against a XAML parameter "5" gives
        /// false here and true in the library.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            !Equals(value, parameter) && !Equals(value?.ToString(), parameter?.ToString());

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public enum MultiBindingCondition
    {
        None,
        All,
        Any,
        Exact,
        GreaterThan,
        LessThan
    }

    /// <summary>Folds several booleans into one: none, all, any, or exactly/more/fewer than Count true.</summary>
    public class VariableMultiValueConverter : IMultiValueConverter
    {
        public MultiBindingCondition ConditionType { get; set; }

        public int Count { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0)
            {
                return false;
            }

            var trueCount = values.Count(v => v is bool b && b);
            return ConditionType switch
            {
                MultiBindingCondition.All => trueCount == values.Length,
                MultiBindingCondition.Any => trueCount > 0,
                MultiBindingCondition.Exact => trueCount == Count,
                MultiBindingCondition.GreaterThan => trueCount > Count,
                MultiBindingCondition.LessThan => trueCount < Count,
                _ => trueCount == 0
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            if (value is not bool b || targetTypes == null)
            {
                return null;
            }

            // Only All can be undone: true means every source was true.
            return ConditionType == MultiBindingCondition.All && b
                ? targetTypes.Select(_ => (object)true).ToArray()
                : null;
        }
    }
}
