/*
 * A mutable two-component vector of doubles with tolerance-based comparison, normalization, angle
 * measurement, arithmetic operators and debug drawing. Comparisons and zero checks use thresholds
 * around 1e-12. Failures in Unitize and in the indexer go through IwAssert instead of throwing.
 * The operators work on by-value copies of their struct parameters, so the caller's operands are
 * not changed.
 */
using System;
namespace Teltazo.SolidsSharp.Core
{
	[Serializable]
	public struct IwVector2d
	{
		private static IwVector2d s_kZero = new IwVector2d(0.0, 0.0);
		private static IwVector2d s_kUnitX = new IwVector2d(1.0, 0.0);
		private static IwVector2d s_kUnitY = new IwVector2d(0.0, 1.0);
		public static IwVector2d Zero
		{
			get
			{
				return IwVector2d.s_kZero;
			}
		}
		public static IwVector2d UnitX
		{
			get
			{
				return IwVector2d.s_kUnitX;
			}
		}
		public static IwVector2d UnitY
		{
			get
			{
				return IwVector2d.s_kUnitY;
			}
		}
		/// <summary>
		/// (1, 1).
		/// </summary>
		public static IwVector2d One
		{
			get
			{
				return new IwVector2d(1.0, 1.0);
			}
		}
		/// <summary>
		/// Index 0 is x and index 1 is y. Any other index asserts, and the getter then returns 0.
		/// </summary>
		public double this[int index]
		{
			get
			{
				if (index == 0)
				{
					return this.x;
				}
				if (index == 1)
				{
					return this.y;
				}
				IwAssert.Fails();
				return 0.0;
			}
			set
			{
				if (index == 0)
				{
					this.x = value;
					return;
				}
				if (index == 1)
				{
					this.y = value;
					return;
				}
				IwAssert.Fails();
			}
		}
		public double x;
		public double y;
		public IwVector2d(double x, double y)
		{
			this.x = x;
			this.y = y;
		}
		public IwVector2d(IwVector2d source)
		{
			this.x = source.x;
			this.y = source.y;
		}
		public IwVector2d(IwVector3d source)
		{
			this.x = source.x;
			this.y = source.y;
		}
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (!(obj is IwVector2d))
			{
				return false;
			}
			IwVector2d otherVec = (IwVector2d)obj;
			// The tolerance grows with the other vector's largest component: against (1000, 0) it
			// is 1e-12 times 1001, about 1e-9.
			double tolerance = 1E-12 * (1.0 + otherVec.MaxDimension);
			return Math.Abs(this.x - otherVec.x) <= tolerance && Math.Abs(this.y - otherVec.y) <= tolerance;
		}
		public bool Equals(double x, double y)
		{
			return this.Equals(new IwVector2d(x, y));
		}
		public override int GetHashCode()
		{
			return (this.x + this.y).GetHashCode();
		}
		public bool IsZeroVector()
		{
			bool result = false;
			// Compares the squared length, so the threshold means a length below 1e-6.
			if (this.x * this.x + this.y * this.y < 1E-12)
			{
				result = true;
			}
			return result;
		}
		public bool IsUnitizedVector()
		{
			bool result = false;
			if (IwMath.AreSame(this.Length(), 1.0))
			{
				result = true;
			}
			return result;
		}
		public double LengthSquared()
		{
			return this.x * this.x + this.y * this.y;
		}
		public double Length()
		{
			return IwMath.Sqrt(this.LengthSquared());
		}
		public double MaxDimension
		{
			get
			{
				return Math.Max(Math.Abs(this.x), Math.Abs(this.y));
			}
		}
		/// <summary>
		/// Asserts and leaves the vector unchanged when its squared length is below 1e-12.
		/// Otherwise it divides by the length. If rounding leaves the squared length more than
		/// 1e-24 from 1, it divides once more, and it asserts if the length still differs from 1 by
		/// more than 1e-12.
		/// </summary>
		public void Unitize()
		{
			double lengthSq = this.LengthSquared();
			if (lengthSq < 1E-12)
			{
				IwAssert.Fails();
				return;
			}
			if (Math.Abs(lengthSq - 1.0) < 1E-24)
			{
				return;
			}
			double vecLength = IwMath.Sqrt(lengthSq);
			this.x /= vecLength;
			this.y /= vecLength;
			lengthSq = this.LengthSquared();
			if (Math.Abs(lengthSq - 1.0) > 1E-24)
			{
				vecLength = Math.Sqrt(lengthSq);
				this.x /= vecLength;
				this.y /= vecLength;
				vecLength = this.Length();
				if (Math.Abs(vecLength - 1.0) > 1E-12)
				{
					IwAssert.Fails();
					return;
				}
			}
		}
		public double Dot(IwVector2d other)
		{
			return this.x * other.x + this.y * other.y;
		}
		public double DistanceBetween(IwVector2d other)
		{
			return (this - other).Length();
		}
		public double DistanceBetweenSquared(IwVector2d other)
		{
			return (this - other).LengthSquared();
		}
		/// <summary>
		/// Works on unitized copies, so neither vector is changed; a zero-length input reaches the
		/// assert in Unitize.
		/// </summary>
		public double AngleBetweenInDegrees(IwVector2d other)
		{
			IwVector2d unitThis = new IwVector2d(this);
			IwVector2d unitOther = new IwVector2d(other);
			unitThis.Unitize();
			unitOther.Unitize();
			double cosAngle = unitThis.Dot(unitOther);
			// Rounding can push the dot product of two unit vectors just past 1 or -1, outside the
			// arccosine domain. Values that close are therefore snapped to exactly 1 or -1.
			if (cosAngle > 0.999999999999)
			{
				cosAngle = 1.0;
			}
			if (cosAngle < -0.999999999999)
			{
				cosAngle = -1.0;
			}
			return IwMath.RadiansToDegrees(IwMath.ArcCosine(cosAngle));
		}
		/// <summary>
		/// Divides component by component and throws an IwException if either component of the
		/// divisor is within 1e-12 of zero.
		/// </summary>
		public IwVector2d Divide(IwVector2d other)
		{
			if (Math.Abs(other.x) < 1E-12 || Math.Abs(other.y) < 1E-12)
			{
				throw new IwException(Decryptor.Decrypt(" ܸܷܴ\u070face݆ߞ", 31823, 660027301));
			}
			return new IwVector2d(this.x / other.x, this.y / other.y);
		}
		public void Set(double dX, double dY)
		{
			this.x = dX;
			this.y = dY;
		}
		public void Set(IwVector3d threeDVector)
		{
			this.x = threeDVector.x;
			this.y = threeDVector.y;
		}
		public void Swap(ref IwVector2d otherVector)
		{
			IwVector2d thisCopy = new IwVector2d(this.x, this.y);
			this = otherVector;
			otherVector = thisCopy;
		}
		public void Draw()
		{
			Gfx.DrawPoint((IwVector3d)this);
		}
		/// <summary>
		/// Draws the point, then a line from it to the point offset by this vector, treating this
		/// vector as a direction.
		/// </summary>
		public void Draw(IwVector2d point)
		{
			Gfx.DrawPoint((IwVector3d)point);
			Gfx.DrawLine((IwVector3d)point, (IwVector3d)(point + this));
		}
		/// <summary>
		/// Centers the high-precision view on this vector with the given radius, then draws it as a
		/// point.
		/// </summary>
		public void DrawZoom(double radius)
		{
			Gfx.HighPrecisionCenter(true, (IwVector3d)this, radius);
			this.Draw();
		}
		public override string ToString()
		{
			return string.Format(Decryptor.Decrypt("ߜߟߚ๋߼ߪ࿳ۻߺۿߺߝߒߙࣚߚߗߙߔߏޢޠ", 30759, 754762922), this.x, this.y);
		}
		public void Dump()
		{
			Console.WriteLine(this.ToString());
		}
		public static IwVector2d operator +(IwVector2d v1, IwVector2d v2)
		{
			v1.x += v2.x;
			v1.y += v2.y;
			return v1;
		}
		public static IwVector2d operator -(IwVector2d v1, IwVector2d v2)
		{
			v1.x -= v2.x;
			v1.y -= v2.y;
			return v1;
		}
		public static IwVector2d operator -(IwVector2d v)
		{
			v.x = -v.x;
			v.y = -v.y;
			return v;
		}
		public static IwVector2d operator *(IwVector2d v1, double d)
		{
			v1.x *= d;
			v1.y *= d;
			return v1;
		}
		public static IwVector2d operator *(double d, IwVector2d v1)
		{
			v1.x *= d;
			v1.y *= d;
			return v1;
		}
		/// <summary>
		/// Throws DivideByZeroException when the divisor is within 1e-12 of zero, instead of
		/// producing infinities.
		/// </summary>
		public static IwVector2d operator /(IwVector2d v1, double d)
		{
			if (Math.Abs(d) < 1E-12)
			{
				throw new DivideByZeroException(Decryptor.Decrypt("\u0e3c࿪ҭӫڪم࿣ۢݪ", 32001, 1551730137));
			}
			v1.x /= d;
			v1.y /= d;
			return v1;
		}
	}
}
