/*
 * Maps a bound boolean to a WPF Visibility, optionally inverted, for one-way bindings only.
 */
namespace Fenrivio2.Converters
{
    using System;
    using System.Windows.Data;
    using System.Windows;

    internal class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The target must be Visibility, and the value must be a boxed bool for the casts
            // below.
            if (targetType != typeof(Visibility))
                throw new InvalidOperationException("The target must be a boolean");

            // With Negate set, true hides and false shows. UseCollapsed picks Collapsed, which
            // frees layout space, over Hidden, which keeps it.
            if (Negate)
                return (bool)value ? (UseCollapsed ? Visibility.Collapsed : Visibility.Hidden) : Visibility.Visible;

            return (bool)value ? Visibility.Visible : (UseCollapsed ? Visibility.Collapsed : Visibility.Hidden);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public bool Negate { get; set; }
        public bool UseCollapsed { get; set; }
    }
}
