/*
 * Declares the brep-level enumerations: display modes for curves, integer type codes for curve and
 * surface kinds, and the two kinds of merge. Every member is given an explicit number, so each
 * name is tied to a fixed integer rather than to its position in the list.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// Values run 0 through 12 with no gaps, so None is also what default(CurveDisplayType) yields.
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
    /// Codes sit in the 14000 range with gaps between groups; UnknownType is 0, which is also the
    /// value of an unset field of this type.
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

    [Serializable]
    public enum IwMergeOperationType
    {
        CombineOnly = 0,
        IntersectOnly = 1
    }

    /// <summary>
    /// No member is 0, so default(IwSurfaceTypes) matches no name here; declaration order also
    /// differs from numeric order, for example IwBSSurfOfExtrusionType (15030) is listed before
    /// IwSurfOfRevolutionType (15021).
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
}
