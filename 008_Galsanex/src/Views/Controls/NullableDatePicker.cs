using System;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A date picker whose value may be empty: NullableDate (two-way) follows the picked Date, and a
    /// date set on it moves the picker there; null leaves the picker where it is.
    /// </summary>
    public class NullableDatePicker : DatePicker
    {
        public static readonly BindableProperty NullableDateProperty = BindableProperty.Create(nameof(NullableDate), typeof(DateTime?), typeof(NullableDatePicker), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) =>
            {
                if (n is DateTime date)
                    ((NullableDatePicker)b).Date = date;
            });

        public NullableDatePicker()
        {
            DateSelected += (s, e) => NullableDate = e.NewDate;
        }

        public DateTime? NullableDate
        {
            get => (DateTime?)GetValue(NullableDateProperty);
            set => SetValue(NullableDateProperty, value);
        }
    }
}
