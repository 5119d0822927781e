/*
 * Converts a bound value to true when it is non-null and false otherwise, so a control can follow
 * whether a Monitor is selected.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;


namespace FirmwareUpdateTool
{
    [ValueConversion(typeof(Monitor), typeof(bool))]
    public class ConvertComboBoxSelection : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The conversion is one-way; writing a value back through the binding throws.
            throw new NotSupportedException();
        }
    }
}
