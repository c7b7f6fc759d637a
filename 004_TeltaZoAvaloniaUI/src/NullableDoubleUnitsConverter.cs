/*
 * Shows a double as grouped-number text followed by the open model's unit abbreviation, and parses
 * such text back. Convert takes the abbreviation and decimal count from Global.OpenContext. With
 * no open context it falls back to three places and no unit. It then passes the value and count
 * through RemoveZeroDecimalPlaces, whose result picks the N format. ConvertBack reads the text
 * before the first space as the number and returns it as int? or double?, depending on the target
 * type.
 */
using System;
using System.Text;
using Teltazo.VPGATopLevelObjects;
using System.Globalization;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    public class NullableDoubleUnitsConverter : VPGAValueConverter
    {
        #region IValueConverter Members

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            string unitAbreviation = null;
            int decimalPlacesToDisplay = 3;
            if(Global.OpenContext!=null)
            {
                unitAbreviation = Global.OpenContext.ModelUnitsAbreviation;
                decimalPlacesToDisplay = Global.OpenContext.DecimalPlacesToDisplay;
            }
            // The (double) cast throws InvalidCastException for anything but a boxed double.
            decimalPlacesToDisplay = RemoveZeroDecimalPlaces((double)value, decimalPlacesToDisplay);
            StringBuilder sb = new StringBuilder();
            // Only counts 0 to 12 have a case; any other count leaves the builder empty and the
            // result is an empty string. AppendFormat here uses the thread's current culture, not
            // the culture argument. For example, 2 places, 1234.5 and mm give "1,234.50 mm" under
            // a culture that groups with commas.
            switch (decimalPlacesToDisplay)
            {
                case 0:
                    // With no open context the abbreviation is null, so the text ends in a bare
                    // space after the number.
                    sb.AppendFormat("{0:N0}" + " " + unitAbreviation, value);
                    break;
                case 1:
                    sb.AppendFormat("{0:N1}" + " " + unitAbreviation, value);
                    break;
                case 2:
                    sb.AppendFormat("{0:N2}" + " " + unitAbreviation, value);
                    break;
                case 3:
                    sb.AppendFormat("{0:N3}" + " " + unitAbreviation, value);
                    break;
                case 4:
                    sb.AppendFormat("{0:N4}" + " " + unitAbreviation, value);
                    break;
                case 5:
                    sb.AppendFormat("{0:N5}" + " " + unitAbreviation, value);
                    break;
                case 6:
                    sb.AppendFormat("{0:N6}" + " " + unitAbreviation, value);
                    break;
                case 7:
                    sb.AppendFormat("{0:N7}" + " " + unitAbreviation, value);
                    break;
                case 8:
                    sb.AppendFormat("{0:N8}" + " " + unitAbreviation, value);
                    break;
                case 9:
                    sb.AppendFormat("{0:N9}" + " " + unitAbreviation, value);
                    break;
                case 10:
                    sb.AppendFormat("{0:N10}" + " " + unitAbreviation, value);
                    break;
                case 11:
                    sb.AppendFormat("{0:N11}" + " " + unitAbreviation, value);
                    break;
                case 12:
                    sb.AppendFormat("{0:N12}" + " " + unitAbreviation, value);
                    break;
            }
            return sb.ToString();
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // Splitting on a space reverses Convert's number-space-unit layout: "1,234.50 mm"
            // yields "1,234.50" as the first token. Split always returns at least one token, so
            // tokens[0] exists.
            string[] tokens = value.ToString().Split(' ');
            try
            {
                double? distance = System.Convert.ToDouble(tokens[0]);

                if (targetType == typeof(int?))
                {
                    int? retVal = null;
                    if (distance.HasValue)
                    {
                        // Truncates toward zero, as in NullableDoubleConverter: 3.7 becomes 3.
                        retVal = (int)distance.Value;
                    }
                    return retVal;
                }
                if (targetType == typeof(double) || targetType == typeof(double?))
                {
                    return distance;
                }
            }
            catch
            {
                return null;
            }
            // Any target type other than int?, double or double? gives null even when parsing succeeds.
            return null;
        }

        #endregion
    }
}
