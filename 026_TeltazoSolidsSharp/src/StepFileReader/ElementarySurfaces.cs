namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Plane surface in STEP format.
    /// A plane is an infinite flat surface defined by its position coordinate system.
    /// </summary>
    internal class Plane : ElementarySurface
    {
        internal Plane(long id) : base(id, "PLANE")
        {
        }

        internal void SetReferences(int positionId)
        {
            SetPositionReference(positionId);
        }

        internal override string ToDisplayString()
        {
            // Falls back to a fixed text when the position or its location did not resolve.
            return $"PLANE '{Id}' '{Name}' at {Position?.Location?.ToDisplayString() ?? "unknown position"}";
        }
    }

    /// <summary>
    /// Represents a Cylindrical surface in STEP format.
    /// A cylindrical surface is defined by its axis (position) and radius.
    /// </summary>
    internal class CylindricalSurface : ElementarySurface
    {
        internal double Radius { get; set; }

        internal CylindricalSurface(long id) : base(id, "CYLINDRICAL_SURFACE")
        {
        }

        internal void SetReferences(int positionId)
        {
            SetPositionReference(positionId);
        }

        internal override string ToDisplayString()
        {
            // Radius is shown to three decimals as stored; it is never checked to be positive.
            return $"CYLINDRICAL_SURFACE '{Id}' '{Name}' radius {Radius:F3}";
        }
    }

    /// <summary>
    /// Represents a Spherical surface in STEP format.
    /// A spherical surface is defined by its center position and radius.
    /// </summary>
    internal class SphericalSurface : ElementarySurface
    {
        internal double Radius { get; set; }

        internal SphericalSurface(long id) : base(id, "SPHERICAL_SURFACE")
        {
        }

        internal void SetReferences(int positionId)
        {
            SetPositionReference(positionId);
        }

        internal override string ToDisplayString()
        {
            return $"SPHERICAL_SURFACE '{Id}' '{Name}' radius {Radius:F3}";
        }
    }

    /// <summary>
    /// Represents a Conical surface in STEP format.
    /// A conical surface is defined by its apex position, semi-angle, and radius.
    /// </summary>
    internal class ConicalSurface : ElementarySurface
    {
        internal double Radius { get; set; }
        /// <summary>
        /// Stored as parsed; the degree sign is added only when displayed, with no unit conversion.
        /// </summary>
        internal double SemiAngle { get; set; }

        internal ConicalSurface(long id) : base(id, "CONICAL_SURFACE")
        {
        }

        internal void SetReferences(int positionId)
        {
            SetPositionReference(positionId);
        }

        internal override string ToDisplayString()
        {
            return $"CONICAL_SURFACE '{Id}' '{Name}' radius {Radius:F3} angle {SemiAngle:F3}°";
        }
    }

    /// <summary>
    /// Represents a Toroidal surface in STEP format.
    /// A toroidal surface is defined by its position, major radius, and minor radius.
    /// </summary>
    internal class ToroidalSurface : ElementarySurface
    {
        /// <summary>
        /// Both radii are kept as parsed, with no check on their relation.
        /// </summary>
        internal double MajorRadius { get; set; }
        internal double MinorRadius { get; set; }

        internal ToroidalSurface(long id) : base(id, "TOROIDAL_SURFACE")
        {
        }

        internal void SetReferences(int positionId)
        {
            SetPositionReference(positionId);
        }

        internal override string ToDisplayString()
        {
            return $"TOROIDAL_SURFACE '{Id}' '{Name}' radii ({MajorRadius:F3}, {MinorRadius:F3})";
        }
    }
}
