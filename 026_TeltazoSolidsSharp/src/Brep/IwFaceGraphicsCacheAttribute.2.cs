using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// Serializable with explicit values. Serialized data holds the number, so existing values must
    /// not be renumbered.
    /// </summary>
    [Serializable]
    public enum CurveDisplayType
    {
        None = 0,
        EdgesOnly = 1,
        SurfaceKnots = 2,
        SurfaceCrossHatch = 3,
        SurfaceDistanceHatch = 4,
        NormalsAtSurfaceKnots = 5,
        InformationDisplay = 6,
        ParameterSpaceCurves = 7,
        EdgeUseDisplay = 8,
        GapDisplay = 9,
        SurfaceNormalsAlongEdges = 10,
        CurveCurvature = 11,
        ControlPolygon = 12
    }

    /// <summary>
    /// The IFaceGraphicsCacheOwner provides the interface to the IwFace graphics cache.
    /// </summary>
    /// <remarks>
    /// The IFaceGraphicsCacheOwner provides the interface to the IwFace graphics cache.
    /// </remarks>
    public interface IFaceGraphicsCacheOwner
    {
        /// <summary>
        /// Returns an array of IwFaceGraphicsCacheAttribute owned by this face.
        /// </summary>
        /// <remarks>
        /// This method provides access to the cache that may be associated with this IwFace.
        /// If no cache collection has been built, it will return NULL.
        /// </remarks>
        IwTArray<IwFaceGraphicsCacheAttribute> FaceGraphicsCaches { get; set; }
    };

    public enum IwConstraintObjectType
    {
        IW_NORMAL_CONSTRAINT = 0,
        IW_EDGE_CONSTRAINT = 1,
        IW_VERTEX_CONSTRAINT = 2
    }

    /// <summary>
    /// Only UnknownType is 0, so an uninitialized field reads as UnknownType. The conic kinds share
    /// the 14020–14028 range.
    /// </summary>
    public enum IwCurveTypes
    {
        UnknownType = 0,
        IwCurveType = 14001,
        IwLineType = 14010,
        IwConicType = 14020,
        IwBSCircleType = 14021,
        IwBSEllipseType = 14022,
        IwBSParabolaType = 14023,
        IwBSHyperbolaType = 14024,
        IwCircleType = 14025,
        IwEllipseType = 14026,
        IwParabolaType = 14027,
        IwHyperbolaType = 14028,
        IwCompositeCurveType = 14032,
        IwBSplineCurveType = 14033,
        IwHermiteCurveType = 14034,
        IwOffsetCurveType = 14036,
        IwProjectedCurveType = 14037,
        IwCompositeCurveRegionType = 14038
    }

    /// <summary>
    /// Explicit values make Manifold (0) the default for any unassigned edge type.
    /// </summary>
    [Serializable]
    public enum IwEdgeType
    {
        Manifold = 0,
        Lamina = 1,
        Wire = 2,
        NonManifold = 3
    }

    [Serializable]
    public enum IwMergeOperationType
    {
        CombineOnly = 0,
        IntersectOnly = 1
    }

    public enum IwSelectionTagType
    {
        None = 0,
        EdgesByOrdinal = 1,
        EdgesByEdgeTag = 2,
        EdgesBySideFacesTags = 3,
        EdgesByNFaceTags = 4,
        FacesByOrdinal = 5,
        FacesByFaceTag = 6,
        VertexByFaceTags = 7,
        VertexByEdgeTag = 8,
        CurvesByTag = 9,
        OrdinalByOrdinal = 10
    }

    /// <summary>
    /// There is no member with value 0, so default(IwSurfaceTypes) is not a named value.
    /// Declaration order also differs from numeric order: IwSurfOfRevolutionType (15021) follows
    /// IwBSSurfOfExtrusionType (15030). Enum.GetValues returns them sorted by value.
    /// </summary>
    public enum IwSurfaceTypes
    {
        IwSurfaceType = 15001,
        IwBSplineSurfaceType = 15002,
        IwElementarySurfaceType = 15010,
        IwPlaneType = 15011,
        IwBSConeType = 15012,
        IwBSCylinderType = 15013,
        IwBSSphereType = 15014,
        IwBSTorusType = 15015,
        IwConeType = 15016,
        IwCylinderType = 15017,
        IwSphereType = 15018,
        IwTorusType = 15019,
        IwBSSurfOfRevolutionType = 15020,
        IwBSSurfOfExtrusionType = 15030,
        IwSurfOfRevolutionType = 15021,
        IwSurfOfExtrusionType = 15031,
        IwBlendSurfaceType = 15040,
        IwSurfaceCacheType = 15100,
        IwIsoCurveType = 15200,
        IwCrvOnSurfType = 15210,
        IwTangentFieldType = 15211,
        IwSurfaceCurveType = 15300,
        IwOffsetSurfaceType = 15400,
        IwSTEPSurfaceType = 15410,
        IwCutterSurfaceType = 15420
    }

    [Serializable]
    public enum IwTextureMapGeometry
    {
        PlaneMap = 0,
        CylinderMap = 1,
        SphereMap = 2,
        BoxMap = 3
    }

    /// <summary>
    /// A mutable struct with public fields, copied on assignment. Editing a copy does not change
    /// the original. A default instance has geometry PlaneMap (0) and all flips false.
    /// </summary>
    [Serializable]
    public struct IwTextureMapper
    {
        public IwTextureMapGeometry geometry;
        public IwAxis2Placement positionOfGeometry;
        public IwVector3d tileSize;
        public bool flipXTile;
        public bool flipYTile;
        public bool flipZTile;
    }

    /// <summary>
    /// The Description strings are display text only; code must compare against the members, not
    /// the strings. NoUnitsSpecified is 11, not 0, so default(IwUnits) is Inches.
    /// </summary>
    [TypeConverter(typeof(EnumTypeConverter))]
    public enum IwUnits
    {
        [Description("Inches")]
        Inches = 0,
        [Description("Millimeters")]
        Millimeters = 1,
        [Description("Feet")]
        Feet = 2,
        [Description("Miles")]
        Miles = 3,
        [Description("Meters")]
        Meters = 4,
        [Description("Kilometers")]
        Kilometers = 5,
        [Description("Megameters")]
        Megameters = 6,
        [Description("Mils")]
        Mils = 7,
        [Description("Microns")]
        Microns = 8,
        [Description("Centimeters")]
        Centimeters = 9,
        [Description("Micro Inches")]
        Microinches = 10,
        [Description("No Units Specified")]
        NoUnitsSpecified = 11,
        [Description("Nanometers")]
        Nanometers = 12,
        [Description("Angstroms")]
        Angstroms = 13
    }
}
