namespace Teltazo.SketchingKernel
{
    /// <summary> Defines the geometry type.</summary>
    public enum IwSKCClassType
    {
        /// <summary>Geometry is a standard curve.</summary>
        StandardCurve,

        /// <summary>Geometry is a construction curve.</summary>
        ConstructionCurve,

        /// <summary>Geometry is a global mirror line.</summary>
        GlobalMirror,

        /// <summary>Geometry is an offset direction line.</summary>
        OffsetDirection,

        /// <summary>Geometry that is referenced and not visible.</summary>
        InvisibleReferenced
    }
}
