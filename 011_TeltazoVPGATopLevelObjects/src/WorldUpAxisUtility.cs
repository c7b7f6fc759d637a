/*
 * Turns a WorldUpAxis into an axis index, a sign, an axis-aligned unit vector or the bottom-center
 * point of a bounding box; every method normalizes first, so undefined values act as Z.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Runtime.CompilerServices;

namespace Teltazo.VPGATopLevelObjects
{
    public static class WorldUpAxisUtility
    {
        public static WorldUpAxis Normalize(WorldUpAxis axis)
        {
            // Catches out-of-range integer casts before they reach the modulo and sign arithmetic
            // below.
            if (!Enum.IsDefined(typeof(WorldUpAxis), axis))
            {
                return WorldUpAxis.Z;
            }

            return axis;
        }

        public static int GetAxisIndex(WorldUpAxis axis)
        {
            // The value modulo 3 picks the axis: 0 and 3 give 0, and 4 gives 1.
            return ((int)Normalize(axis)) % 3;
        }

        public static int GetDirectionSign(WorldUpAxis axis)
        {
            // Values of 3 and above count as negative directions.
            return (int)Normalize(axis) < 3 ? 1 : -1;
        }

        public static IwVector3d GetDirectionVector(WorldUpAxis axis)
        {
            var sign = GetDirectionSign(axis);

            // For value 4 the index is 1 and the sign is -1, giving (0, -1, 0).
            switch (GetAxisIndex(axis))
            {
                case 0:
                    return new IwVector3d(sign, 0.0, 0.0);
                case 1:
                    return new IwVector3d(0.0, sign, 0.0);
                default:
                    return new IwVector3d(0.0, 0.0, sign);
            }
        }

        public static IwVector3d GetBottomCenter(IwExtent3d bounds, WorldUpAxis axis)
        {
            // The up-axis coordinate is 0 for positive axes and 1 for negative ones, with 0.5 for
            // the other two, so the point is the center of the face the up direction points away
            // from.
            switch (Normalize(axis))
            {
                case WorldUpAxis.X:
                    return bounds.Evaluate(0.0, 0.5, 0.5);
                case WorldUpAxis.Y:
                    return bounds.Evaluate(0.5, 0.0, 0.5);
                case WorldUpAxis.NegativeX:
                    return bounds.Evaluate(1.0, 0.5, 0.5);
                case WorldUpAxis.NegativeY:
                    return bounds.Evaluate(0.5, 1.0, 0.5);
                case WorldUpAxis.NegativeZ:
                    return bounds.Evaluate(0.5, 0.5, 1.0);
                default:
                    return bounds.Evaluate(0.5, 0.5, 0.0);
            }
        }
    }
}
