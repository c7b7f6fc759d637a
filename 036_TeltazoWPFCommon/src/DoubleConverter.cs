/*
 * Maps Distance and Angle values to plain doubles for binding and builds them back from doubles.
 * Convert chooses the branch by the runtime type of the value, and ConvertBack chooses it by
 * targetType. Angles pass through in degrees, and distances pass through as DistanceInUnits.
 */
using System;
using System.Windows.Data;

using TopLevelObjects = Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Converts from a Distance or Angle object to a double
    /// </summary> 
    [ValueConversion(typeof(object), typeof(double))]
    public class DoubleConverter : VPGAValueConverter
    {
        public override object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is neither a Distance nor an Angle, including null, becomes 0.
            double dValue = 0;
            if (value is Distance)
            {
                dValue = (value as Distance).DistanceInUnits;
            }
            else if (value is Angle)
            {
                dValue = (value as Angle).InDegrees();
            }
            return dValue;
        }

        public override object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) { return null; }
            // Unboxing needs a boxed double, so other numeric types throw here.
            double doubleValue = (double) value;
            
            object retVal = null;

            if (targetType == typeof(Distance))
            {
                retVal = new Distance(doubleValue);
            }
            else if (targetType == typeof(Angle))
            {
                retVal = new Angle(AngleUnits.Degrees, doubleValue);
            }
            // Stays null for any target type other than Distance or Angle.
            return retVal;
        }
    }
}
