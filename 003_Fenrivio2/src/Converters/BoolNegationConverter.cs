/*
 * Inverts a bound boolean for one-way WPF bindings; converting back is not supported and throws.
 */
namespace Fenrivio2.Converters
{
    using System;
    using System.Windows.Data;
    using System.Windows;


    /// <summary>
    /// Converts a boolean to its inverse boolean.
    /// </summary>
    internal class BoolNegationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");
            // A null source yields true, as if it were false; any other value must unbox as bool
            // or the cast throws. Example: true gives false.
            return null == value
                ? (object)true
                : (object)(false == (bool)value);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
