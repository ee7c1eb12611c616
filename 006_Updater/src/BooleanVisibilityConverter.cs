/*
 * Maps a bound boolean to a WPF Visibility for one-way bindings: a null value always gives
 * Collapsed, a zero or missing converter parameter shows the element when the value is true, and
 * any nonzero parameter inverts that. ConvertBack is not supported and throws.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Updater
{
    public class BooleanVisibilityConverter : IValueConverter
    {
        public object Convert(object value,
                              Type targetType,
                              object parameter,
                              System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                int param = 0;
                // The parameter goes through Convert.ToInt32, so a XAML string such as "1" works
                // and a non-numeric one throws; for example, value true with parameter "1" gives
                // Collapsed.
                if (parameter != null)
                    param = System.Convert.ToInt32(parameter);

                if (param == 0)
                {
                    if (System.Convert.ToBoolean(value) == true)
                        return Visibility.Visible;
                    else
                        return Visibility.Collapsed;
                }
                else
                {
                    if (System.Convert.ToBoolean(value) == true)
                        return Visibility.Collapsed;
                    else
                        return Visibility.Visible;
                }

            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value,
                                  Type targetType,
                                  object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
