/*
 * Builds a Distance from a string or from any type AngleConverter.IsNumber accepts, and writes a
 * Distance back as its DistanceInUnits number. CanConvertFrom and ConvertFrom agree on the
 * accepted types, and anything else goes to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Converts numbers and text to a <see cref="Distance"/> in universal units, and a distance to its text.
	/// </summary>
	public class DistanceConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || AngleConverter.IsNumber(sourceType) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Text follows the decimal separator of the caller's culture, or of the current
			// culture when none is given. A number is taken as it is, so int 3 becomes new
			// Distance(3.0).
			if (value is string text)
				return new Distance(double.Parse(text, NumberStyles.Float, culture ?? CultureInfo.CurrentCulture));
			if (value != null && AngleConverter.IsNumber(value.GetType()))
				return new Distance(Convert.ToDouble(value, CultureInfo.InvariantCulture));
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is Distance distance)
				return distance.DistanceInUnits.ToString(culture ?? CultureInfo.CurrentCulture);
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
