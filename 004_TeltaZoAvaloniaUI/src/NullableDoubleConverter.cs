/*
 * Bridges a nullable int property and a nullable double editor. Convert widens int? to double?,
 * and ConvertBack truncates the double back to int? when the target is int?. Every other case
 * gives null.
 */
using System;

using System.Globalization;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    public class NullableDoubleConverter : VPGAValueConverter
    {
        #region IValueConverter Members

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double? retVal = null;
            // A boxed int? is boxed as a plain int, so this test matches any int value; null fails
            // the test and gives null.
            if(value is int?)
            {
                int? intVal = (int?)value;
                if (intVal.HasValue)            
                {
                    retVal = intVal.Value;
                }

            }
            return retVal;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Throws InvalidCastException if the value is neither null nor a boxed double.
            double? d = (double?)value;
            if (targetType == typeof(int?))
            {
                int? retVal = null;
                if (d.HasValue)
                {
                    // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
                    retVal = (int)d.Value;
                }
                return retVal;
            }
            else
            {
                return null;
            }
        }

        #endregion
    }
}
