/*
 * Converts nullable ints to nullable doubles for binding and back again; any other source type
 * gives null.
 */
using System;
using System.Windows.Data;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Converts from  double? to something else.
    /// currently supports only int?
    /// </summary> 
    [ValueConversion(typeof(object), typeof(double?))]
    public class NullableDoubleConverter : VPGAValueConverter
    {
        public override object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            double? retVal = null;
            // Matches a boxed int; a null value fails this test and also gives null.
            if (value is int?)
            {
                int? iValue = (int?) value;
                if (iValue != null)
                {
                    retVal = (double?)(iValue.Value);
                }
            }

            return retVal;
        }

        public override object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // This cast needs a boxed double or null; other types throw.
            double? dValue = (double?)value;

            if( targetType == typeof(int?))
            {
                int? iValue = null;
                if(dValue != null)
                {
                    // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
                    iValue= (int)dValue.Value;
                }

                return iValue;
            }
            // Target types other than int? get null.
            return null;
        }
    }
}
