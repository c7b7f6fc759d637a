/*
 * Stores a length as a number plus a unit, with a flag that tells a real value apart from a
 * default-constructed struct. Extension methods and explicit casts build values, and the int and
 * double casts read the number as Universal. Comparison goes through InUniversal. DirectRead and
 * DirectWrite move a distance to and from an IwDatabaseIO as the unit code followed by the number,
 * either as text tokens or as binary fields.
 */
using System;
using System.ComponentModel;
using System.Text;
namespace Teltazo.SolidsSharp.Core
{
	public static class DistanceExtensions
	{
		public static Distance Inches(this int dist)
		{
			return new Distance(DistanceUnits.Inches, dist);
		}
		public static Distance Inches(this double dist)
		{
			return new Distance(DistanceUnits.Inches, dist);
		}
		public static Distance Feet(this int dist)
		{
			return new Distance(DistanceUnits.Feet, dist);
		}
		public static Distance Feet(this double dist)
		{
			return new Distance(DistanceUnits.Feet, dist);
		}
		public static Distance Universal(this int dist)
		{
			return new Distance(DistanceUnits.Universal, dist);
		}
		public static Distance Universal(this double dist)
		{
			return new Distance(DistanceUnits.Universal, dist);
		}
		/// <summary>
		/// Lets callers treat a default Distance, whose HasValue is false, as a missing value
		/// instead of as zero.
		/// </summary>
		public static double? InUniversalOrNull(this Distance distance)
		{
			if (!distance.HasValue)
			{
				return null;
			}
			return new double?(distance.InUniversal());
		}
	}
	[Serializable]
	[TypeConverter(typeof(DistanceConverter))]
	public struct Distance : IComparable
	{
		private double m_distanceInUnits;
		private DistanceUnits m_unit;
		/// <summary>
		/// False only in a default-constructed struct. Each constructor sets it to true, except the
		/// delta constructor, which copies it from its source.
		/// </summary>
		private bool m_hasValue;
		public double DistanceInUnits
		{
			get
			{
				return this.m_distanceInUnits;
			}
			set
			{
				this.m_distanceInUnits = value;
			}
		}
		public bool HasValue
		{
			get
			{
				return this.m_hasValue;
			}
		}
		public Distance(DistanceUnits unit, double distanceInUnits)
		{
			this.m_distanceInUnits = distanceInUnits;
			this.m_unit = unit;
			this.m_hasValue = true;
		}
		public Distance(double distanceUniversal)
		{
			this.m_distanceInUnits = distanceUniversal;
			this.m_unit = DistanceUnits.Universal;
			this.m_hasValue = true;
		}
		/// <summary>
		/// Shifts by delta in the source's own unit, so 2 feet with a delta of 3 gives 5 feet, not
		/// 2 feet plus 3 universal units.
		/// </summary>
		public Distance(Distance oldDistance, double delta)
		{
			this.m_distanceInUnits = oldDistance.DistanceInUnits + delta;
			this.m_unit = oldDistance.Unit;
			this.m_hasValue = oldDistance.HasValue;
		}
		public DistanceUnits Unit
		{
			get
			{
				return this.m_unit;
			}
			set
			{
				this.DistanceInUnits = this.ConvertTo(value);
				this.m_unit = value;
			}
		}
		/// <summary>
		/// Builds through the two-argument constructor, so the copy always reports HasValue true
		/// even when this instance does not.
		/// </summary>
		public object Clone()
		{
			return new Distance(this.m_unit, this.DistanceInUnits);
		}
		public static explicit operator Distance(double dist)
		{
			return new Distance(DistanceUnits.Universal, dist);
		}
		public static explicit operator Distance(int dist)
		{
			return new Distance(DistanceUnits.Universal, dist);
		}
		/// <summary>
		/// Keeps the unit and scales only the number: 2 times 3 inches gives 6 inches.
		/// </summary>
		public static Distance operator *(double scalar, Distance dist)
		{
			return new Distance(dist.Unit, dist.DistanceInUnits * scalar);
		}
		public void Set(DistanceUnits unit, double distanceInUnits)
		{
			this.m_unit = unit;
			this.DistanceInUnits = distanceInUnits;
		}
		public double InUniversal()
		{
			return this.ConvertTo(DistanceUnits.Universal);
		}
		/// <summary>
		/// Throws if the argument is null or not a Distance, because the object is unboxed
		/// directly.
		/// </summary>
		public int CompareTo(object otherDistance)
		{
			double thisValue = this.InUniversal();
			Distance distance = (Distance)otherDistance;
			double value = distance.InUniversal();
			return thisValue.CompareTo(value);
		}
		public double ConvertTo(DistanceUnits newUnit)
		{
			double distanceInUnits = this.DistanceInUnits;
			double result = distanceInUnits;
			return result;
		}
		public override string ToString()
		{
			return this.DistanceInUnits.ToString();
		}
		public string WriteScriptString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendFormat(Decryptor.Decrypt("忬忭忧忬忮忧応忷忬快忢忭忧", 31052, 123699763), this.Unit, this.DistanceInUnits);
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Must read the fields in the order DirectWrite writes them: the unit as an integer, then
		/// the number. In ASCII files each field comes from its own text token; in other files they
		/// come from binary int and double reads.
		/// </summary>
		public static Distance DirectRead(IwDatabaseIO rDB)
		{
			if (rDB.FileType == IwFileType.ASCIIFileType)
			{
				DistanceUnits units = (DistanceUnits)Convert.ToInt32(rDB.ReadNextTextToken());
				double distance = Convert.ToDouble(rDB.ReadNextTextToken());
				return new Distance(units, distance);
			}
			rDB.ReadInt(out int value);
			rDB.ReadDouble(out double value2);
			return new Distance((DistanceUnits)value, value2);
		}
		/// <summary>
		/// Returns true in both the text branch and the binary branch.
		/// </summary>
		public bool DirectWrite(IwDatabaseIO rDB)
		{
			int value = (int)this.Unit;
			double distanceInUnits = this.DistanceInUnits;
			if (rDB.FileType == IwFileType.ASCIIFileType)
			{
				rDB.OutStreamPtr.WriteLine(Decryptor.Decrypt("Ͳ͉ͥͣͨͥ͠ͳͨ͑ͤͲͣͣͳͥ͟͢ՠͼվ", 10046, 1548923341), value, distanceInUnits);
			}
			else
			{
				rDB.WriteInt(value);
				rDB.WriteDouble(distanceInUnits);
			}
			return true;
		}
	}
}
