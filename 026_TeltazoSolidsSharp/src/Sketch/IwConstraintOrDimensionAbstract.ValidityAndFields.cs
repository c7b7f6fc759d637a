/*
 * Checks whether a sketch constraint or dimension references enough edges, vertices or dimensions
 * for its ConstraintType, releases its display geometry on disposal, and holds display-only
 * fields. IsValid switches on the type and returns false as soon as that type's count check fails.
 * Types without a case count as valid. Dispose does its work only once, guarded by IsDisposed, and
 * then defers to the base class. The graphic fields and the value timestamp are kept out of
 * serialization.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Base class for sketch constraints and dimensions.
/// Abstract class for IW_CONSTRAINT and IW_DIMENSION.
/// </summary>
public partial class IwConstraintOrDimensionAbstract : IwSketchSubObject
{
    #region Public methods

    /// <summary>
    /// Checks whether this constraint or dimension is valid.
    /// </summary>
    /// <returns>True if valid, false otherwise.</returns>
    public override bool IsValid()
    {
        switch ( ConstraintType )
        {
            case IwConstraintType.AngleDimension:
                // An angle needs at least one edge, and a lone edge passes only if it is an arc.
                // For example, one line edge fails, one arc passes, and two edges of any kind
                // pass.
                if ( Edges.Size < 1 ||
                    ( Edges.Size == 1 && !Edges.FirstElement.IsArc ) )
                {
                    return false;
                }
                break;
            case IwConstraintType.RadialDimension:
            case IwConstraintType.EdgeLengthDimension:
            case IwConstraintType.DiameterDimension:
                if ( Edges.Size < 1 )
                {
                    return false;
                }
                break;
            case IwConstraintType.Tangent:
                // Fails only with fewer than two edges and no vertices. One edge with no vertex
                // fails here, while one edge with one vertex goes on to the vertex check below.
                if ( Edges.Size < 2 && Vertices.Size == 0 )
                {
                    return false;
                }
                // With exactly one vertex, at least one edge attached to it must be other than a
                // construction curve. Two or more vertices skip this check.
                if ( Vertices.Size == 1 )
                {
                    var connectedEdges = Vertices.FirstElement.Edges;
                    int numCurves = 0;
                    foreach ( var edge in connectedEdges )
                    {
                        if ( edge.Classification != IwSketchEdgeClassification.ConstructionCurve )
                        {
                            numCurves++;
                        }
                    }
                    if ( numCurves == 0 )
                    {
                        return false;
                    }
                }
                break;
            case IwConstraintType.CirclesDistanceDimension:
            case IwConstraintType.Equal:
            case IwConstraintType.LineCircleDistanceDimension:
            case IwConstraintType.Parallel:
            case IwConstraintType.Perpendicular:
            case IwConstraintType.Collinear:
            case IwConstraintType.TwinLines:
                // Needs exactly two edges, so one edge and three edges both fail.
                if ( Edges.Size != 2 )
                {
                    return false;
                }
                break;
            case IwConstraintType.EqualValue:
                // EqualValue counts linked dimensions, not geometry.
                if ( Dimensions.Size < 2 )
                {
                    return false;
                }
                break;
            case IwConstraintType.HorizontalConstraint:
            case IwConstraintType.VerticalConstraint:
                // Passes with two or more vertices, or with exactly one edge. For example, one
                // vertex with two edges fails.
                if ( Vertices.Size < 2 && Edges.Size != 1 )
                {
                    return false;
                }
                break;
            case IwConstraintType.HorizontalDimension:
            case IwConstraintType.VerticalDimension:
                // Same rule as the horizontal and vertical constraints: two or more vertices, or
                // exactly one edge.
                if ( Vertices.Size < 2 && Edges.Size != 1 )
                {
                    return false;
                }
                break;
            case IwConstraintType.PointLineDistanceDimension:
                // Needs at least two references in total, but not exactly two vertices. One vertex
                // and one edge pass, two vertices fail, and three vertices pass.
                if ( Vertices.Size + Edges.Size < 2 || Vertices.Size == 2 )
                {
                    return false;
                }
                break;
            case IwConstraintType.PointCircleDistanceDimension:
            case IwConstraintType.PointOn:
            case IwConstraintType.PointOnLine:
                // Requires both at least one vertex and at least one edge.
                if ( Vertices.Size < 1 || Edges.Size < 1 )
                {
                    return false;
                }
                break;
            case IwConstraintType.PointsCoincident:
            case IwConstraintType.PointsDistanceDimension:
                if ( Vertices.Size < 2 )
                {
                    return false;
                }
                break;
            case IwConstraintType.FixPoint:
                if ( Vertices.Size < 1 )
                {
                    return false;
                }
                break;
            case IwConstraintType.LockDown:
                if ( Edges.Size < 1 )
                {
                    return false;
                }
                break;
            case IwConstraintType.MirrorPoints:
                // Passes with exactly two vertices or exactly one edge. Three vertices and no
                // edges fail.
                if ( Vertices.Size != 2 && Edges.Size != 1 )
                {
                    return false;
                }
                break;
        }

        // Reached by types that passed their check and by types with no case.
        return true;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Disposes of resources used by this constraint or dimension.
    /// </summary>
    /// <param name="disposing">True if disposing, false if finalizing.</param>
    protected override void Dispose( bool disposing )
    {
        // A repeated call skips everything, including the base call.
        if ( !IsDisposed )
        {
            if ( disposing )
            {
                // The curve and polyline objects held in the arrays are disposed before the arrays
                // themselves are reset and disposed. The scales array holds plain doubles, so it
                // is only reset and disposed.
                GraphicCurves.DisposeContents();
                GraphicTextPolyLines.DisposeContents();
                GraphicTextPolyLines.ReSet();
                GraphicTextPolyLines.Dispose();
                GraphicTextPolyLinesScales.ReSet();
                GraphicTextPolyLinesScales.Dispose();
                GraphicCurves.ReSet();
                GraphicCurves.Dispose();
            }
            base.Dispose( disposing );
        }
    }

    #endregion

    #region Fields

    /// <summary>
    /// Timestamp for when the value was last updated.
    /// Not persisted.
    /// </summary>
    [field: NonSerialized]
    public DateTime ValueTimeStamp { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Display curves, starting empty and excluded from serialization.
    /// </summary>
    [NonSerialized]
    protected IwTArray<IwCurve> m_graphicCurves = [];

    /// <summary>
    /// Text graphics as polylines.
    /// Not persisted.
    /// </summary>
    [NonSerialized]
    public IwTArray<IwTArray<IwVector3d>> GraphicTextPolyLines = [];

    /// <summary>
    /// Scales for all glyphs in each text string.
    /// Not persisted.
    /// </summary>
    [NonSerialized]
    public IwTArray<double> GraphicTextPolyLinesScales = [];

    /// <summary>
    /// Bounding box for text.
    /// Not persisted.
    /// </summary>
    [NonSerialized]
    public IwExtent3d GraphicTextBBox = new( true );

    /// <summary>
    /// Position of text (in 3D).
    /// Not persisted.
    /// </summary>
    [NonSerialized]
    private IwAxis2Placement textPlacement = new( false );

    #endregion
}
