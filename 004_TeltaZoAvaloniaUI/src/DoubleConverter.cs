/*
 * Lets a plain double editor work with the unit-carrying types Distance, Angle, Percent and Time.
 * Convert pulls the raw number out of the bound value. ConvertBack wraps the edited double in a
 * new instance of whichever of the four types the binding's target type names. Angles are read and
 * rebuilt in degrees.
 */
using System;

using System.Globalization;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    public class DoubleConverter : VPGAValueConverter
    {
        #region IValueConverter Members

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value of any other type, null included, falls through every branch and shows as
            // 0.0.
            double d = 0.0;
            if (value is SolidsSharp.Core.Distance)
            {
                d = ((SolidsSharp.Core.Distance)value).DistanceInUnits;
            }
            else if (value is SolidsSharp.Core.Angle)
            {
                d = ((SolidsSharp.Core.Angle)value).InDegrees();
            }
            else if (value is Percent)
            {
                d = ((Percent)value).PercentValue;
            }
            else if (value is SolidsSharp.Core.Time)
            {
                d = ((SolidsSharp.Core.Time)value).Seconds;
            }

            return d;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            // Unboxing throws InvalidCastException if the value is neither null nor a boxed
            // double.
            double d = (double)value;

            object retVal = null;
            if (targetType == typeof(Distance))
            {
                retVal = new Distance(d);
            }
            else if (targetType == typeof(Angle))
            {
                // Degrees matches InDegrees in Convert, so an angle shown as 90 comes back as 90
                // degrees.
                retVal = new Angle(AngleUnits.Degrees,d);
            }
            else if (targetType == typeof(Percent))
            {
                retVal = new Percent(d);
            }
            else if (targetType == typeof(Time))
            {
                retVal = new Time(d);
            }
            // A target type other than the four above leaves retVal null.
            return retVal;
        }

        #endregion
    }
}
