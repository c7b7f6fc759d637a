/*
 * Part of the sketch class that reads its sub-object lists (vertices, edges, faces, dimensions,
 * primitives, constraints) from linked list heads into IwTArray collections, optionally keeping
 * only objects whose selection flag is set. Several curve queries build on the edge list: some
 * return curve references, others return copies that are retagged with the owning edge's or
 * primitive's GUID and trimmed for display. The editing methods change vertices in place:
 * splitting a Bezier edge at an inner vertex, merging and replacing vertices, moving or
 * transforming all points, and snapping a point to nearby geometry. Most of them start by
 * gathering vertices or edges through the same query methods.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// An IwSketch is composed of edges, faces and vertices that store 
/// sketch specific attributes and relationships.
/// </summary>
public partial class IwSketch : IwTopology
{
    // Sketch Bezier Polycurves are composed of vertices and edges, thus each Bezier Point must be a 
    // vertex and each Bezier Spline of 2 or 4 points must be linked to via s_typeBezier sketch edges.
    // When a Bezier path is split only an s_typeCurve Sketch edge will remain with the linkage between
    // the 2 resulting Polycurves be the underlying vertices.  In this situation, the normal routines
    // for rebuilding the Polycurve are not sufficient.  This method redefines the Polycurve in a single 
    // walk through of the vertex/edge list.
    public void SplitBezierCurve(IwSketchBezierEdge pOrigBezier, IwSketchVertex pPointInsideBezier, out IwSketchBezierEdge rpFirstBezier, out IwSketchBezierEdge secondBezier)
    {
        secondBezier = null;
        rpFirstBezier = null;

        IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>(32);
        IwTArray<Int32> indices = new IwTArray<Int32>();
        // The parallel indices array gives, for each edges[j], the position of pPointInsideBezier
        // in that edge's vertex list, and -1 means it has no position there.
        pPointInsideBezier.GetEdges(edges, indices);
        // The new edge gets the original's Periodic flag, and that flag is not consulted again in
        // this method.
        IwSketchBezierEdge pBezier = new IwSketchBezierEdge(this, IwSketchEdgeClassification.StandardCurve);
        pBezier.Periodic = pOrigBezier.Periodic;
        // Only the entry equal to pOrigBezier does any work. Every other edge touching the split
        // vertex is passed over.
        for (int j = 0; j < edges.Size; j++)
        {
            if (edges[j] == pOrigBezier)
            {
                Int32 iIndex = (indices)[j];
                IwTArray<IwSketchVertex> tVertices = pOrigBezier.Vertices;
                if (iIndex != -1)
                {
                    IwSketchVertex pPoint = (tVertices)[iIndex];
                    Boolean bPeriodic = false;
                    // Closure is decided here by object identity of the first and last vertex, not
                    // by the Periodic flag.
                    if (tVertices[0] == tVertices.LastElement)
                    {
                        bPeriodic= true;
                    }

                    //make the first 2 control points, and also attach the position point to the newly replaced segment
                    IwVector3d? tmp1 = null;
                    IwVector3d tmp1_real = new IwVector3d();

                    IwVector3d? tmp2 = null;
                    IwVector3d tmp2_real = new IwVector3d();

                    // Each tangent passed to InsertPoint is the offset from the point to its
                    // control vertex, scaled by 10. For example, a control vertex at (1,0,0) with
                    // the point at (0,0,0) gives (10,0,0). A tangent stays null when the control
                    // vertex is absent.
                    IwSketchVertex pControl1 = pPoint.GetAssocBezierPoint(IwSketchVertexType.FirstDeriv, pOrigBezier);

                    if (pControl1 != null)
                    {
                        tmp1_real = (10.0 * (pControl1.Point - pPoint.Point));
                        tmp1 = tmp1_real;
                    }
                    IwSketchVertex pControl2 = pPoint.GetAssocBezierPoint(IwSketchVertexType.SecondDeriv, pOrigBezier);

                    if (pControl2 != null)
                    {
                        tmp2_real = (10.0 * (pControl2.Point - pPoint.Point));
                        tmp2 = tmp2_real;
                    }

                    // The split vertex goes in at index 0 of the new edge but is not detached from
                    // the original, so it is the vertex the two resulting curves share.
                    pBezier.InsertPoint(pPoint.Point, 0, tmp1, tmp2, pPoint);

                    //add the remaining points
                    for (int i = (iIndex + 1); i < tVertices.Size; i++)
                    {
                        // Only vertices after the split index move. With five vertices split at
                        // index 2, vertices 3 and 4 go to the new edge.
                        Boolean bAtEnd = false;
                        if (i == (tVertices.Size - 1))
                        {
                            bAtEnd = true;
                        }

                        IwSketchVertex pTempPoint = tVertices[i];

                        // add the point to the new bezier
                        pBezier.AddSketchVertex(pTempPoint);

                        // remove the point from the original Bezier
                        if (bPeriodic && bAtEnd)
                        {
                            // In a closed loop the last vertex is also the original's first
                            // vertex. Only the duplicate last entry is dropped, so the vertex
                            // keeps its link to the original edge at index 0.
                            pOrigBezier.Vertices.RemoveLast();           // if the bezier loop is closed stuff
                        }
                        else
                        {
                            pTempPoint.RemoveEdge(pOrigBezier);
                        }

                        // if the vertex has a bezier point curve, remove it from the origBezier and add it to the pBezier
                        IwSketchEdge pCurvePoint = pTempPoint.GetBezierPointCurve(pOrigBezier);
                        if (pCurvePoint != null)
                        {
                            if (!bPeriodic || !bAtEnd)  // if the bezier loop is closed stuff
                                pOrigBezier.UnlinkInputReferenceObjects(pCurvePoint);
                            pBezier.LinkInputReference(pCurvePoint);
                        }
                    }
                }
            }
        }
    }

    #region >-------------------- Query Methods -------------------------------
    /// <summary>
    /// With onlySelected the output is reset and filled from a temporary list by testing
    /// SelectionBitFlag. Otherwise the output goes straight to GetListObjects, and only that branch
    /// guards against a null list head, leaving the array untouched when the head is null.
    /// </summary>
    public void GetVertices(IwTArray<IwSketchVertex> sketchPoints, bool onlySelected = false)
    {
        if (onlySelected)
        {
            sketchPoints.ReSet();
            var vertices = new IwTArray<IwSketchVertex>(32);
            m_sketchVertexListHead.GetListObjects<IwSketchVertex>(vertices);
            for (int i = 0; i < vertices.Size; i++)
            {
                IwSketchVertex vertex = vertices[i];
                if (vertex.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                    sketchPoints.Add(vertex);
            }
        }
        else
        {
            if (m_sketchVertexListHead != null)
                m_sketchVertexListHead.GetListObjects<IwSketchVertex>(sketchPoints);
        }
    }

    /// <summary>
    /// Returns an array of all vertices that are contained in this topology object.
    /// </summary>
    public IwTArray<IwSketchVertex> GetVertices()
    {
        var result = new IwTArray<IwSketchVertex>();
        GetVertices(result);
        return result;
    }
    
    /// <summary>
    /// Uses the same selection filtering and null-head handling as GetVertices(array, bool),
    /// applied to the face list.
    /// </summary>
    public void GetFaces(IwTArray<IwSketchFace> sketchFaces, bool onlySelected = false)
    {
        if (onlySelected)
        {
            sketchFaces.ReSet();
            var faces = new IwTArray<IwSketchFace>(32);
            m_sketchFaceListHead.GetListObjects<IwSketchFace>(faces);
            for (int i = 0; i < faces.Size; i++)
            {
                IwSketchFace face = faces[i];
                if (face.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                    sketchFaces.Add(face);
            }
        }
        else
        {
            if (m_sketchFaceListHead != null)
                m_sketchFaceListHead.GetListObjects<IwSketchFace>(sketchFaces);
        }
    }
    
    /// <summary>
    /// Uses the same selection filtering and null-head handling as GetVertices(array, bool),
    /// applied to the edge list. GetCurves, GetVisibleCurves and the snapping code all read edges
    /// through this method.
    /// </summary>
    public void GetEdges(IwTArray<IwSketchEdge> sketchEdges, bool onlySelected = false)
    {
        if (onlySelected)
        {
            sketchEdges.ReSet();
            var edges = new IwTArray<IwSketchEdge>(32);
            m_sketchEdgeListHead.GetListObjects<IwSketchEdge>(edges);
            for (int i = 0; i < edges.Size; i++)
            {
                IwSketchEdge edge = edges[i];
                if (edge.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                    sketchEdges.Add(edge);
            }
        }
        else
        {
            if (m_sketchEdgeListHead!=null)
                m_sketchEdgeListHead.GetListObjects<IwSketchEdge>(sketchEdges);
        }
    }
    
    /// <summary>
    /// Returns an array containing all the edges contained in this sketch.
    /// </summary>
    public IwTArray<IwSketchEdge> GetEdges()
    {
        var edges = new IwTArray<IwSketchEdge>();
        GetEdges(edges);
        return edges;
    }

    /// <summary>
    /// Returns an array containing all edges that are EQUAL constrained to any in the passed array.
    /// </summary>
    public IwTArray<IwSketchEdge> GetAllEqualEdges(IwTArray<IwSketchEdge> origEdges)
    {
        // Each original edge is added first, followed by the edges of its Equal constraints.
        // AddUnique keeps the result free of duplicates. Only one hop is followed: if A=B and B=C,
        // passing [A] returns A and B but not C.
        IwTArray<IwSketchEdge> allEdges = new IwTArray<IwSketchEdge>();

        foreach (IwSketchEdge origEdge in origEdges)
        {
            allEdges.AddUnique(origEdge);
            foreach (IwSketchConstraint equalConstraint in origEdge.Constraints)
            {
                if (equalConstraint.ConstraintType == IwConstraintType.Equal)
                {
                    foreach (IwSketchEdge edge in equalConstraint.Edges)
                    {
                        allEdges.AddUnique(edge);
                    }
                }
            }
        }

        return allEdges;
    }

    /// <summary>
    /// Returns an array containing all the faces contained in this toplogy object.
    /// </summary>
    public IwTArray<IwSketchFace> GetFaces()
    {
        var faces = new IwTArray<IwSketchFace>();
        GetFaces(faces);
        return faces;
    }
    
    /// <summary>
    /// Returns the edges' own curve objects, not copies, and skips edges with a null or degenerate
    /// curve.
    /// </summary>
    public IwTArray<IwCurve> GetCurves()
    {
        var curves = new IwTArray<IwCurve>();
        var edges = new IwTArray<IwSketchEdge>();
        GetEdges(edges);
        foreach (IwSketchEdge edge in edges)
        {
            IwCurve curve = edge.Curve;
            if (curve != null && !curve.IsDegenerate())
            {
                curves.Add(curve);
            }
        }

        return curves;
    }

    /// <summary>
    /// Collects display copies of edge curves followed by primitive graphic curves. Construction
    /// and invisible-referenced edges are excluded, and mirror edges are also excluded while
    /// SuppressMirrors is set.
    /// </summary>
    public IwTArray<IwCurve> GetVisibleCurves()
    {
        var curves = new IwTArray<IwCurve>();
        var edges = new IwTArray<IwSketchEdge>();
        GetEdges(edges);
        foreach (IwSketchEdge edge in edges)
        {
            if (edge.Classification == IwSketchEdgeClassification.ConstructionCurve ||
                edge.Classification == IwSketchEdgeClassification.InvisibleReferenced)
            {
                continue;
            }

            if (SuppressMirrors && edge.EdgeType == IwSketchEdgeType.MirrorCurve)
            {
                continue;
            }

            if (edge.Curve != null)
            {
                // Working on a copy lets attributes and trimming change without touching the
                // edge's own curve.
                edge.Curve.Copy(out IwCurve copy);
                if (copy != null && !copy.IsDegenerate())
                {
                    copy.RemoveAttributes(IwAttribute.ColorTag);
                    // Edge curves are tagged with the edge GUID and index 0. The copy is then
                    // trimmed to the edge's TrimInterval, so the caller gets only the used span.
                    IwTagAttribute edgeIds = 
                        new IwTagAttribute(
                            IwTagAttribute.TagEdgeIdentifier,
                            edge.UniqueGUID,
                            0);
                    copy.AddAttributeErrorCheck(edgeIds);
                    var trim = edge.TrimInterval;
                    copy.Trim(ref trim);
                    curves.Add(copy);
                }
            }
            else
            {
                // A missing curve is reported, and the loop then moves on to the next edge.
                IwAssert.Message("Missing Curve");
            }
        }

        var prims = GetPrimitives();
        foreach (IwSketchPrimitive prim in prims)
        {
            // Only primitives that do not create dependent curves contribute here. UpdateCurves
            // runs first so GraphicCurves is current before it is copied.
            if (!prim.CreateDependentCurves)
            {
                prim.UpdateCurves();
                var primCurves = prim.GraphicCurves;
                // Primitive tags start at 1, so each curve of one primitive gets its own index. A
                // primitive with three graphic curves is tagged 1, 2 and 3.
                int i = 1; 
                foreach (IwCurve primCurve in primCurves)
                {
                    primCurve.Copy(out IwCurve copy);
                    copy.RemoveAttributes(IwAttribute.ColorTag);
                    copy.RemoveAttributes(IwAttribute.MaterialTag);
                    IwTagAttribute primIds =
                        new IwTagAttribute(
                            IwTagAttribute.TagEdgeIdentifier,
                            prim.UniqueGUID,
                            i);
                    ++i;
                    copy.AddAttributeErrorCheck(primIds);
                    curves.Add(copy);
                }
            }
        }

        return curves;
    }
    
    /// <summary>
    /// Unlike GetCurves, this method returns copies, so callers may modify them. Non-construction
    /// edges and null or degenerate curves are skipped.
    /// </summary>
    public IwTArray<IwCurve> GetCopiesOfConstructionCurves()
    {
        var curves = new IwTArray<IwCurve>();
        var edges = new IwTArray<IwSketchEdge>();
        GetEdges(edges);
        foreach (IwSketchEdge edge in edges)
        {
            if (edge.Classification == IwSketchEdgeClassification.ConstructionCurve)
            {
                IwCurve curve = edge.Curve;
                if (curve != null && !curve.IsDegenerate())
                {
                    curve.Copy(out var temp);
                    curves.Add(temp);
                }
            }
        }
        return curves;
    }

    public void GetPoints(IwTArray<IwVector3d> points, bool onlySelected = false)
    {
        // The output is reset, then filled with one position per vertex in list order. The
        // positions are taken from each vertex's Point.
        points.ReSet();
        var vertices = new IwTArray<IwSketchVertex>();
        GetVertices(vertices, onlySelected);
        for (int i = 0; i < vertices.Size; i++)
        {
            IwSketchVertex vertex = vertices[i];
            points.Add(vertex.Point);
        }
    }
    
        
    /// <summary>
    /// Returns the final vertex in list order, or null when the sketch has no vertices.
    /// </summary>
    public IwSketchVertex GetLastPoint()
    {
        var vertices = new IwTArray<IwSketchVertex>(32);
        GetVertices(vertices);
        if (vertices.Size>0)
            return vertices.LastElement;
        return null;
    }
    
    /// <summary>
    /// Same pattern as the other getters, but neither branch checks the dimension list head for
    /// null.
    /// </summary>
    public void GetDimensions(IwTArray<IwSketchDimension> sketchDimensions, bool onlySelected = false)
    {
        if (onlySelected)
        {
            sketchDimensions.ReSet();
            var dims = new IwTArray<IwSketchDimension>(32);
            m_sketchDimensionListHead.GetListObjects<IwSketchDimension>(dims);
            for (int i = 0; i < dims.Size; i++)
            {
                IwSketchDimension dim = dims[i];
                if (dim.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                    sketchDimensions.Add(dim);
            }
        }
        else m_sketchDimensionListHead.GetListObjects<IwSketchDimension>(sketchDimensions);
    }
    
    public int GetNumberOfDimensions()
    {
        // Reads the list head's count directly, without building an array.
        return m_sketchDimensionListHead.ListCount;
    }
    
    public void GetPrimitives(IwTArray<IwSketchPrimitive> sketchPrimitives, bool onlySelected = false)
    {
        if (onlySelected)
        {
            sketchPrimitives.ReSet();
            var primitives = new IwTArray<IwSketchPrimitive>(32);
            m_sketchPrimitiveListHead.GetListObjects<IwSketchPrimitive>(primitives);
            for (int i = 0; i < primitives.Size; i++)
            {
                IwSketchPrimitive prim = primitives[i];
                if (prim.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                    sketchPrimitives.Add(prim);
            }
        }
        else m_sketchPrimitiveListHead.GetListObjects<IwSketchPrimitive>(sketchPrimitives);
    }
    
    public void GetConstraints(IwTArray<IwSketchConstraint> sketchConstraints, bool onlySelected = false)
    {
        if (onlySelected)
        {
            sketchConstraints.ReSet();
            var constraints = new IwTArray<IwSketchConstraint>(32);
            m_sketchConstraintListHead.GetListObjects<IwSketchConstraint>(constraints);
            for (int i = 0; i < constraints.Size; i++)
            {
                IwSketchConstraint constraint = constraints[i];
                if (constraint.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                    sketchConstraints.Add(constraint);
            }
        }
        else
            m_sketchConstraintListHead.GetListObjects<IwSketchConstraint>(sketchConstraints);
    }

    /// <summary>
    /// Returns a list of all constraints of the sketch plus all dimensions of the sketch.
    /// </summary>
    public IwTArray<IwConstraintOrDimensionAbstract> GetConstraintsAndDimensions()
    {
        var constraints = GetConstraints();
        var dimensions = GetDimensions();
        var returnValue = new IwTArray<IwConstraintOrDimensionAbstract>();
        // Constraints come first and dimensions follow, each group in its own list order.
        returnValue.Append<IwConstraintOrDimensionAbstract, IwSketchConstraint>(constraints);
        returnValue.Append<IwConstraintOrDimensionAbstract, IwSketchDimension>(dimensions);
        return returnValue;
    }

    /// <summary>
    /// Returns an array containing all the constraints contained in this sketch.
    /// </summary>
    public IwTArray<IwSketchConstraint> GetConstraints()
    {
        var constraints = new IwTArray<IwSketchConstraint>();
        GetConstraints(constraints);
        return constraints;
    }
    
    /// <summary>
    /// Returns an array containging all the dimensions of this sketch.
    /// </summary>
    public IwTArray<IwSketchDimension> GetDimensions()
    {
        var dims = new IwTArray<IwSketchDimension>();
        GetDimensions(dims);
        return dims;
    }
    
    public IwTArray<IwSketchPrimitive> GetPrimitives()
    {
        var prims = new IwTArray<IwSketchPrimitive>();
        GetPrimitives(prims);
        return prims;
    }

    #endregion

    public void SetZOffset(double zOffset)
    {
        // The new offset is stored before the zero-delta early return, so calling with the current
        // value changes nothing else.
        double delta = zOffset - ZOffset;
        ZOffset = zOffset;

        if (delta == 0)
            return;

        // Every vertex moves by the difference in offset. Going from 2 to 5 adds 3 to each z.
        // Curves are then rebuilt from the moved points.
        var vertices = new IwTArray<IwSketchVertex>(64);
        GetVertices(vertices);
        for (int i = 0; i < vertices.Size; i++)
            vertices[i].Point = vertices[i].Point + new IwVector3d(0.0, 0.0, delta);
        UpdateCurves();
    }

    /// <summary>
    /// With at least two edges on the vertex and a Bezier edge first, the second edge is taken as
    /// the control edge. It is unlinked from the Bezier, taken out of the sketch's edge list and
    /// detached from the vertex, and each of its vertices is removed from the vertex list.
    /// </summary>
    private void RemoveBezierControlPoints(IwSketchVertex vertex)
    {
        var edges = new IwTArray<IwSketchEdge>();
        vertex.GetEdges(edges, null);
        if (edges.Size >= 2)
        {
            if (edges[0].EdgeType == IwSketchEdgeType.Bezier)
            {
                IwSketchEdge bezierEdge = edges[1];
                edges[0].UnlinkInputReferenceObjects(bezierEdge);
                m_sketchEdgeListHead.Remove(bezierEdge);
                vertex.RemoveEdge(edges[1]);
                foreach (IwSketchVertex vert in edges[1].Vertices)
                {
                    m_sketchVertexListHead.Remove(vert);
                }
            }
        }
    }
    
    public void MergeVertices(IwTArray<IwSketchVertex> sketchPoints)
    {
        if (sketchPoints.Size < 2)
            IwAssert.Fails();

        // The first vertex survives, and each later vertex is folded into it through
        // ReplaceSketchVertex.
        IwSketchVertex newPoint = sketchPoints[0];

        for (int i = 1; i < sketchPoints.Size; i++)
        {
            IwSketchVertex replacedPoint = sketchPoints[i];
            ReplaceSketchVertex(newPoint, replacedPoint);
        }

        // The loop walks a copy of the survivor's constraints, so disposing one does not alter the
        // collection being iterated. The IsDisposed check skips constraints already disposed by
        // the cleanup.
        var defunctConstraints = new IwTArray<IwSketchConstraint>(newPoint.Constraints);
        foreach (IwSketchConstraint constraint in defunctConstraints)
        {
            if (!constraint.IsDisposed && constraint.ConstraintType == IwConstraintType.PointsCoincident)
            {
                IwTArray<IwSketchVertex> verts = constraint.Vertices;
                // After a merge, a coincidence constraint that names only the survivor is
                // meaningless. That covers one vertex, or two entries that are the same vertex,
                // and such a constraint is disposed.
                if (verts.Size == 1 || (verts.Size == 2 && verts.FirstElement == verts.LastElement))
                {
                    constraint.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// Replaces the second vertex with the first vertex thereby destroying the second vertex.
    /// </summary>
    public void ReplaceSketchVertex(IwSketchVertex pNewPoint, IwSketchVertex pReplacedPoint)
    {
        // Relations are redirected to pNewPoint before the old vertex is disposed.
        // CleanupInvalidObjects then clears whatever the disposal left invalid. The null check
        // guards only the Dispose call.
        pNewPoint.ReplaceObjectInRelations(pReplacedPoint);
        if (pReplacedPoint != null)
            pReplacedPoint.Dispose();

        CleanupInvalidObjects();
    }
    
    public void Transform(IwAxis2Placement place, IwVector3d scales)
    {
        var sketchPoints = new IwTArray<IwSketchVertex>(32);
        GetVertices(sketchPoints);
        for (int i = 0; i < sketchPoints.Size; i++)
        {
            // Each point is scaled per axis first, then mapped through the placement. With scales
            // (2,1,0.5), the point (1,2,3) becomes (2,2,1.5) before the transform. Unlike
            // SetZOffset, this method does not call UpdateCurves.
            var ptTrans = new IwVector3d();
            var pt = sketchPoints[i].Point;
            pt.x *= scales.x;
            pt.y *= scales.y;
            pt.z *= scales.z;

            place.TransformPoint(pt, out ptTrans);
            sketchPoints[i].Point = ptTrans;
        }
    }

    /// <summary>
    /// Searches for edges or vertices closer then passed snapTolerance to the passed point.
    /// </summary>
    public bool SnapPointToEdgeOrVertex(IwVector3d point, double snapTolerance, out IwSketchVertex vertexFound,
        out IwSketchEdge edgeFound, out IwVector3d pointSnapped, out double distanceFound)
    {
        pointSnapped = point;
        vertexFound = null;
        edgeFound = null;
        // When nothing is found, the outputs keep these initial values: the input point, null
        // objects and this distance.
        distanceFound = 1.7976931348623158e+307;

        // first find if we have a close vertex
        var points = GetVertices();
        double bestDistance = 1.7976931348623158e+307;
        // Only visible, selectable vertices count, and distances must be strictly below
        // snapTolerance. Any qualifying vertex returns right away, so vertices win over edges even
        // when an edge is closer.
        foreach (IwSketchVertex vertex in points)
        {
            if (vertex.IsVisible && vertex.IsSelectable)
            {
                double curDist = vertex.Point.DistanceBetween(point);

                if (curDist < snapTolerance && curDist < bestDistance)
                {
                    vertexFound = vertex;
                    bestDistance = curDist;
                }
            }            
        }

        if (vertexFound != null)
        {
            distanceFound = bestDistance;
            pointSnapped = vertexFound.Point;
            return true;
        }

        IwTArray<IwSketchEdge> edges = GetEdges();
        var edgeBoundingBox = new IwExtent3d();
        bestDistance = 1.7976931348623158e+307;
        var pointOnEdge = new IwVector3d(0.0, 0.0, 0.0);
        foreach (IwSketchEdge edge in edges)
        {
            if(!edge.IsVisible || !edge.IsSelectable || edge.Classification == IwSketchEdgeClassification.InvisibleReferenced
                || edge.Curve == null)
                continue;

            // The bounding box of the trimmed span, tested with snapTolerance as margin, rejects
            // far edges before the costlier closest-point search.
            edge.Curve.CalculateBoundingBox(edge.TrimInterval, ref edgeBoundingBox);
            if (edgeBoundingBox.ContainsPoint3d(point, snapTolerance))
            {
                // The search is limited to the trim interval. The parameter is evaluated back to a
                // point so the distance is measured in space.
                double                      t = edge.Curve.ClosestPointWithInterval(point, edge.TrimInterval);
                IwVector3d ptOnCurv;
                edge.Curve.EvaluatePoint(t, out ptOnCurv);
                double                      curDist = ptOnCurv.DistanceBetween(point);

                if (curDist < snapTolerance && curDist < bestDistance)
                {
                    bestDistance = curDist;
                    edgeFound    = edge;
                    pointOnEdge  = ptOnCurv;
                }
            }
        }

        if (edgeFound != null)
        {
            distanceFound  = bestDistance;
            pointSnapped   = pointOnEdge;
            return true;
        }


        // When neither a vertex nor an edge lies within tolerance, pointSnapped is still the input
        // point.
        return false;
    }

    /// <summary>
    /// Adds a parameter to a parameter array by respecting the order of a the parametes. This
    /// method is for example used for splitting curves by params with offsets.
    /// </summary>
    public void AddSortedParameter(double param, IwTArray<double> parameters)
    {
        // first check if param is already in the parameters array
        var size = parameters.Size;
        // Assumes parameters is already ascending. A value within 1e-6 of an entry is treated as
        // present, and otherwise it is inserted before the first larger entry. For [0.2, 0.5,
        // 0.9], 0.6 goes in at index 2, while 0.5000005 is ignored.
        for (int i = 0; i < size; i++)
        {
            const double SminEqualTolerance = 1.0E-6;
            // A value within 1e-6 of an entry counts as already present and is not added.
            if (Math.Abs(parameters[i] - param) < SminEqualTolerance)
                return;

            if (param < parameters[i])
            {
                parameters.InsertAt(i, param);    
                return;
            }
        }

        // Reached when the array is empty or param exceeds every entry, so the value is appended
        // at the end.
        parameters.Add(param);
    }
}
