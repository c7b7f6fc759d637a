using System;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class BrepConstraintAttribute
    {
        /// <summary>
        /// Distance the constrained element keeps from the constraint (a thickened face adds the
        /// thickness to it).
        /// </summary>
        [field: PersistedField(8)]
        public double ConstraintOffset { get; set; }

        /// <summary>
        /// Tangent strength given to a tangency override built from this constraint (1 is the
        /// plain tangent).
        /// </summary>
        [field: PersistedField(9)]
        public double TangencyStrength { get; set; } = 1.0;

        /// <summary>
        /// Rotation of the tangent direction, in degrees.
        /// </summary>
        [field: PersistedField(10)]
        public double TangentAngle { get; set; }
    }
}
