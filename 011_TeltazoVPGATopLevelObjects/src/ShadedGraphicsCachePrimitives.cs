/*
 * Defines data holders for shaded geometry and helpers for shader flags. One holder is an
 * extracted index-buffer subset with its index, vertex, normal and UV arrays; the other is a
 * triangle cache of static and dynamic arrays. The helpers pack per-vertex shader flags into one
 * uint and read them back.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using System;
namespace Teltazo.VPGATopLevelObjects
{   
    public class ExtractedSubset : IwAObject
    {
        public ShaderIBSubset Subset { get; set; }

        public string SubsetName { get; set; }

        public int SourceSubsetIndex { get; set; }

        public IwTArray<int> Indices { get; set; }
        public IwTArray<IwVector3f> Vertices { get; set; }
        public IwTArray<IwVector3f> Normals { get; set; }
        public IwTArray<IwVector3f> TextureUVs { get; set; }

        public ulong GeometryFingerprint { get; set; }
        public DateTime GeometryLastEditedUtc { get; set; }
        /// <summary>
        /// Disposes the four geometry arrays; Subset and the other properties are not disposed
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Indices?.Dispose();
                Vertices?.Dispose();
                Normals?.Dispose();
                TextureUVs?.Dispose();

                base.Dispose(disposing);
            }
        }
    }

    // Triangle caches hold the raw geometry data for a shaded mesh:
    // static and dynamic index, attribute and point arrays.
    public class TriangleCache : IwAObject
    {
        public int[] m_staticIndices;
        public uint[] m_staticAttributes;
        public IwVector3f[] m_staticPoints;
        public int[] m_dynamicIndices;
        public uint[] m_dynamicAttributes;
        public IwVector3f[] m_dynamicPoints;
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only drops the array references, letting the garbage collector reclaim the
                // arrays.
                m_staticIndices = m_dynamicIndices = null;
                m_staticAttributes = m_dynamicAttributes = null;
                m_staticPoints = m_dynamicPoints = null;
                base.Dispose(disposing);
            }
        }
    };

    // Packed per-vertex flags sent to shaders.
    public static class PrimitiveFlags
    {
        public const uint HiddenBit = 1u << 0; // 1
        public const uint UnSelectableBit = 1u << 1; // 2
        public const uint HoverBit = 1u << 2; // 4
        public const uint HighlightBit = 1u << 3; // 8

        // Additional view/darkening highlight levels.
        public const uint DarkenSome = 1u << 4; // 16  (0x00000010)
        public const uint DarkenMore = 1u << 5; // 32  (0x00000020)

        // Bits 10-13 -> scale (4 bits: 0-15)
        public const int ScaleShift = 10;
        /// <summary>
        /// Shifting 0xF left by 10 gives 0x3C00, covering bits 10 to 13.
        /// </summary>
        public const uint ScaleMask = 0x0000000Fu << ScaleShift;

        // Bits 14-21 -> color index (8 bits: 0-255)
        public const int ColorShift = 14;
        /// <summary>
        /// Shifting 0xFF left by 14 covers bits 14 to 21, so the colour index sits directly above
        /// the scale bits without overlap.
        /// </summary>
        public const uint ColorMask = 0x000000FFu << ColorShift;

        /// <summary>
        /// Builds a flag word with scale in bits 10 to 13, colour index in bits 14 to 21, and one
        /// bit per boolean in bits 0 to 5. For example, hover with colour 3 and scale 2 gives 2048
        /// + 49152 + 4 = 51204.
        /// </summary>
        public static uint MakeFlags(
            bool hover,
            bool highlight,
            byte colorIndex,
            bool hidden = false,
            bool unselectable = false,
            bool darkenSome = false,
            bool darkenMore = false,
            byte scale0to15 = 0)
        {
            if (scale0to15 < 0) scale0to15 = 0;
            // Clamping to 15 keeps the scale within its 4 bits; a larger value would spill into
            // the colour field.
            if (scale0to15 > 15) scale0to15 = 15;

            uint f = 0;
            f |= ((uint)scale0to15) << ScaleShift;
            f |= (uint)colorIndex << ColorShift;
            if (hidden) f |= HiddenBit;
            if (unselectable) f |= UnSelectableBit;
            if (hover) f |= HoverBit;
            if (highlight) f |= HighlightBit;
            if (darkenSome) f |= DarkenSome;
            if (darkenMore) f |= DarkenMore;

            return f;
        }

        public static bool IsHidden(uint flags) => (flags & HiddenBit) != 0;
        public static bool IsUnSelectable(uint flags) => (flags & UnSelectableBit) != 0;
        public static bool IsHover(uint flags) => (flags & HoverBit) != 0;
        public static bool IsHighlighted(uint flags) => (flags & HighlightBit) != 0;
        public static bool IsDarkenSome(uint flags) => (flags & DarkenSome) != 0;
        public static bool IsDarkenMore(uint flags) => (flags & DarkenMore) != 0;

        /// <summary>
        /// Maps a scale factor to its 4-bit code through ascending thresholds. The band from 0.875
        /// up to 1.125 gives 0, and 1.5 gives 6. No band yields 4. Any scale of 6.5 or more, or
        /// NaN, falls through to 10.
        /// </summary>
        public static byte GetScaleByteFromScale(float scale)
        {
            if (scale < 0.375) return 1;
            if (scale < 0.675) return 2;
            if (scale < 0.875) return 3;
            if (scale < 1.125) return 0;
            if (scale < 1.375) return 5;
            if (scale < 1.675) return 6;
            if (scale < 1.875) return 7;
            if (scale < 2.125) return 8;
            if (scale < 2.375) return 9;
            if (scale < 2.675) return 10;
            if (scale < 2.875) return 11;
            if (scale < 3.5) return 12;
            if (scale < 4.5) return 13;
            if (scale < 6.5) return 14;

            return 10;
        }

        /// <summary>
        /// Masks and then shifts back down; for 51204 this yields scale 2 and colour index 3.
        /// </summary>
        public static byte GetScale(uint flags) => (byte)((flags & ScaleMask) >> ScaleShift);
        public static byte GetColorIndex(uint flags) => (byte)((flags & ColorMask) >> ColorShift);
    }
}
