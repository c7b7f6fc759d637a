/*
 * Builds an Angle in degrees from a string or from a double, float, int, long or decimal, and
 * writes an Angle back as its AngleInUnits number. CanConvertFrom and ConvertFrom accept the same
 * types because both use IsNumber, which DistanceConverter also uses.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Converts numbers and text to an <see cref="Angle"/> in degrees, and an angle to its text.
	/// </summary>
	public class AngleConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || IsNumber(sourceType) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Text is parsed with the caller's culture, or the current one when none is given. A
			// number's value becomes the degree count, so int 90 gives a 90-degree angle.
			if (value is string text)
				return new Angle(AngleUnits.Degrees, double.Parse(text, NumberStyles.Float, culture ?? CultureInfo.CurrentCulture));
			if (value != null && IsNumber(value.GetType()))
				return new Angle(AngleUnits.Degrees, Convert.ToDouble(value, CultureInfo.InvariantCulture));
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is Angle angle)
				return angle.AngleInUnits.ToString(culture ?? CultureInfo.CurrentCulture);
			return base.ConvertTo(context, culture, value, destinationType);
		}

		/// <summary>
		/// The type must match exactly, so byte, short and nullable numbers return false and are
		/// left to the base converter.
		/// </summary>
		internal static bool IsNumber(Type type)
		{
			return type == typeof(double) || type == typeof(float) || type == typeof(int) || type == typeof(long) || type == typeof(decimal);
		}
	}
}
