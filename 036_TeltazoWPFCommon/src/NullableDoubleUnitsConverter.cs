/*
 * Formats a number as text, adding the open model's unit abbreviation and using its number of
 * decimal places, and parses such text back into a nullable int. Convert reads the global open
 * context on every call, so the text follows the current model settings. ConvertBack reads back
 * text in the same shape by parsing the number before the first space.
 */
using System;
using System.Text;
using System.Windows.Data;

using TopLevelObjects = Teltazo.VPGATopLevelObjects;

namespace Teltazo.WPFCommon
{
    [ValueConversion(typeof(object), typeof(double?))]
    public class NullableDoubleUnitsConverter : VPGAValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) { return null; }

            string strUnitsAbbrev = null;
            // With no open context, it uses three decimals and no abbreviation, so 2.5 becomes
            // "2.500" followed by a trailing space.
            int iDigitsToShow = 3;
            if (TopLevelObjects.Global.OpenContext != null)
            {
                strUnitsAbbrev = TopLevelObjects.Global.OpenContext.ModelUnitsAbreviation;
                iDigitsToShow = TopLevelObjects.Global.OpenContext.DecimalPlacesToDisplay;
            }

            StringBuilder sb = new System.Text.StringBuilder();
            // Each case picks the N format with that many decimals, which also groups thousands:
            // 1234.5 with 2 places gives "1,234.50" in an en-US culture. A setting outside 0 to 12
            // matches no case, so the result is an empty string.
            switch (iDigitsToShow)
            {
                case 0:
                    sb.AppendFormat("{0:N0} {1}", value, strUnitsAbbrev);
                    break;
                case 1:
                    sb.AppendFormat("{0:N1} {1}", value, strUnitsAbbrev);
                    break;
                case 2:
                    sb.AppendFormat("{0:N2} {1}", value, strUnitsAbbrev);
                    break;
                case 3:
                    sb.AppendFormat("{0:N3} {1}", value, strUnitsAbbrev);
                    break;
                case 4:
                    sb.AppendFormat("{0:N4} {1}", value, strUnitsAbbrev);
                    break;
                case 5:
                    sb.AppendFormat("{0:N5} {1}", value, strUnitsAbbrev);
                    break;
                case 6:
                    sb.AppendFormat("{0:N6} {1}", value, strUnitsAbbrev);
                    break;
                case 7:
                    sb.AppendFormat("{0:N7} {1}", value, strUnitsAbbrev);
                    break;
                case 8:
                    sb.AppendFormat("{0:N8} {1}", value, strUnitsAbbrev);
                    break;
                case 9:
                    sb.AppendFormat("{0:N9} {1}", value, strUnitsAbbrev);
                    break;
                case 10:
                    sb.AppendFormat("{0:N10} {1}", value, strUnitsAbbrev);
                    break;
                case 11:
                    sb.AppendFormat("{0:N11} {1}", value, strUnitsAbbrev);
                    break;
                case 12:
                    sb.AppendFormat("{0:N12} {1}", value, strUnitsAbbrev);
                    break;
            }

            return sb.ToString();
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) { return null; }

            // Splitting on a single space drops the unit text. Leading spaces would make the first
            // token empty, so parsing would fail.
            string[] textSplit = value.ToString().Split(' ');

            try
            {
                // Parsing uses the current culture; text that does not parse throws, and the catch
                // below turns that into null.
                double? dValue = System.Convert.ToDouble(textSplit[0]);
                if (targetType == typeof(int?))
                {
                    int? iValue = null;
                    if (dValue != null)
                    {
                        // Truncates toward zero, so "3.75 mm" gives 3.
                        iValue = (int)dValue.Value;
                    }

                    return iValue;
                }
            }
            catch
            {
                return null;
            }

            // A parsed value gives null for any target type other than int?.
            return null;
        }
    }
}
