/*
 * Binds a bool to an enum. It gives true when the value's text equals the parameter text, and when
 * set to true it writes back the enum member named by the parameter.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Teltazo.WPFCommon
{
    public class EnumBoolConverter : VPGAValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value.ToString() == parameter.ToString());
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // When the bool is false, Binding.DoNothing leaves the source unchanged, so it keeps
            // whatever member another binding set.
            if (!((bool)(value))) return Binding.DoNothing;
            return Enum.Parse(targetType, parameter.ToString());
        }
    }
}
