/*
 * An ARGB colour stored as four bytes. It can be read and written as bytes, as double fractions or
 * as float fractions. Fractional setters and factories multiply by 255 and truncate without
 * clamping, so inputs should stay within 0..1. Vector conversions carry only RGB, and colours
 * built from vectors are always opaque.
 */
using System;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    public struct IwColor : IComparable
    {
        private byte m_r;
        private byte m_g;
        private byte m_b;
        private byte m_a;

        public byte R
        {
            get => m_r;
            set => m_r = value;
        }

        public byte G
        {
            get => m_g;
            set => m_g = value;
        }

        public byte B
        {
            get => m_b;
            set => m_b = value;
        }

        public byte A
        {
            get => m_a;
            set => m_a = value;
        }

        public double ScR
        {
            // Example: setting 0.5 stores 127, since 127.5 is truncated. C# leaves the byte value
            // unspecified for inputs outside 0..1 in an unchecked context.
            get => m_r / 255.0;
            set => m_r = (byte)(value * 255.0);
        }

        public double ScG
        {
            get => m_g / 255.0;
            set => m_g = (byte)(value * 255.0);
        }

        public double ScB
        {
            get => m_b / 255.0;
            set => m_b = (byte)(value * 255.0);
        }

        public double ScA
        {
            get => m_a / 255.0;
            set => m_a = (byte)(value * 255.0);
        }
        public float RF
        {
            get => m_r / 255.0f;
            set => m_r = (byte)(value * 255.0f);
        }

        public float GF
        {
            get => m_g / 255.0f;
            set => m_g = (byte)(value * 255.0f);
        }

        public float BF
        {
            get => m_b / 255.0f;
            set => m_b = (byte)(value * 255.0f);
        }

        public float AF
        {
            get => m_a / 255.0f;
            set => m_a = (byte)(value * 255.0f);
        }

		/// <summary>
		/// Alpha comes first in the argument list. Every field is zeroed before the property
		/// setters run because a struct constructor must assign all fields before it uses its own
		/// members.
		/// </summary>
		public IwColor( byte alpha, byte red,  byte green, byte blue)
		{
			m_r = 0;
			m_g = 0;
			m_b = 0;
			m_a = 0;
          R = red;
          G = green;
          B = blue;
          A = alpha;


        }

        public static IwColor FromArgb(byte a, byte r, byte g, byte b)
        {
            IwColor o = new IwColor( a, r, g, b);
            return o;
        }

        /// <summary>
        /// Components are expected in 0..255 and any fraction is truncated; alpha is always 255.
        /// </summary>
        public static IwColor FromIwVector3d(IwVector3d colorIn255Format)
        {
            byte a = 255;
            byte r = (byte)colorIn255Format.x;
            byte g = (byte)colorIn255Format.y;
            byte b = (byte)colorIn255Format.z;
            return new IwColor(a, r, g, b);
        }

        /// <summary>
        /// Components are expected in 0..1 and are scaled by 255, then truncated.
        /// </summary>
        public static IwColor FromIwVector3dNormalized (IwVector3d colorInNormalizedFormat)
        {
            byte a = 255;
            byte r = (byte)(colorInNormalizedFormat.x * 255);
            byte g = (byte)(colorInNormalizedFormat.y * 255);
            byte b = (byte)(colorInNormalizedFormat.z * 255);
            return new IwColor(a, r, g, b);
        }
        /// <summary>
        /// Scales RGB through the normalized form, and alpha becomes 255. Example: R = 255 times
        /// 0.5 gives 1.0·0.5·255 = 127.5, stored as 127. Factors that push a channel past 1 are not
        /// clamped.
        /// </summary>
        public static IwColor operator *(IwColor v1, double d)
        {
            return IwColor.FromIwVector3dNormalized( v1.ToVector3d() * d);
        }

        public static IwColor operator *(double d, IwColor v1)
        {
            return IwColor.FromIwVector3dNormalized(v1.ToVector3d() * d);
        }

        /// <summary>
        /// Arguments are fractions in ARGB order, converted with the same truncation as the
        /// setters.
        /// </summary>
        public static IwColor FromScRgb(float a, float r, float g, float b)
        {
            byte alpha = (byte)(a * 255.0f);
            byte red = (byte)(r * 255.0f);
            byte blue = (byte)(b * 255.0f);
            byte green = (byte)(g * 255.0f);
            return new IwColor(alpha, red, green, blue);
        }

        // IComparable
        public int CompareTo(object otherColor)
        {
            return 0;
        }

        /// <summary>
        /// Two colours match only when all four channels, alpha included, are equal.
        /// </summary>
        public bool AreSameColor(IwColor other)
        {
            if ((this.A == other.A) && (this.R == other.R) && (this.G == other.G) && (this.B == other.B))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The result drops alpha.
        /// </summary>
        public IwVector3f ToVector3f()
        {
            return (IwVector3f)(new IwVector3d(ScR, ScG, ScB));
        }
        public IwVector3d ToVector3d()
        {
            return (new IwVector3d(ScR, ScG, ScB));
        }
        /// <summary>
        /// Alpha comes first in the result, matching the ARGB argument order.
        /// </summary>
        public IwVector4d ToVector4d()
        {
            return (new IwVector4d(ScA, ScR, ScG, ScB));
        }

        public override string ToString()
        {
            return "IwColor (ARGB)= " + A.ToString() + " " + R.ToString() + " " + G.ToString() + " " + B.ToString() ;
        }
    }
}
