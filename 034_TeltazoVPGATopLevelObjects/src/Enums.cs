/*
 * Enumerations of options for the top-level objects: alignment and size matching, model
 * orientation, built-in shading effects and materials, display modes, snapping constraints,
 * selection actions and surface information display. Six of the nine are marked serializable. The
 * explicit values let the members be stored or cast as integers.
 */
using System;

namespace Teltazo.VPGATopLevelObjects
{
    public enum AlignmentPositionType
    {
        Center = 0,
        Minimum = 1,
        Maximum = 2,
    }

    [Serializable]
    public enum BuiltinEffect
    {
        /// <summary>
        /// HighlightedTextured is 4 here but 0 in BuiltinMaterialType, so converting between the
        /// two enums by integer value does not keep the same name.
        /// </summary>
        Wireframe = 0,
        ViewDependent = 1,
        ReflectiveMetal = 2,
        Wood = 3,
        HighlightedTextured = 4,
        VariableRadiusCylinder = 5,
        InstancedVariableRadiusCylinder = 6,
        VariableRadiusSphere = 7,
        InstancedVariableRadiusSphere = 8,
        Zebra = 9,
        Curvature = 10,
        /// <summary>
        /// Count equals the number of effects before it (0 through 10 gives 11), so it can size
        /// arrays or bound loops over the effects.
        /// </summary>
        Count = 11,
    }

    public enum BuiltinMaterialType
    {
        HighlightedTextured = 0,
        ViewDependent = 1,
        Zebra = 2,
        ReflectiveMetal = 3,
        Wood = 4,
        /// <summary>
        /// Count is 5, one past the last material value (Wood = 4).
        /// </summary>
        Count = 5,
    }

    [Serializable]
    public enum DisplayMode
    {
        ControlMesh = 0,
        SubDMesh = 1,
        SubDCage = 2,
    }

    [Serializable]
    public enum IwSnappingConstraintType
    {
        NoConstraints = 0,
        AdjacentToPreviousPoint = 1,
    }

    public enum MatchSizeType
    {
        MatchNone = 0,
        MatchX = 1,
        MatchY = 2,
        MatchZ = 3,
    }

    public enum ModelOrientationType
    {
        XAxisUp = 0,
        YAxisUp = 1,
        ZAxisUp = 2,
        XAxisDown = 3,
        YAxisDown = 4,
        ZAxisDown = 5,
    }

    [Serializable]
    public enum SelectAction
    {
        ClearSelectionListFirst = 0,
        AddToSelectionList = 1,
        ToggleSelection = 2,
    }

    [Serializable]
    public enum SurfaceInfoDisplayType
    {
        None = 0,
        EdgesOnly = 1,
        SurfaceKnots = 2,
        SurfaceCrossHatch = 3,
        SurfaceDistanceHatch = 4,
        NormalsAtSurfaceKnots = 5,
    }
}
