/*
 * Turns a numeric mode value into a WPF Visibility. Values 3 and 4 show the bound element;
 * anything else collapses it, including null or a value that cannot be unboxed as an int.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Belnolia.Client.Softphone
{
    public class AdditionalFixedGainConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int mode = 0;
            try
            {
                mode = (int)value;
            }
            catch
            {
            }

            if (mode == 3 || mode == 4)
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way, so a two-way binding through this converter throws.
            throw new NotSupportedException();
        }

        #endregion
    }
}
