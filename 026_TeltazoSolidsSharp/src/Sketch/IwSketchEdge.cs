namespace Teltazo.SolidsSharp.Sketch;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

/// <summary>
/// Base class of all sketch curves
///
/// A SketchCurve is composed of a set of SketchPoints and a set of child
/// curves. Unless this curve is a ReferenceCurve, there will be at least 2
/// SketchPoints.  A ReferenceCurve consists of either a set of child curves
/// (of type PlanarProjection), or a set of child curves and 1 or more
/// SketchCurves of type WitnessProjection (or WitnessSection)
///
/// SketchCurve uses the following database fields:
/// <para>0 bool     "IsFullyConstrained"</para>
/// <para>1 int      "CurveType"</para>
/// <para>2 int      "ClassificationType"</para>
/// <para>3 int      "Orientation"  </para>
/// <para>10 int     Number of section edge ids, followed by the ids</para>
/// <para>0 double    Trim min</para>
/// <para>1 double    Trim max</para>
/// </summary>
[PersistedCustomData( 1 )]
[PersistedContract( "psiw.solidsharp.sketch.iwsketchedge", 1 )]
public class IwSketchEdge : IwSketchSubObject
{
    public IwVector3d StartPoint
    {
        get
        {
            // These assume at least one vertex and throw on an empty edge. StartVertex and
            // EndVertex return null instead.
            return Vertices[0].Point;
        }
    }


    public IwVector3d EndPoint
    {
        get
        {
            return Vertices.LastElement.Point;
        }
    }


    public virtual IwSketchVertex? StartVertex
    {
        get
        {
            if ( Vertices.Size == 0 )
            {
                return null;
            }
            return Vertices[0];
        }
    }


    public virtual IwSketchVertex? EndVertex
    {
        get
        {
            if ( Vertices.Size == 0 )
            {
                return null;
            }
            return Vertices.LastElement;
        }
    }


    public IwSurface? DerivativeSurface
    {
        get
        {
            return m_derivativeSurface;
        }
        set
        {
            m_derivativeSurface = value;
        }
    }


    public IwSketchEdgeClassification Classification
    {
        get
        {
            // Integers layout: [1] is the edge type, [2] the classification and [3] the
            // orientation. Index 10 onward holds the section edge ids.
            return (IwSketchEdgeClassification) (Integers[2]);
        }
        set
        {
            Integers[2] = (int) (value);

        }
    }


    public IwCurve? Curve
    {
        get
        {
            return m_curve;
        }
        set
        {
            m_curve = value;
        }
    }


    public IwExtent1d TrimInterval
    {
        get
        {
            // Doubles[0] and Doubles[1] hold the trim range. Min can be larger than Max when the
            // edge runs against its curve, for example <.4,0>.
            return new IwExtent1d( Doubles[0], Doubles[1] );
        }
        set
        {
            Doubles[0] = value.Min;
            Doubles[1] = value.Max;
        }
    }


    public IwSketchEdgeType EdgeType
    {
        get
        {
            return ( IwSketchEdgeType ) Integers[1];

        }
        set
        {
            Integers[1] = ( int ) value;

        }
    }


    public IwOrientationType Orientation
    {
        // Stored as 1 for same, -1 for opposite and 0 for unknown. Any other stored value reads
        // back as SameOrientation.
        get
        {
            IwOrientationType eType = IwOrientationType.SameOrientation;
            int value = Integers[3];
            if ( value == -1 )
            {
                eType = IwOrientationType.OppositeOrientation;
            }
            else if ( value == 0 )
            {
                eType = IwOrientationType.UnknownOrientation;
            }

            return eType;
        }
        set
        {
            if ( value == IwOrientationType.SameOrientation )
            {
                Integers[3] = 1;
            }
            else if ( value == IwOrientationType.OppositeOrientation )
            {
                Integers[3] = -1;
            }
            else
            {
                Integers[3] = 0;
            }
        }
    }


    /// <summary>
    /// The base class has no concrete copy. Subclasses must override this, and the base version
    /// asserts and returns null.
    /// </summary>
    virtual public IwSketchEdge Copy()
    {
        IwAssert.Fails();
        return null!;
    }


    virtual public bool HasControlEdgesToDraw()
    {
        return false;
    }


    virtual public bool CanInsertVerticesToThisEdge()
    {
        return false;
    }


    public override bool IsValid()
    {
        if ( NeedsMorePoints() )
        {
            return false;
        }



        return true;
    }


    virtual public bool IsLine { get { return false; } }


    virtual public bool IsArc { get { return false; } }


    virtual public bool IsCircle { get { return false; } }


    virtual public bool IsSinglePointEdge { get { return false; } }


    virtual public bool IsCircleOrArc
    {
        get
        {
            // This checks the runtime type, not the IsArc or IsCircle overrides, so a subclass has
            // to derive from these types to count.
            return ( this is IwSketchCircleEdge ) || ( this is IwSketchArcEdge );
        }
    }


    virtual public bool IsLineOrCircleOrArc
    {
        get
        {
            return ( this is IwSketchCircleEdge ) || ( this is IwSketchArcEdge ) || ( this is IwSketchLineEdge );
        }
    }


    virtual public IwVector3d CenterOfCircleOrArc
    {
        get
        {
            IwAssert.Fails();
            return new IwVector3d( 0.0, 0.0, 0.0 );
        }
    }


    virtual public IwSketchVertex? CenterVertexOfCircleOrArc
    {
        get
        {
            IwAssert.Fails();
            return null;
        }
    }


    virtual public double RadiusOfCirOrArc
    {
        get
        {
            return Radius;
        }
    }


    /// <summary>
    /// /   used for CrossSection edges
    /// /    Store this array of ID into the sketch to indicate edges that are in the model and the
    /// /    area of the model that the curve is showing
    /// </summary>
    /// <param name="sectionEdgeIds"></param>
    public void SetSectionEdgeIds( IwTArray<int> sectionEdgeIds )
    {
        // Section edge ids live in Integers after the four fixed fields. Integers[10] holds the
        // count and Integers[11..] hold the ids. For example, 3 ids give a size of 10 + 4 = 14,
        // filling slots 10 through 13.
        int size = sectionEdgeIds.Size;
        int totalSize = size + 1;

        // +1 for size
        Integers.SetSize( 10 + totalSize );
        Integers[10] = size;

        for ( int i = 0; i < size; i++ )
        {
            Integers[11 + i] = sectionEdgeIds[i];
        }
    }


    /// <summary>
    /// /  In many cases, the input curve is trimmed to show only the captured piece of curve from the section polygon.
    /// /    In other caes, the input curve is also extended past the area of capture to show potential edges that could be captured.
    /// /    In either case, we make sure that it shows exactly the region or section edges that has, so we fix the trimming
    /// /    and extend values at every replay
    /// </summary>
    /// <param name="sectionEdges"></param>
    public void SetSectionEdgeIds( IwTArray<IwPolyEdge> sectionEdges )
    {
        int size = sectionEdges.Size;


        // The curve is brought up to date first, because the trimmed copy below is what the
        // section edges are measured against.
        UpdateCurve(); // make sure we have an up to date curve

        IwTArray<IwCurve> curves = GetCopiesOfCurves();

        if ( curves.Size == 0 )
        {
            IwAssert.Fails();
            return;
        }

        // remove the edges that are outside the trimmed area
        IwCurve curve = curves[0];
        IwExtent1d ivl = curve.NaturalInterval;
        int nbrToSkip = 0;
        // First pass: only the first half of the list is checked. The skip count becomes one past
        // the last edge in that half whose midpoint projects onto or beyond either end of the
        // curve's natural interval, within 1e-6. Those edges are made visible again, along with
        // their radial and vertices, and are then removed from the front.
        for ( int i = 0; i < size / 2; i++ )
        {
            IwPolyEdge edge = sectionEdges[i];

            // The visibility test runs only when exactly one curve copy exists. With any other
            // count, no edge is skipped or trimmed.
            if ( curves.Size == 1 )
            {
                IwVector3d midPnt;
                edge.EvaluatePoint( .5, out midPnt );

                double ranchorParameter = curve.ClosestPoint( midPnt );
                if ( ranchorParameter < ivl.Min + 1.0e-06 || ranchorParameter > ivl.Max - 1.0e-06 )
                {
                    nbrToSkip = i + 1;
                    edge.IsVisible = true;
                    if ( edge.Radial is not null )
                    {
                        edge.Radial.IsVisible = true;
                    }
                    edge.StartVertex.IsVisible = true;
                    edge.EndVertex.IsVisible = true;
                }
            }
        }
        if ( nbrToSkip > 0 )
        {
            _ = sectionEdges.RemoveAt( 0, nbrToSkip );
        }

        // Second pass: nbrToIgnore ends as one past the last edge whose midpoint lies strictly
        // inside the interval. Everything after it is cut off, so inner edges that fall outside
        // the interval stay in the list. Edges outside the interval are made visible again.
        int nbrToIgnore = 0;
        size = sectionEdges.Size;
        for ( int i = 0; i < size; i++ )
        {
            IwPolyEdge edge = sectionEdges[i];

            if ( curves.Size == 1 )
            {
                IwCurve? curObj = curves[0];
                IwVector3d midPnt;
                edge.EvaluatePoint( .5, out midPnt );

                double ranchorParameter = curve.ClosestPoint( midPnt );
                if ( ranchorParameter > ivl.Min + 1.0e-06 && ranchorParameter < ivl.Max - 1.0e-06 )
                {
                    nbrToIgnore = i + 1;
                }
                else
                {
                    edge.IsVisible = true;
                    if ( edge.Radial is not null )
                    {
                        edge.Radial.IsVisible = true;
                    }
                    edge.StartVertex.IsVisible = true;
                    edge.EndVertex.IsVisible = true;
                }
            }
        }
        // If the last edge lies inside, nbrToIgnore equals size and the list is kept whole. If no
        // edge lies inside, it is 0 and the list becomes empty.
        if ( nbrToIgnore < size )
        {
            sectionEdges.SetSize( nbrToIgnore );
        }



        // Store the filtered list as unique ids, in the same layout the int overload uses.
        size = sectionEdges.Size;
        int totalSize = size + 1;

        // +1 for size
        Integers.SetSize( 10 + totalSize );
        Integers[10] = size;

        for ( int i = 0; i < size; i++ )
        {
            Integers[11 + i] = sectionEdges[i].m_lUniqueId;
        }
    }


    public void ClearSectionEdgeIds()
    {
        // Cutting back to 10 slots drops the count at index 10 and every id after it.
        // GetSectionEdgeIds then returns an empty array.
        Integers.SetSize( 10 );
    }


    public IwTArray<int> GetSectionEdgeIds()
    {
        // With 10 slots or fewer there is no count field, so an empty array is returned instead of
        // reading past the end.
        if ( Integers is null || Integers.Size <= 10 )
        {
            return new IwTArray<int>();
        }
        int nbr = Integers[10];

        IwTArray<int> edgeIDS = new IwTArray<int>( nbr, nbr );

        for ( int i = 0; i < nbr; i++ )
        {
            edgeIDS[i] = Integers[11 + i];
        }
        return edgeIDS;
    }


    public IwTArray<IwTArray<IwVector3d>> GetTessellatedBoundary()
    {
        IwTArray<IwTArray<IwVector3d>> polyLines = new IwTArray<IwTArray<IwVector3d>>();

        IwTArray<IwCurve> curves = GetCopiesOfCurves();


        foreach ( IwCurve curObj in curves )
        {
            IwTArray<IwVector3d> polyLine = new IwTArray<IwVector3d>();
            curObj.Tessellate( curObj.NaturalInterval, 0.0, 5.0, 4, null, polyLine );
            polyLines.Add( polyLine );
        }

        return polyLines;
    }


    public double ApproximateLength()
    {
        // These are rough sizes, not true lengths. For an arc the chord is used, and when the ends
        // meet within 1e-6 the radius is used instead. A circle also returns its radius.
        if ( IsCircleOrArc )
        {
            if ( IsArc )
            {
                // this isn't great as we go, but only
                // used with typical input curves
                double chord = StartPoint.DistanceBetween( EndPoint );
                if ( chord < 1.0e-06 )
                {
                    return this.RadiusOfCirOrArc; // close to full circle
                }
                else
                {
                    return chord;
                }
            }
            else
            {
                return this.RadiusOfCirOrArc;
            }
        }
        return StartPoint.DistanceBetween( EndPoint );
    }


    /// <summary>
    /// Return copies of only the curves in this edge (doesn't include sketchpoints)
    /// </summary>
    public override IwTArray<IwCurve> GetCopiesOfCurves()
    {
        IwTArray<IwCurve> curves = new IwTArray<IwCurve>();

        // if no curve, return empty array
        if (this.Curve is null)
        {
            return curves;
        }

        // Trim the input curve copy to the sketch's parameter range
        // get copy so we don't affect solid
        IwCurve curCopy;
        // The curve is copied and the copy is trimmed, so the edge's own curve, which may be
        // shared with the solid, is left unchanged.
        this.Curve.Copy( out curCopy );

        var parameter_range = TrimInterval;
        curCopy.Trim( ref parameter_range );

        curves.Add( curCopy );
        return curves;
    }


    /// <summary>
    ///  // enter with the Curve in the edge up to date and having the curve parameterization on the sketch
    ///  // Only used in sweeps
    /// </summary>
    public IwTArray<IwCurve> GetCopiesOfTaggedCurves()
    {
        IwTArray<IwCurve> curves = new IwTArray<IwCurve>();

        // if no curve, return empty array
        if ( this.Curve is null)
        {
            return curves;
        }



        // Trim the input curve copy to the sketch's parameter range
        // get copy so we don't affect solid
        IwCurve curCopy;
         this.Curve.Copy( out curCopy );

        var parameter_range = TrimInterval;
        curCopy.Trim( ref parameter_range );

        // Existing attributes of id 113 are removed first, so the copy carries a single tag
        // holding this edge's GUID.
        curCopy.RemoveAttributes( 113 );

        var tag_attribute = new IwTagAttribute( 1, UniqueGUID, 0 );
        curCopy.AddAttribute( tag_attribute );

        curves.Add( curCopy );
        return curves;
    }


    public virtual double ClosestPoint( IwVector3d pnt, out IwVector3d pntOnCurve, bool clamped = false )
    {
        IwAssert.Fails();
        pntOnCurve = IwVector3d.Zero;
        return 0;
    }


    /// <summary>
    /// Order matters. The sketch must be set before InsertSketchEdge, and the edge is inserted
    /// before trim and orientation are written. The trim range defaults to the full &lt;0,1&gt;.
    /// </summary>
    public void Initialize( IwSketchEdgeType eCurveType, IwSketchEdgeClassification eClassType, IwSketch sketch )
    {
        // edge type
        EdgeType = eCurveType;

        // assign the sketch
        this.Sketch = sketch;

        // zero
        this.Curve = null;

        // classification
        Classification = eClassType;

        // insert immediately so sketch and curve have the same pointer so that we can track this edge through history
        this.Sketch.InsertSketchEdge( this );

        // trimming
        TrimInterval = new IwExtent1d( 0, 1 );

        // orientation
        Orientation = IwOrientationType.SameOrientation;

        // While geometry is being imported, the edge is neither registered with the GUID mapper
        // nor added to global mirror curves.
        if ( !this.Sketch.ImportingGeometry )
        {
            if ( this.Sketch.EdgeGuidMapper is not null )
            {
                this.Sketch.EdgeGuidMapper.AddObject( this );
            }

            // only the "base" mirror curve has its global mirror relationship added
            // in the private LinkToReferenceObject that is called when we establish the input curve
            if ( ( EdgeType != IwSketchEdgeType.MirrorCurve ) &&
                 ( eClassType != IwSketchEdgeClassification.GlobalMirror ) )
            {
                sketch.AddGlobalMirrorCurves( this );
            }
        }

        // Reset last, because the property setters above may have marked the edge as modified.
        IsModified = false;
    }


    public void CalculateBoundingBox( IwExtent1d ivl, ref IwExtent3d bbox )
    {
        var pnts = new IwTArray<IwVector3d>();
        bbox.Init();
        if ( this.Curve != null )
        {
            // The bounding box is built from tessellated points, so it approximates the curve.
            // With no curve, the box is left just initialised.
            this.Curve.Tessellate( ivl, 0.0, 10.0, 2, null, pnts );

            foreach ( IwVector3d pnt in pnts )
            {
                bbox.AddPoint3d( pnt );
            }
        }
    }


    /// <summary>
    /// Returns the approximate length of the curve and the center of a curve
    /// </summary>
    /// <param name="ivl"></param>
    public IwVector3d CalculateCenter( IwExtent1d ivl, out double approxLength )
    {
        IwVector3d center = IwVector3d.Zero;
        approxLength = 0.0;

        if ( this.Curve != null )
        {
            IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
            // The centre is the average of the tessellated points, and the length is the sum of
            // the segments between them. For example, points (0,0), (1,0), (2,0) give a centre of
            // (1,0) and a length of 2.
            this.Curve.Tessellate( ivl, 0.0, 10.0, 5, null, pnts );

            foreach ( IwVector3d pnt in pnts )
            {
                center += pnt;
            }

            approxLength = 0.0;
            for ( int i = 1; i < pnts.Size; i++ )
            {
                approxLength += pnts[i - 1].DistanceBetween( pnts[i] );
            }

            center /= pnts.Size;
        }

        return center;
    }


    /// <summary>
    /// Given a position, inserts a new SketchPoint for the position between the
    /// appropriate two SketchPoints in this curve.
    ///  ^ *-----------*
    /// * |    |          This is a good insertion point. Line 1 shorter than line (length of line 2 + line 3)
    ///    |    |
    ///  ^ *-----------*
    ///     *-----------*
    ///       |    |        no good, insertion is closer to vertical edge on left.
    ///  * ^  |    |        line 2 is now too long since it's going to the left edge
    ///       |    |
    ///       *-----------*
    ///          line 1
    /// </summary>
    public IwStatus FindValidInsertionPoint( IwSketch sketch, IwVector3d insertionPoint,
        out int insertionIndex )
    {
        insertionIndex = -1;
        int nearestVertexIndex = -1;
        double nearestVertexDistance = 1.7976931348623158e+307;
        double length = 0.0;


        IwTArray<IwSketchVertex> pointArray = Vertices;

        // The length here is the sum of straight segments between vertices, not the length along
        // the curve. It is used only as a distance cap.
        for ( int i = 0; i < pointArray.Size; i++ )
        {
            IwSketchVertex currentVertex = pointArray[i];
            if ( i < ( pointArray.Size - 1 ) )
            {
                IwSketchVertex nextVertex = pointArray[i + 1];
                length += currentVertex.Point.DistanceBetween( nextVertex.Point );
            }
            // track position of vertex nearest the point
            double distance = currentVertex.Point.DistanceBetween( insertionPoint );
            if ( distance < nearestVertexDistance )
            {
                nearestVertexDistance = distance;
                nearestVertexIndex = i;
            }
        }

        // If the vertex is farther than the straight-line length of the curve,
        // then it's not a valid insertion point. (A complex shape like an ellipse
        // might have the first condition true but if the straight-line distance
        // is too great from the ends, a new vertex is not valid. (Caught this case
        // when dragging a rectangle out a ways away.)
        if ( nearestVertexDistance > length )
        {
            return IwStatus.Error;
        }

        // if the vertex is at the beginning, then simply insert the new vertex
        // at position 1. (beginning with 0.)
        if ( nearestVertexIndex == 0 )
        {
            // When the nearest vertex is the first one, the new vertex always goes right after it.
            insertionIndex = 1;
            return IwStatus.Success;
        }

        // When the nearest vertex is the last one, the new vertex goes just before it. This is not
        // the end of the array.
        if ( nearestVertexIndex == ( Vertices.Size - 1 ) )
        {
            insertionIndex = nearestVertexIndex;
            return IwStatus.Success;
        }
        IwVector3d p1 = pointArray[nearestVertexIndex - 1].Point;
        IwVector3d p2 = pointArray[nearestVertexIndex + 1].Point;

        double distanceToP1 = insertionPoint.DistanceBetween( p1 );
        double distanceToP2 = insertionPoint.DistanceBetween( p2 );

        IwVector3d point1 = p1 - insertionPoint;
        IwVector3d point2 = pointArray[nearestVertexIndex].Point - insertionPoint;
        IwVector3d point3 = p2 - insertionPoint;

        // Each distance to a neighbour is weighted by the angle at the opposite neighbour, to
        // decide which side of the nearest vertex the point belongs on.
        double angle1 = point1.AngleBetweenInDegrees( point2 );
        double angle2 = point3.AngleBetweenInDegrees( point2 );

        // NOTE: if the relationship argument below is wrong, the order of the
        // two sketch points may be reversed.
        if ( distanceToP1 * angle2 < distanceToP2 * angle1 )
        {
            // prev point is closer
            insertionIndex = nearestVertexIndex;
        }
        else
        {
            // next sketch point is closer
            insertionIndex = nearestVertexIndex + 1;
        }

        return IwStatus.Success;
    }


    virtual public IwStatus InsertSketchVertexIntoCurveSimple( IwSketch sketch, IwVector3d insertPoint, out bool rbNothingInserted )
    {
        rbNothingInserted = true;
        int insertionIndex;
        // Any Error from the search, such as a point farther away than the polyline length,
        // inserts nothing.
        if ( FindValidInsertionPoint( sketch, insertPoint, out insertionIndex )
            == IwStatus.Error )
        {
            return IwStatus.Error; // error or just no valid insertion point due to no mouse movement
        }

        var new_vertex = sketch.AddOrSnapPoint( insertPoint );
        InsertSketchVertex( new_vertex, insertionIndex );
        rbNothingInserted = false;

        return IwStatus.Success;
    }


    /// <summary>
    /// Inserts a new vertex point (and possibly curve).
    /// First, this finds the closest point on the curve. Then this finds the
    /// closest vertex in the curve. Another vertex is inserted at the specified
    /// point if it is outside the EPSILON value. Finally, the path type is
    /// inspected for validity with the new configuration.
    /// </summary>
    virtual public IwStatus InsertSketchVertexIntoCurve( IwSketch sketch, IwVector3d insertPoint, out bool rbNothingInserted )
    {
        var base_edge = this;
        double max_dimen = insertPoint.MaxDimension;

        if ( base_edge.Curve is null )
        {
            base_edge.UpdateCurve();
        }
        var curve = base_edge.Curve!;

        var curve_rng = curve.NaturalInterval;
        double ranchorParameter = curve.ClosestPoint( insertPoint );
        // A point that projects onto either end of the curve, within 1e-6, is rejected, so no
        // vertex is inserted at an endpoint.
        if ( curve_rng.IsValueOnBoundary( ranchorParameter, 1.0e-06 ) )
        {
            rbNothingInserted = true;
            return IwStatus.Error;
        }

        var type = base_edge.EdgeType;
        // Only spline, polyline and interpolate edges accept a new vertex. The span whose two
        // vertices have the smallest summed distance to the point is chosen, and the vertex goes
        // at index i, between them.
        if ( ( type == IwSketchEdgeType.ControlNurbs ) ||
            ( type == IwSketchEdgeType.PolyLine ) ||
            ( type == IwSketchEdgeType.Interpolate ) )
        {
            double min_dist = 1.7976931348623158e+307;
            int closest_vertex = 0;
            var vert_arr = base_edge.Vertices;

            for ( int i = 1; i < vert_arr.Size; ++i )
            {
                var first_point = vert_arr[i - 1].Point;
                var second_point = vert_arr[i].Point;
                double dist_sum = first_point.DistanceBetween( insertPoint ) +
                    second_point.DistanceBetween( insertPoint );
                if ( dist_sum < min_dist )
                {
                    min_dist = dist_sum;
                    closest_vertex = i;
                }
            }

            base_edge.InsertPoint( insertPoint, closest_vertex, new IwVector3d( 0.0, 0.0, 0.0 ) );
            rbNothingInserted = false;
            return IwStatus.Success;
        }

        // Other edge types insert nothing, yet still report that something was inserted, while
        // returning Error.
        rbNothingInserted = false;
        return IwStatus.Error;
    }


    protected override void Dispose( bool disposing )
    {
        if ( !IsDisposed )
        {
            if ( disposing )
            {
                // unhook section edges if necessary
                var edgeIds = GetSectionEdgeIds();
                if ( edgeIds is not null )
                {
                    foreach ( int entryInx in edgeIds )
                    {
                        var pet = this.Sketch!.SectionPoly.IDMappersGetPolyEdge( entryInx );
                        pet.IsVisible = true;
                        if ( pet.Radial is not null )
                        {
                            pet.Radial.IsVisible = true;
                        }
                        pet.StartVertex.IsVisible = true;
                        pet.EndVertex.IsVisible = true;
                    }
                }

                var cons = Constraints;
                foreach ( var securityEntryDb in cons )
                {
                    securityEntryDb.Dispose();
                }

                var dims = Dimensions;
                foreach ( var securityEntryDb in dims )
                {
                    securityEntryDb.Dispose();
                }

                // remove from sketch
                var pts = Vertices;
                if ( Sketch is not null )
                {
                    // since IDM may be deleted
                    if ( Sketch.EdgeGuidMapper is not null )
                    {
                        Sketch.EdgeGuidMapper.RemoveObject( this );
                    }
                }

                // delete curve
                if ( Curve is not null )
                {
                    Curve.Dispose();
                    Curve = null;
                }
                // The vertices are captured before base disposal, because unlinking may empty
                // Vertices. Each vertex is then checked after the edge is gone, so it sees its
                // edges without this one.
                base.Dispose( disposing );

                // Check points for orphaned edges after this edge is disposed.
                foreach ( var pt in pts )
                {
                    pt.DeleteIfNoRelatedEdges();
                }
            }
        }
    }


    virtual public double Radius
    {
        get
        {
            IwAssert.Fails();
            return 0.0;
        }
        set
        {
            IwAssert.Fails();
        }
    }


    public void CreateRuledDerivativeSurface( IwVector3d direction )
    {
        if ( this.Curve is not IwBSplineCurve the_curve )
        {
            IwAssert.Fails();
            return;
        }

        // A ruled surface is built between the curve and a copy moved by the given direction. Only
        // B-spline curves are supported.
        var copy_of_curve = new IwBSplineCurve( the_curve );

        var ax2 = new IwAxis2Placement( direction );
        copy_of_curve.Transform( ax2 );

        IwBSplineSurface.CreateRuledSurface( the_curve, copy_of_curve, IwSrfParamType.VDirection, out var the_derivative_surface );
        DerivativeSurface = the_derivative_surface;
    }


    /// <summary>
    /// Parent curve
    /// Implies relationship between curves
    /// (may be multiple parents)
    /// </summary>
    /// <returns></returns>
    public IwSketchEdge BaseEdge
    {
        get
        {
            var sketch_curve = this;

            // For a subset curve, the base is its first input reference edge. Otherwise, or when
            // it has no inputs, the base is the edge itself.
            if ( sketch_curve.EdgeType == IwSketchEdgeType.SubsetCurve )
            {
                var input_curves = this.GetInputReferenceObjects<IwSketchEdge>();

                if ( input_curves.Size > 0 )
                {
                    sketch_curve = input_curves[0];
                }
            }

            return sketch_curve;
        }
    }

    public bool IsFullyConstrained
    {
        get
        {
            return Booleans[0];
        }
        set
        {
            Booleans[0] = value;
        }
    }


    /// <summary>
    /// Add a point to a curve
    /// </summary>
    /// <param name="pNewPoint"></param>
    public void AddSketchVertex( IwSketchVertex pNewPoint )
    {
        // verify that the last two sketch points are not already the same point
        var pointArray = Vertices;
        // Adding the point that is already last is ignored, but only once the edge has two or more
        // vertices.
        if ( pointArray.Size > 1 && ( pointArray.LastElement == pNewPoint ) )
        {
            return;
        }

        LinkToToOtherObject( pNewPoint );
    }


    /// <summary>
    /// Add a point to front of  curve
    /// </summary>
    /// <param name="pNewPoint"></param>
    public void AddStartSketchVertex( IwSketchVertex pNewPoint )
    {
        // verify that the first sketch point is not already the same point
        IwTArray<IwSketchVertex> pointArray = Vertices;
        if ( pointArray.Size > 0 && ( pointArray.FirstElement == pNewPoint ) )
        {
            return;
        }

        LinkToToOtherObjectBeginning( pNewPoint );
    }


    /// <summary>
    /// Remove the last point from the list of points.
    /// </summary>
    public void RemoveLastVertex()
    {
        IwSketchVertex pVertex = Vertices.LastElement;
        UnlinkObjects( pVertex );
    }


    // removes SketchPoints from first position.
    public void RemoveFirstVertex()
    {
        IwSketchVertex pVertex = Vertices.FirstElement;
        UnlinkObjects( pVertex );
    }


    // remove a constraint group from the curve
    public void RemoveConstraint( IwSketchConstraint pSketchConstraint )
    {
        // This loops because the same constraint can appear more than once. Each removal is
        // matched by removing this edge from the constraint's edge list.
        while ( Constraints.FindElement( pSketchConstraint, out int index ) )
        {
            Constraints.RemoveAt( index, 1 );
            if ( pSketchConstraint.Edges.FindElement( this, out index ) )
            {
                pSketchConstraint.Edges.RemoveAt( index );
            }
            else
            {
                // It should be in the edge parent list but isn't.
                IwAssert.Fails();
            }
        }
    }


    public IwStatus ComputeIntoCurveTangentAt( IwSketchVertex vert, out IwVector3d point, out IwVector3d tangent )
    {
        point = IwVector3d.Zero;
        tangent = IwVector3d.Zero;
        if ( this.Curve is null )
        {
            UpdateCurve();
        }
        if ( this.Curve is null )
        {
            IwAssert.Fails();
            return IwStatus.Error;
        }

        // Vertex location vary between 0.0 and 1.0.
        IwTArray<IwSketchVertex> pointArray = Vertices;

        // At the start the tangent runs along the curve, and at the end it is reversed. In both
        // cases it points into the curve from the given vertex. Any other vertex is an error.
        if ( pointArray.FirstElement == vert )
        {
            // Trim fractions 0 and 1 map onto the trim range, so a reversed trim such as <.4,0>
            // gives the matching parameter.
            this.Curve.Evaluate1st( TrimInterval.Evaluate( 0.0 ), true, out point, out tangent );
            return IwStatus.Success;
        }
        else if ( pointArray.LastElement == vert )
        {
            this.Curve.Evaluate1st( TrimInterval.Evaluate( 1.0 ), true, out point, out tangent );
            tangent = -tangent;
            return IwStatus.Success;
        }


        IwAssert.Fails();
        return IwStatus.Error;
    }


    /* Nomenclature of curve to curve relationships with respect to points of
     * the two curves:
     * PreviousPoint methods mean a curve is "behind" this object.
     * For example:
     * Curve 1: (p1)-----(p2)
     *                      \
     *                       \______(p1)--------(p2) :Curve 2
     *                       <------ Next Points --/
     */


    /// <summary>
    ///  Previous refers to the beginning of an edge, hence calculating the
    ///  previous edge from the beginning of the current edge.
    /// </summary>
    /// <param name="lNumBack"></param>
    /// <returns></returns>
    public IwSketchVertex? GetPreviousSKPoint( int lNumBack )
    {
        IwSketchEdge? rpPrevSketchCurve = GetPreviousSketchCurve( out double ignore, out bool ignore2 );
        if ( rpPrevSketchCurve is not null )
        {
            IwTArray<IwSketchVertex> pointArray = rpPrevSketchCurve.Vertices;

            // The beginning of Previous curve and this curve are in proper
            // direction
            if ( !ignore2 )
            {
                // Need to traverse over the previous curve in the opposite
                // direction to be proper.
                pointArray.ReverseArray( 0, pointArray.Size );
            }

            // lNumBack counts from the last vertex of the reordered array. A value past the front
            // returns null.
            int size = pointArray.Size - 1 - lNumBack;
            if ( size < 0 )
            {
                return null;
            }
            return pointArray[size];
        }
        return null;
    }


    /// <summary>
    /// Next refers to the end of an edge, hence calculating the
    /// next edge from the end of the current edge.
    /// </summary>
    /// <param name="lNumForward"></param>
    public IwSketchVertex? GetNextSKPoint( int lNumForward )
    {
        IwSketchEdge? rpNextSketchCurve = GetNextSketchCurve( out double ignored, out bool ignored2 );
        if ( rpNextSketchCurve is not null )
        {
            IwTArray<IwSketchVertex> pointArray = rpNextSketchCurve.Vertices;
            if ( ignored2 )
            {
                pointArray.ReverseArray( 0, pointArray.Size );
            }
            int size = pointArray.Size - 1 - lNumForward;
            if ( size < 0 )
            {
                return null;
            }
            return pointArray[size];
        }
        return null;
    }


    public IwSketchEdge? GetPreviousSketchCurve( out double rdParameterAtAttachedEnd,
        out bool rbSameOrientAsThisCurve )
    {
        rdParameterAtAttachedEnd = 0.0;
        rbSameOrientAsThisCurve = false;
        IwTArray<IwSketchVertex> pointArray = Vertices;

        if ( pointArray.Size < 1 )
        {
            IwAssert.Fails();
            return null;
        }

        IwSketchEdge? pi_handleDbCurve = null;          // uninstantiated SketchCurve

        var pi_SketchPoint = pointArray[0]; // get first sketch point in Vertices

        // Go through all the edges of the (first) point referenced.
        for ( int j = 0; j < pi_SketchPoint.Edges.Size; j++ )
        {
            var pi_handleDbEdge = pi_SketchPoint.Edges[j];
            if ( pi_handleDbEdge != this )
            {
                {
                    var value = pi_handleDbEdge;
                    // Single-point, subset, joined and mirror edges are skipped. They duplicate
                    // real geometry and would otherwise look like a second neighbour.
                    if ( value.IsSinglePointEdge || ( value.EdgeType == IwSketchEdgeType.SubsetCurve ) ||
                         ( value.EdgeType == IwSketchEdgeType.JoinedCurve ) ||
                         ( value.EdgeType == IwSketchEdgeType.MirrorCurve ) )
                    {
                        continue; // don't want to examine a duplicate of a curve you're working with.
                    }
                }
                // Keep track of first sketch curve we find referencing this point. If
                // another sketch curve also references this sketch point, the functions
                // fail since it is a split curve situation. (only one is allowed at any
                // given time.)
                if ( pi_handleDbCurve is null )
                {
                    pi_handleDbCurve = pi_handleDbEdge;
                    IwExtent1d trimRange = pi_handleDbEdge.TrimInterval;
                    var curveVertices = pi_handleDbEdge.Vertices;
                    int sketchPointIndex;
                    if ( curveVertices.FindElement( pi_SketchPoint, out sketchPointIndex ) )
                    {
                        // if the trim is <0,1> and our point is at the beginning of the
                        // range, then our parameter for this point is the beginning of
                        // the range, which may not be zero. Example: <.4,1> . In other
                        // words, this code handles this example as well as the possibility
                        // that the curve is reversed: <.4,0> . Hence the use of the word
                        // "orient".
                        if ( sketchPointIndex == 0 ) // Point is at beginning of a curve
                        {
                            // The orientation flag is true when the neighbour's end meets this
                            // edge's start, so the two run in the same direction.
                            rdParameterAtAttachedEnd = trimRange.Min;
                            rbSameOrientAsThisCurve = false;
                        }
                        else if ( sketchPointIndex == ( curveVertices.Size - 1 ) ) // Point is at end of a curve
                        {
                            rdParameterAtAttachedEnd = trimRange.Max;
                            rbSameOrientAsThisCurve = true;
                        }
                        else
                        {
                            // A neighbour that touches this point only at an inner vertex is not
                            // counted as connected.
                            pi_handleDbCurve = null;
                        }
                    }
                }
                else if ( pi_handleDbEdge != pi_handleDbCurve )
                {
                    return null;
                }
            }
        }
        return pi_handleDbCurve;
    }


    public IwSketchEdge? GetNextSketchCurve( out double rdParameterAtAttachedEnd, out bool rbSameOrientAsThisCurve )
    {
        rdParameterAtAttachedEnd = 0.0;
        rbSameOrientAsThisCurve = false;
        var pointArray = Vertices;

        if ( pointArray.Size < 1 )
        {
            IwAssert.Fails();
            return null;
        }

        IwSketchEdge? pi_handleDbCurve = null;          // uninstantiated SketchCurve

        var pi_SketchPoint = pointArray.LastElement; // get last sketch point in Vertices

        // Go through all parents of the (last) point referenced.
        for ( int j = 0; j < pi_SketchPoint.Edges.Size; j++ )
        {
            var pi_handleDbEdge = pi_SketchPoint.Edges[j];
            {
                var value = pi_handleDbEdge;
                if ( value == this || value.IsSinglePointEdge ||
                     ( value.EdgeType == IwSketchEdgeType.MirrorCurve ) ||
                     ( value.EdgeType == IwSketchEdgeType.JoinedCurve ) ||
                     ( value.EdgeType == IwSketchEdgeType.SubsetCurve ) )
                {
                    continue;
                }
            }
            {
                var pi_handleCurve = pi_handleDbEdge;
                // Keep track of first sketch curve we find referencing this point. If
                // another sketch curve also references this sketch point, the functions
                // fail since it is a split curve situation. (only one is allowed at any
                // given time.)
                if ( pi_handleDbCurve is null )
                {
                    pi_handleDbCurve = pi_handleCurve;
                    IwExtent1d trimRange = pi_handleCurve.TrimInterval;
                    var curveVertices = pi_handleCurve.Vertices;
                    int sketchPointIndex;
                    if ( curveVertices.FindElement( pi_SketchPoint, out sketchPointIndex ) )
                    {
                        // if the trim is <0,1> and our point is at the beginning of the
                        // range, then our parameter for this point is the beginning of
                        // the range, which may not be zero. Example: <.4,1> . In other
                        // words, this code handles this example as well as the possibility
                        // that the curve is reversed: <.4,0> . Hence the use of the word
                        // "orient".
                        if ( sketchPointIndex == 0 ) // Point is at beginning of a curve
                        {
                            // Here a neighbour whose start meets this edge's end continues in the
                            // same direction, the mirror of the previous-curve case.
                            rdParameterAtAttachedEnd = trimRange.Min;
                            rbSameOrientAsThisCurve = true;
                        }
                        else if ( sketchPointIndex == ( curveVertices.Size - 1 ) ) // Point is at end of a curve
                        {
                            rdParameterAtAttachedEnd = trimRange.Max;
                            rbSameOrientAsThisCurve = false;
                        }
                        else
                        {
                            pi_handleDbCurve = null;
                        }
                    }
                }
                else if ( pi_handleCurve != pi_handleDbCurve )
                {
                    return null;
                }
            }
        }


        return pi_handleDbCurve;
    }


    /// <summary>
    /// Returns an array with all unique SketchPoints in the argument array.
    /// only points in this array will be returned.
    /// </summary>
    public void GetUniqueSketchVertices( IwTArray<IwSketchVertex> rSKPoints )
    {
        rSKPoints.ReSet();
        var points = Vertices;
        for ( int i = 0; i < points.Size; i++ )
        {
            var ski_Point = points[i];
            rSKPoints.AddUnique( ski_Point );
        }
    }


    /// <summary>
    /// Returns a SketchPoint for a given index
    /// </summary>
    /// <param name="lIndex"></param>
    /// <returns></returns>
    public IwSketchVertex? GetVertex( int lIndex )
    {
        return Vertices[lIndex];
    }


    public void GetAllReferencedCurves( IwTArray<IwSketchEdge> rSketchCurves )
    {
        var markAsVisitedData = new HashSet<IwSketchEdge>();
        rSketchCurves.ReSet();
        // Starting from curve, mark it as "visited". Go through all its reference
        // curves, and recursively sweep all references under those curves.
        var arraySketchCurvesToSweep = new IwTArray<IwSketchEdge>( 32 );
        // This is an iterative depth-first walk. Edges are marked when popped, so every edge
        // appears once even when the reference graph has shared nodes or cycles.
        arraySketchCurvesToSweep.Append( InputReferenceEdges );

        while ( arraySketchCurvesToSweep.Size > 0 )
        {
            // pop curve to sweep
            var pCurveToSweep = arraySketchCurvesToSweep.LastElement;
            arraySketchCurvesToSweep.RemoveLast();

            // if this curve is already visisted, do not sweep children
            if ( markAsVisitedData.Contains( pCurveToSweep ) )
            {
                continue;
            }

            // mark current curve. save it in output.
            markAsVisitedData.Add( pCurveToSweep );
            rSketchCurves.Add( pCurveToSweep );

            // add its children to sweep
            for ( int i = 0; i < pCurveToSweep.InputReferenceEdges.Size; i++ )
            {
                var pCurveToAdd = pCurveToSweep.InputReferenceEdges[i];

                // not currently visited nor to be swept then add
                if ( !markAsVisitedData.Contains( pCurveToAdd ) )
                {
                    arraySketchCurvesToSweep.Add( pCurveToAdd );
                }
            }
        }
    }


    public void RemoveLastReferenceCurve()
    {
        _ = InputReferenceEdges.RemoveLast();
    }


    public int NumberVertices()
    {
        return Vertices.Size;
    }


    /// <summary>
    /// RECURSIVE - must be efficient if number of loops is greater than 2
    /// RECURSIVE - runs through the "hidden kid" list to check to see
    /// if we are referenced by curves that depend on us.
    /// </summary>
    /// <param name="pTestCurve"></param>
    /// <returns></returns>
    public bool IsDependentOn( IwSketchEdge pTestCurve )
    {
        // This recursion has no visited set. A cycle in OutputDependentEdges would recurse without
        // end.
        if ( OutputDependentEdges.FindElement( pTestCurve, out int _ ) )
        {
            return true;
        }

        for ( int i = 0; i < OutputDependentEdges.Size; i++ )
        {
            if ( OutputDependentEdges[i].IsDependentOn( pTestCurve ) )
            {
                return true;
            }
        }

        return false;
    }


    virtual public bool CanTakeMorePoints( out bool rbClosedLoop )
    {
        rbClosedLoop = false;
        return false;
    }


    virtual public bool NeedsMorePoints()
    {
        return false;
    }


    /// <summary>
    /// Inserts a SketchPoint at a particular index for this curve.
    /// Depending on the curve type, may have to clear other data to allow
    /// the new point to be used. For example, adding more points to an arc,
    /// will force the creation of only lines from then on.
    /// </summary>
    virtual public void InsertPoint( IwVector3d point, int lIndex, IwVector3d? cpTangent = null, IwVector3d? cpSecond = null, IwSketchVertex? optExistingPoint = null )
    {
        var point_to_insert = optExistingPoint;
        if ( point_to_insert == null )
        {
            point_to_insert = new IwSketchVertex( this.Sketch! );
        }

        point_to_insert.Point = point;

        InsertSketchVertex( point_to_insert, lIndex );
    }


    /// <summary>
    /// Inserts a sketch point into points array.
    /// This function is useful for manipulating curves based on other curves in
    /// the model. First the points are loaded from the split curve editnow object.
    /// Then a transform replaces the points in that array. Then the points
    /// are inserted back into this object.
    /// </summary>
    /// <param name="pSketchPoint"></param>
    /// <param name="lIndex"></param>
    public void InsertSketchVertex( IwSketchVertex pSketchPoint, int lIndex )
    {
        var pointArray = Vertices;
        // An index past the end asserts but still calls InsertAt. Index Size appends.
        if ( lIndex > pointArray.Size )
        {
            IwAssert.Fails();
        }

        pointArray.InsertAt( lIndex, pSketchPoint );
        // The array is assigned back so the Vertices setter can apply any linking it does.
        Vertices = pointArray;
    }


    public IwSketchEdge? GetReferenceCurve( int lIndex )
    {
        IwSketchEdge? pSketchCurve = null;
        if ( lIndex < InputReferenceEdges.Size )
        {
            pSketchCurve = InputReferenceEdges[lIndex];
        }
        return pSketchCurve;
    }


    public int NumberReferenceCurves()
    {
        return InputReferenceEdges.Size;
    }


    /// <summary>
    /// If SketchCurve is NOT a ReferenceCurve:
    /// If TakesMorePoints returns true, the last
    /// point will always be in a drawing state. This is useful
    /// for interactively specifying points. This behavior is consistent
    /// with ReferenceCurve where the last points are the ones being changed.
    /// </summary>
    virtual public void UpdateCurve()
    {
        IwAssert.Fails();
    }


    #region -Database
    /// <summary>
    /// Layout after the base data: a boolean saying whether a curve follows, the curve, then a
    /// boolean saying whether a derivative surface follows, the surface. ReadFromDB depends on this
    /// exact order.
    /// </summary>
    override public void WriteToDB( IwDatabaseIO dataBase )
    {
        // Store parent data base stuff
        base.WriteToDB( dataBase );

        bool needsExportedCurve = this.Curve != null;

        dataBase.WriteBoolean( needsExportedCurve );

        if ( needsExportedCurve )
        {
            IwBrepData.WriteCurveToDB( this.Curve!, IwBrepData.CurrentVersion, dataBase );
        }

        bool needsExportedSurface = DerivativeSurface != null;

        dataBase.WriteBoolean( needsExportedSurface );

        if ( needsExportedSurface )
        {
            IwBrepData.WriteSurfaceToDB( DerivativeSurface!, IwBrepData.CurrentVersion, dataBase );
        }
    }

    /// <summary>
    /// Loading mirrors WriteToDB: base data, then a flag and optional curve, then a flag and
    /// optional derivative surface. The reads must keep that order or every later field is misread.
    /// </summary>
    override public void ReadFromDB(
                IwDatabaseIO db,
                object sketchObj,
                object relationIndicesDictionary,
                IwTArray<IwAttribute> attributeIndexArray )
    {
        base.ReadFromDB( db, sketchObj, relationIndicesDictionary, attributeIndexArray );

        (sketchObj as IwSketch)!.InsertSketchEdge( this );

        // The curve and surface are reset first, so a flag that reads false leaves them null and
        // no earlier geometry is kept.
        this.Curve = null;

        db.ReadBoolean( out bool wasCurveWritten );

        if ( wasCurveWritten )
        {
            IwBrepData.ReadCurveFromDB( 3, IwBrepData.CurrentVersion, attributeIndexArray, out IwCurve? curObj,
                db );
            this.Curve = curObj;
        }

        this.DerivativeSurface = null;

        db.ReadBoolean( out bool wasSurfaceWritten );

        if ( wasSurfaceWritten )
        {
            IwBrepData.ReadSurfaceFromDB( IwBrepData.CurrentVersion, attributeIndexArray,
                out IwSurface? surfaceObj, db );
            DerivativeSurface = surfaceObj;
        }
    }


    #endregion -Database


    public override string ToString()
    {
        // Assumes at least one vertex, and reads Vertices[0] directly.
        return EdgeType.ToString() + " (" + UniqueGUID.ToString() +
            ") Verts=" + Vertices.Size.ToString() + " " +
            Classification.ToString() + " " +
            Vertices[0].Point.ToString() + " - " + Vertices.LastElement.Point.ToString();
    }


    [ExcludeFromCodeCoverage]
    public void Draw()
    {
        if ( this.Curve != null )
        {
            this.Curve.DrawInterval( TrimInterval );
        }
    }


    [ExcludeFromCodeCoverage]
    public void DrawAndShow() // for debugging
    {
        Gfx.Black();
        Draw();
        Gfx.Show();
    }

    [NonSerialized] private IwCurve? m_curve = null;
    [NonSerialized] private IwSurface? m_derivativeSurface = null;
}
