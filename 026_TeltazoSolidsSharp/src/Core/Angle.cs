/*
 * Stores an angle as a number plus the unit it is in, with extension methods that build one from
 * an int or a double. The number is always read in the current unit. InDegrees and InRadians
 * convert when they are read, CompareTo compares in degrees, and assigning Unit rewrites the
 * number so the angle itself stays the same.
 */
using System;
using System.ComponentModel;
using System.Text;
namespace Teltazo.SolidsSharp.Core
{
	public static class AngleExtensions
	{
		public static Angle Degrees(this int angle)
		{
			return new Angle(AngleUnits.Degrees, angle);
		}
		public static Angle Degrees(this double angle)
		{
			return new Angle(AngleUnits.Degrees, angle);
		}
		public static Angle Radians(this int angle)
		{
			return new Angle(AngleUnits.Radians, angle);
		}
		public static Angle Radians(this double angle)
		{
			return new Angle(AngleUnits.Radians, angle);
		}
	}
	[Serializable]
	[TypeConverter(typeof(AngleConverter))]
	public struct Angle : IComparable
	{
		private double m_angleInUnits;
		private AngleUnits m_unit;
		public double AngleInUnits
		{
			get
			{
				return this.m_angleInUnits;
			}
			set
			{
				this.m_angleInUnits = value;
			}
		}
		/// <summary>
		/// Converts the stored number into the new unit before switching, so the angle is kept. For
		/// example, 180 in degrees with Unit set to Radians becomes about 3.14159 in radians.
		/// </summary>
		public AngleUnits Unit
		{
			get
			{
				return this.m_unit;
			}
			set
			{
				if (value == AngleUnits.Radians)
				{
					this.AngleInUnits = this.InRadians();
				}
				else
				{
					this.AngleInUnits = this.InDegrees();
				}
				this.m_unit = value;
			}
		}
		public Angle(AngleUnits unit, double angleInUnits)
		{
			this.m_angleInUnits = angleInUnits;
			this.m_unit = unit;
		}
		/// <summary>
		/// Throws if the argument is null or not an Angle, because the object is unboxed directly.
		/// </summary>
		public int CompareTo(object otherAngle)
		{
			double thisDegrees = this.InDegrees();
			Angle angle = (Angle)otherAngle;
			double value = angle.InDegrees();
			return thisDegrees.CompareTo(value);
		}
		/// <summary>
		/// Unlike the Unit setter, this does no conversion: the number is taken as already being in
		/// the given unit.
		/// </summary>
		public void Set(AngleUnits unit, double angle)
		{
			this.m_unit = unit;
			this.AngleInUnits = angle;
		}
		public double InDegrees()
		{
			if (this.Unit == AngleUnits.Radians)
			{
				return IwMath.RadiansToDegrees(this.AngleInUnits);
			}
			return this.AngleInUnits;
		}
		public double InRadians()
		{
			if (this.Unit == AngleUnits.Degrees)
			{
				return IwMath.DegreesToRadians(this.AngleInUnits);
			}
			return this.AngleInUnits;
		}
		public override string ToString()
		{
			return this.AngleInUnits.ToString();
		}
		public string WriteScriptString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendFormat(Decryptor.Decrypt("荆莆荀荆草荀著荰荆莅莓莆荀", 32200, 253869536), this.Unit, this.AngleInUnits);
			return stringBuilder.ToString();
		}
	}
}
