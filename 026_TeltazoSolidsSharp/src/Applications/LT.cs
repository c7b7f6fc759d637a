/*
 * Defines the lamina-topology model built on a polygonal brep, together with a record that places
 * a point on a brep vertex, edge or face. An LTLoop owns an ordered list of LTCurves, and each
 * LTCurve owns an ordered run of LTEdges that wrap poly edges. LTVertex objects wrap poly
 * vertices. An edge finds its end vertices through the owning topology's VertexMap and its
 * neighbours through EdgeMap. A vertex's classification is stored in the owner's
 * PointClassificationsOnPoly, keyed by poly vertex, so those maps must be filled before these
 * properties are read. Curves can be merged, split and fitted with cubic B-splines, with extra
 * care where a curve meets a brep edge tangentially.
 */
using System.Collections.Concurrent;
using System.Text;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Places a point on the brep: the entity and its type, plus parameters. For an edge the curve
/// parameter is in x; for a face the whole vector is the surface uv.
/// </summary>
internal class LTClassification
{
    internal IwBrepEntityType EntityType { get; set; }
    internal IwTopology Entity { get; set; }
    internal IwVector2d Parameters { get; set; }
    internal double Distance { get; set; }
    internal IwContinuityType EdgeCrossingContinuity { get; set; }
    internal LTClassification NearThisEdge { get; set; }

    internal LTClassification()
    {
        Entity = null;
        EntityType = IwBrepEntityType.None;
        Parameters = new IwVector2d(0, 0);
        Distance = 0.0;
        EdgeCrossingContinuity = IwContinuityType.Discontinuous;
        NearThisEdge = null;
    }
    /// <summary>
    /// Requires Entity to be an IwEdge. Starts from positional continuity and raises it to G1 only
    /// when the edge passes IsG1ContinuityEdge with the arguments 0.01 and 20.
    /// </summary>
    internal void ComputeEdgeCrossingContinuity()
    {
        EdgeCrossingContinuity = IwContinuityType.MathContinuity0;
        var edge = Entity as IwEdge;
        if (edge == null)
            IwAssert.Fails(nameof(ComputeEdgeCrossingContinuity));
        if (edge.IsG1ContinuityEdge(0.01, 20))
            EdgeCrossingContinuity = IwContinuityType.GeometricContinuity1;
    }
    /// <summary>
    /// Vertices return their stored point, edges evaluate their curve at Parameters.x, and faces
    /// evaluate their surface at the full uv pair. Any other entity type asserts and returns the
    /// zero vector.
    /// </summary>
    internal IwVector3d EvaluatePoint()
    {
        if (EntityType == IwBrepEntityType.Vertex)
            return (Entity as IwVertex).Point;
        if (EntityType == IwBrepEntityType.Edge)
        {
            (Entity as IwEdge).Curve.EvaluatePoint(Parameters.x, out IwVector3d point);
            return point;
        }
        if (EntityType == IwBrepEntityType.Face)
        {
            (Entity as IwFace).Surface.EvaluatePoint(Parameters, out var pnt);
            return pnt;
        }
        IwAssert.Fails();
        return IwVector3d.Zero;
    }
    internal IwVector3d EvaluateOutwardFaceNormal(out bool onCreasedEdge)
    {
        onCreasedEdge = false;
        // The surface normal is negated unless the face's shell bounds a void region, so the
        // orientation depends on which side of the face the region lies.
        if (EntityType == IwBrepEntityType.Face)
        {
            var face = Entity as IwFace;
            face.Surface.EvaluateNormal(Parameters, true, true, out _, out var normal);
            if (!face.UpwardFaceuse.Shell.Region.IsVoidRegion)
                normal = -normal;
            return normal;
        }
        if (EntityType == IwBrepEntityType.Edge)
        {
            double t = Parameters.x;

            var edge = Entity as IwEdge;
            var normal = ComputeEdgeNormalAtParameter(edge, t);
            return normal;
        }
        // Sums the edge normal of each incident edge whose closest-point query reports onCurve,
        // then unitizes the total. If no edge contributes, the result is the unitized zero vector.
        if (EntityType == IwBrepEntityType.Vertex)
        {
            var vertex = Entity as IwVertex;
            var edges = vertex.GetEdges();
            var pnt = vertex.Point;
            var outwardEdgeAveNormal = IwVector3d.Zero;
            foreach (var edge in edges)
            {
                edge.ClosestPoint(pnt, out var onCurve, out double minDist, out double dParam);
                if (onCurve)
                    outwardEdgeAveNormal += ComputeEdgeNormalAtParameter(edge, minDist);
            }
            outwardEdgeAveNormal.Unitize();
            return outwardEdgeAveNormal;
        }
        return IwVector3d.Zero;
    }
    /// <summary>
    /// Collects one surface normal for each edgeuse whose faceuse shell bounds a void region. The
    /// parameter maps to uv through that edgeuse's trim curve. One normal is returned as is, and
    /// two are averaged. For example, (1,0,0) and (0,1,0) give (0.707,0.707,0). No normals, or more
    /// than two, give the zero vector.
    /// </summary>
    internal IwVector3d ComputeEdgeNormalAtParameter(IwEdge edge, double parameter)
    {
        var edgeuses = new IwTArray<IwEdgeuse>();
        edge.GetEdgeuses(edgeuses);
        var normals = new IwTArray<IwVector3d>();
        foreach (var tempEdgeuse in edgeuses)
        {
            if (tempEdgeuse.Faceuse.Shell.Region.IsVoidRegion)
            {
                // The trim curve is evaluated at the parameter passed in.
                tempEdgeuse.UVTrimCurve.EvaluatePoint2d(parameter, out var tempUV);
                tempEdgeuse.Faceuse.Face.Surface.EvaluateNormal(tempUV, true, true, out _, out var tempNormal);
                normals.Add(tempNormal);
            }
        }
        if (normals.Size == 1)
            return normals[0];
        if (normals.Size == 2)
        {
            var normal = normals[0] + normals[1];
            normal.Unitize();
            return normal;
        }
        return IwVector3d.Zero;
    }
    /// <summary>
    /// Only edge classifications can do this: they return the point and first derivative at
    /// Parameters.x. Any other type returns false and zero vectors, which callers use to skip the
    /// tangency checks.
    /// </summary>
    internal bool CanEvaluate1st(out IwVector3d pnt, out IwVector3d tan)
    {
        if (EntityType == IwBrepEntityType.Edge)
        {
            (Entity as IwEdge).Curve.Evaluate1st(Parameters.x, true, out pnt, out tan);
            return true;
        }
        pnt = tan = IwVector3d.Zero;
        return false;
    }
}
/// <summary>
/// A closed or open chain of curves inside one lamina topology. The constructor registers the loop
/// with its owner and seeds it with one empty curve, so Curves is never empty afterwards.
/// </summary>
internal class LTLoop
{
    /// <summary>
    /// Shared by every LTLoop, so each new loop gets the next integer as its ID.
    /// </summary>
    internal static int IDCounter;
    internal int ID { get; set; }
    internal IwLaminaTopologyOnPolyBrep LaminaTopology { get; set; }
    internal bool IsClosed { get; set; }
    internal IwTArray<LTCurve> Curves { get; set; }

    internal LTLoop(IwLaminaTopologyOnPolyBrep owner)
    {
        ID = IDCounter++;
        LaminaTopology = owner;
        LaminaTopology.Loops.Add(this);
        Curves = new IwTArray<LTCurve>();
        var curve = new LTCurve(this);
        Curves.Add(curve);
    }
    internal LTCurve GetCurve(int index)
    {
        return Curves[index];
    }
    internal void DrawAndShow()
    {
        Draw();
        Gfx.Show(false);
    }
    internal void Draw()
    {
        foreach (var curve in Curves)
        {
            Gfx.ChangeCurrentColor();
            curve.Draw();
        }
    }
    /// <summary>
    /// Requires the last curve to hold at least one edge. A curve just added by StartNewCurveOnEnd
    /// holds none yet.
    /// </summary>
    internal LTEdge GetLastEdge()
    {
        return Curves.LastElement.EdgeList.LastElement;
    }
    internal LTEdge GetFirstEdge()
    {
        return Curves.FirstElement.EdgeList.FirstElement;
    }
    /// <summary>
    /// Setting edge.Curve first matters because LTEdge resolves its topology, vertices and
    /// neighbours through Curve.Loop.
    /// </summary>
    internal void AddEdgeToEnd(LTEdge edge)
    {
        var curve = Curves.LastElement!;
        edge.Curve = curve;
        curve.EdgeList.Add(edge);
    }
    internal void AddEdgeToStart(LTEdge edge)
    {
        var curve = Curves.FirstElement!;
        edge.Curve = curve;
        curve.EdgeList.InsertAt(0, edge);
    }
    /// <summary>
    /// Later AddEdgeToEnd calls fill this new curve, because they always target the last curve.
    /// StartNewCurveOnStart does the same for AddEdgeToStart through index 0.
    /// </summary>
    internal void StartNewCurveOnEnd()
    {
        var newCurve = new LTCurve(this);
        Curves.Add(newCurve);
    }
    internal void StartNewCurveOnStart()
    {
        var newCurve = new LTCurve(this);
        Curves.InsertAt(0, newCurve);
    }
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendFormat("LTLoop ID = {0}, Closed= {1}  NumCurves= {2}", ID, IsClosed, Curves.Size);
        return sb.ToString();
    }
}
/// <summary>
/// A contiguous run of LTEdges within a loop. The fitted CurveIn3D and CurveOnFace are owned by
/// this object and disposed with it.
/// </summary>
internal class LTCurve : IwAObject
{
    internal static int IDCounter;
    internal int ID { get; set; }
    /// <summary>
    /// Goes through Loop, so Loop must be set before this is read.
    /// </summary>
    internal IwLaminaTopologyOnPolyBrep LaminaTopology
    {
        get
        {
            return Loop.LaminaTopology;
        }
    }
    internal LTLoop Loop { get; set; }
    internal IwCurve CurveIn3D { get; set; }
    internal IwCurve CurveOnFace { get; set; }
    internal bool IsClosed { get; set; }
    internal IwTArray<LTEdge> EdgeList { get; set; }

    internal LTCurve(LTLoop loop)
    {
        ID = IDCounter++;
        Loop = loop;
        EdgeList = new IwTArray<LTEdge>();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (CurveIn3D != null)
            {
                CurveIn3D.Dispose();
                CurveIn3D = null;
            }
            if (CurveOnFace != null)
            {
                CurveOnFace.Dispose();
                CurveOnFace = null;
            }
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// When the removed edge was the last one, the curve also detaches itself from its loop and
    /// disposes itself. Callers must not use it after that.
    /// </summary>
    internal void RemoveEdgeAndDisposeIfNeeded(LTEdge edgeToRemove)
    {
        if (!EdgeList.DoesContainElement(edgeToRemove))
        {
            IwAssert.Fails();
            return;
        }
        EdgeList.RemoveElement(edgeToRemove);
        if (EdgeList.Size == 0)
        {
            var loop = Loop;
            if (!loop.Curves.DoesContainElement(this))
            {
                IwAssert.Fails();
                return;
            }
            loop.Curves.RemoveElement(this);
            Dispose();
        }
    }
    /// <summary>
    /// Adds up the chord lengths between consecutive vertex points. For example, (0,0,0), (3,0,0)
    /// and (3,4,0) give 3 + 4 = 7.
    /// </summary>
    internal double Length()
    {
        var ltVerts = GetLTVertices();
        double length = 0.0;
        for (int ii = 1; ii < ltVerts.Size; ii++)
            length += ltVerts[ii - 1].PolyVertex.Point.DistanceBetween(ltVerts[ii].PolyVertex.Point);
        return length;
    }
    /// <summary>
    /// Returns false as soon as a vertex has no classification or lies on a face. Otherwise it
    /// returns true, and edge holds the edge of the last vertex classified on an edge. Edge stays
    /// null if every vertex lies on a brep vertex.
    /// </summary>
    internal bool IsOnBrepEdge(out IwEdge edge)
    {
        edge = null;
        var ltVertices = GetLTVertices();
        foreach (var vert in ltVertices)
        {
            if (!LaminaTopology.Owner.PointClassificationsOnPoly.ContainsKey(vert.PolyVertex))
            {
                edge = null;
                return false;
            }
            var vertType = LaminaTopology.Owner.PointClassificationsOnPoly[vert.PolyVertex];
            if (vertType.EntityType == IwBrepEntityType.Face)
            {
                edge = null;
                return false;
            }
            if (vertType.EntityType == IwBrepEntityType.Edge)
            {
                var e = vertType.Entity as IwEdge;
                edge = e;
            }
        }
        return true;
    }
    /// <summary>
    /// Requires prevCurve to end where this curve starts. Its edges are placed in front of this
    /// curve's edges and re-pointed here. prevCurve is left empty and removed from the loop.
    /// </summary>
    internal void CombineAndAddToBeginningOfCurve(LTCurve prevCurve)
    {
        if (EdgeList.FirstElement.PolyEdge.StartVertex != prevCurve.EdgeList.LastElement.PolyEdge.EndVertex)
            IwAssert.Fails();
        var temp = EdgeList;
        EdgeList = new IwTArray<LTEdge>(prevCurve.EdgeList);
        EdgeList.Append(temp);
        temp.Dispose();
        prevCurve.EdgeList.ReSet();
        foreach (var edge in EdgeList)
            edge.Curve = this;
        prevCurve.Loop.Curves.RemoveElement(prevCurve);
    }
    /// <summary>
    /// Mirror of the method above: nextCurve must start where this curve ends, its edges are
    /// appended, and it is emptied and removed from the loop.
    /// </summary>
    internal void CombineAndAddToEndingOfCurve(LTCurve nextCurve)
    {
        if (EdgeList.LastElement.PolyEdge.EndVertex != nextCurve.EdgeList.FirstElement.PolyEdge.StartVertex)
            IwAssert.Fails();
        EdgeList.Append(nextCurve.EdgeList);
        nextCurve.EdgeList.ReSet();
        foreach (var edge in EdgeList)
            edge.Curve = this;
        nextCurve.Loop.Curves.RemoveElement(nextCurve);
    }
    /// <summary>
    /// Expects ascending edge indices and appends EdgeList.Size to the caller's array as an end
    /// marker. Each new curve takes the edges from one split index up to the next, and this curve
    /// keeps the edges before the first split. For example, 10 edges split at {3,7} give new curves
    /// with edges 3–6 and 7–9, and this curve keeps 0–2.
    /// </summary>
    internal void SplitCurveManyTimes(IwTArray<int> splitPointIndices)
    {
        if (splitPointIndices.Size == 0)
            return;
        splitPointIndices.Add(EdgeList.Size);
        for (int ii = 1; ii < splitPointIndices.Size; ii++)
        {
            var newCurve = new LTCurve(Loop);

            // New curves are inserted after this one and after the new curves already added, so
            // they appear in loop order.
            Loop.Curves.FindElement(this, out int index);
            // ii-1 new curves already sit right after this one, so this one goes after them.
            index += ii - 1;
            if (index < Loop.Curves.Size - 1)
                Loop.Curves.InsertAt(index + 1, newCurve);
            else
                Loop.Curves.Add(newCurve);

            for (int kk = splitPointIndices[ii - 1]; kk < splitPointIndices[ii]; kk++)
            {
                var edge = EdgeList[kk];
                newCurve.AddToEnd(edge);
            }
        }
        // Truncating at the end, after every copy, keeps the indices above valid while the edges
        // are copied.
        EdgeList.SetSize(splitPointIndices[0]);
    }
    /// <summary>
    /// The index must lie in 1..Size-1 so that both halves keep at least one edge.
    /// </summary>
    internal void SplitCurve(int index)
    {
        if (index < 1 || index >= EdgeList.Size)
            IwAssert.Fails();
        var indexArray = new IwTArray<int>();
        indexArray.Add(index);
        SplitCurveManyTimes(indexArray);
    }
    /// <summary>
    /// Builds the fit points from the vertex points. A closed curve drops its repeated closing
    /// vertex. Points from disposed poly vertices are skipped, and so is any point closer than
    /// accuracy/20 to the last kept point. Fewer than two kept points give null.
    /// </summary>
    internal IwCurve CreateApproximatingCurve(double accuracy, IwCurveParameterizationType parameterizationType)
    {
        bool isClosed = IsClosed;
        var ltvertices = GetLTVertices();
        if (isClosed)
            ltvertices.RemoveLast();
        double dupPointDistance = accuracy / 20;
        var newPoints = new IwTArray<IwVector3d>();
        foreach (var vert in ltvertices)
        {
            if (!vert.PolyVertex.IsDisposed)
            {
                var pnt = vert.PolyVertex.Point;
                if (newPoints.Size > 0)
                    if (newPoints.LastElement.DistanceBetween(pnt) < dupPointDistance)
                        continue;
                newPoints.Add(pnt);
            }
        }
        if (newPoints.Size < 2)
            return null;
        // The final vertex point is appended even if the filter skipped it, so the fit ends at the
        // curve's last vertex. Earlier points too close to it are then removed while more than
        // three remain.
        var lastPoint = ltvertices.LastElement.PolyVertex.Point;
        newPoints.Add(lastPoint);
        while (newPoints.Size > 3)
        {
            var dist = lastPoint.DistanceBetween(newPoints.NextToLastElement);
            if (dist >= dupPointDistance)
                break;
            newPoints.RemoveAt(newPoints.Size - (2), 1);
        }
        int numberOfTimesWeCanRemoveTangencyPoints = 0;
        // Caps tangency removals at a third of the point count before the loop, so 12 points allow
        // at most four removals.
        int maxNumberOfTimesWeCanRemoveTangencyPoints = newPoints.Size / 3;
        IwBSplineCurve curve;
        while (true)
        {
            // Fits a cubic B-spline to the points and reads the point and derivative at both ends
            // of its natural interval.
            IwBSplineCurve.ApproximatePoints(newPoints, parameterizationType, 3, default, default, isClosed, accuracy, out curve);
            var domain = curve.NaturalInterval;
            curve.Evaluate1st(domain.Evaluate(0.0), true, out var StartPt, out var startDer);
            curve.Evaluate1st(domain.Evaluate(1.0), true, out var EndPt, out var endDer);

            bool acted = false;
            var startVert = ltvertices[0];
            if (startVert.Classification == null)
                IwAssert.Fails();
            if (startVert.Classification != null && startVert.Classification.EntityType == IwBrepEntityType.Edge)
            {
                if (startVert.Classification.CanEvaluate1st(out _, out var endTan))
                {
                    // The edge tangent is flipped to point the same way as the fitted derivative,
                    // so the 5-degree test measures only alignment and ignores direction.
                    if (endTan.Dot(startDer) < 0.0)
                        endTan = -endTan;
                    var angleInDegrees = startDer.AngleBetweenInDegrees(endTan);
                    // When the fit leaves an edge-classified end almost tangent to that brep edge,
                    // the point next to that end is dropped and the loop refits.
                    if (angleInDegrees < 5.0 && newPoints.Size > 3)
                    {
                        newPoints.RemoveAt(1);
                        acted = true;
                        numberOfTimesWeCanRemoveTangencyPoints++;
                    }
                }
            }
            var endVert = ltvertices.LastElement;
            if (endVert.Classification == null)
                IwAssert.Fails();
            if (endVert.Classification != null && endVert.Classification.EntityType == IwBrepEntityType.Edge)
            {
                if (endVert.Classification.CanEvaluate1st(out var pnt, out var endTan))
                {
                    if (endTan.Dot(endDer) < 0.0)
                        endTan = -endTan;
                    var angleInDegrees = endDer.AngleBetweenInDegrees(endTan);
                    if (angleInDegrees < 5.0 && newPoints.Size > 3)
                    {
                        newPoints.RemoveAt(newPoints.Size - (2));
                        acted = true;
                        numberOfTimesWeCanRemoveTangencyPoints++;
                    }
                }
            }
            // Refitting stops when neither end removed a point or the cap is reached. The last fit
            // is the one returned.
            if (numberOfTimesWeCanRemoveTangencyPoints >= maxNumberOfTimesWeCanRemoveTangencyPoints || !acted)
                break;
            curve.Dispose();
            curve = null;
        };
        return curve;
    }
    /// <summary>
    /// For n edges this gives n+1 vertices: the start of each edge, then the end of the last. A
    /// non-empty EdgeList is required.
    /// </summary>
    internal IwTArray<LTVertex> GetLTVertices()
    {
        var ltVertices = new IwTArray<LTVertex>();
        foreach (var edge in EdgeList)
            ltVertices.Add(edge.StartLTVertex);
        ltVertices.Add(EdgeList.LastElement.EndLTVertex);
        return ltVertices;
    }
    internal void AddToEnd(LTEdge edge)
    {
        EdgeList.Add(edge);
        edge.Curve = this;
    }
    internal void AddToStart(LTEdge edge)
    {
        EdgeList.InsertAt(0, edge);
        edge.Curve = this;
    }
    internal void DrawAndShow()
    {
        Gfx.Cyan();
        Draw();
        Gfx.Show(false);
    }
    internal void Draw()
    {
        foreach (var edge in EdgeList)
            edge.Draw();
    }
    public override string ToString()
    {
        var sb = new StringBuilder();
        if (IsDisposed)
            sb.AppendFormat("LTCurve ID = {0}, IsDisposed", ID);
        else
            sb.AppendFormat("LTCurve ID = {0}, Closed= {1}  NumVerts= {2}", ID, IsClosed, GetLTVertices().Size);
        return sb.ToString();
    }
    /// <summary>
    /// Gives the direction of the last poly edge, taken from its CCWVector, rather than a
    /// derivative of a fitted curve.
    /// </summary>
    internal IwVector3d EndTangent()
    {
        var lastEdge = EdgeList.LastElement;
        return lastEdge.PolyEdge.CCWVector;
    }
    internal IwVector3d StartTangent()
    {
        var firstEdge = EdgeList.FirstElement;
        return firstEdge.PolyEdge.CCWVector;
    }
    /// <summary>
    /// Walks to the next lamina edge after the last edge and returns its curve. A missing neighbour
    /// asserts and gives null.
    /// </summary>
    internal LTCurve NextCurveInLoop()
    {
        var lastEdge = EdgeList.LastElement;
        if (lastEdge.NextEdge == null)
        {
            IwAssert.Fails(nameof(NextCurveInLoop));
            return null;
        }
        return lastEdge.NextEdge.Curve;
    }
    internal LTCurve PreviousCurveInLoop()
    {
        var firstEdge = EdgeList.FirstElement;
        if (firstEdge.PrevEdge == null)
        {
            IwAssert.Fails(nameof(NextCurveInLoop));
            return null;
        }
        return firstEdge.PrevEdge.Curve;
    }
    /// <summary>
    /// Returns the end-vertex classification of the middle edge. For 5 edges that is edge 2, whose
    /// end is vertex 3.
    /// </summary>
    internal LTClassification InteriorClassification()
    {
        var midEdge = EdgeList[EdgeList.Size / 2];
        var classificationA = midEdge.EndLTVertex.Classification;
        var classificationB = midEdge.StartLTVertex.Classification;
        var typeA = classificationA.EntityType;
        var typeB = classificationB.EntityType;
        var entityA = classificationA.Entity;
        var entityB = classificationB.Entity;
        return midEdge.EndLTVertex.Classification;
    }
}
/// <summary>
/// Wraps one poly edge. Its topology and end vertices are looked up through Curve on every access,
/// so Curve must be set first.
/// </summary>
internal class LTEdge
{
    internal static int IDCounter;
    internal int ID { get; set; }
    internal IwPolyEdge PolyEdge { get; set; }
    internal LTCurve Curve { get; set; }
    internal IwLaminaTopologyOnPolyBrep LaminaTopology { get { return Curve.Loop.LaminaTopology; } }
    internal LTVertex StartLTVertex { get { return LaminaTopology.VertexMap[PolyEdge.StartVertex]; } }
    internal LTVertex EndLTVertex { get { return LaminaTopology.VertexMap[PolyEdge.EndVertex]; } }
    internal IwVector3d StartPoint { get { return PolyEdge.StartPoint; } }
    internal IwVector3d EndPoint { get { return PolyEdge.EndPoint; } }

    internal LTEdge(IwPolyEdge edge)
    {
        ID = IDCounter++;
        PolyEdge = edge;
    }
    /// <summary>
    /// Only detaches the edge and leaves an emptied curve in place. RemoveFromCurve is the variant
    /// that also disposes an emptied curve.
    /// </summary>
    internal void Remove()
    {
        if (Curve != null)
        {
            Curve.EdgeList.RemoveElement(this);
            Curve = null;
        }
    }
    internal void Draw()
    {
        Gfx.DrawPoint(StartPoint);
        Gfx.DrawLine(StartPoint, EndPoint);
    }
    /// <summary>
    /// Starts at the counter-clockwise neighbour poly edge. While that edge is not lamina, it
    /// crosses to the edge's radial and takes the radial's counter-clockwise edge, until it reaches
    /// a lamina edge. The result is that edge's LTEdge, or null if EdgeMap has no entry for it.
    /// </summary>
    internal LTEdge NextEdge
    {
        get
        {
            var CCWVert = PolyEdge.CCWPolyEdge;
            while (true)
            {
                if (CCWVert.IsLamina())
                {
                    if (!LaminaTopology.EdgeMap.ContainsKey(CCWVert))
                        return null;
                    return LaminaTopology.EdgeMap[CCWVert];
                }
                // keep going
                var radial = CCWVert.Radial;
                // A missing or wire radial means there is no face to continue through, so the walk
                // asserts and returns null.
                if (radial == null || radial.IsWire())
                {
                    IwAssert.Fails();
                    break;
                }
                CCWVert = radial.CCWPolyEdge;
            }
            return null;
        }
    }
    /// <summary>
    /// Same walk as NextEdge, but it follows clockwise poly edges and the radials' clockwise edges.
    /// </summary>
    internal LTEdge PrevEdge
    {
        get
        {
            var CWEdge = PolyEdge.CWPolyEdge;
            while (true)
            {
                if (CWEdge.IsLamina())
                {
                    if (!LaminaTopology.EdgeMap.ContainsKey(CWEdge))
                        return null;
                    return LaminaTopology.EdgeMap[CWEdge];
                }
                // keep going
                var radial = CWEdge.Radial;
                if (radial == null || radial.IsWire())
                {
                    IwAssert.Fails();
                    break;
                }
                CWEdge = radial.CWPolyEdge;
            }
            return null;
        }
    }
    /// <summary>
    /// Shows each end's entity type and UniqueId. When a classification is missing, None and -1
    /// stand in, and -1 also stands in when the entity is not IIdentifiable.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        var cl = StartLTVertex.Classification;
        var oth = EndLTVertex.Classification;
        IwBrepEntityType myEntityType = IwBrepEntityType.None;
        IwBrepEntityType othEntityType = IwBrepEntityType.None;
        int myEntityId = -1;
        int otherEntityId = -1;
        if (cl != null)
        {
            myEntityType = cl.EntityType;
            var myIdentifiable = cl.Entity as IIdentifiable;
            if (myIdentifiable != null)
                myEntityId = myIdentifiable.UniqueId;
        }
        if (oth != null)
        {
            othEntityType = oth.EntityType;
            var othIdentifiable = oth.Entity as IIdentifiable;
            if (othIdentifiable != null)
                otherEntityId = othIdentifiable.UniqueId;
        }
        sb.AppendFormat("LTEdge ID = {0},  {1}-{2}; {3}-{4}  {5} {6}", ID,
          myEntityType, myEntityId,
          othEntityType, otherEntityId,
          StartPoint, EndPoint);
        return sb.ToString();
    }
    internal void RemoveFromCurve()
    {
        Curve.RemoveEdgeAndDisposeIfNeeded(this);
    }
}
/// <summary>
/// Wraps one poly vertex of a lamina topology. The VertexMap lookup in LTEdge maps each poly vertex
/// to its vertex object.
/// </summary>
internal class LTVertex
{
    internal static int IDCounter;
    internal int ID { get; set; }
    internal IwPolyVertex PolyVertex { get; set; }
    internal IwLaminaTopologyOnPolyBrep LaminaTopology { get; set; }

    internal double CurveParameter { get; set; }

    internal LTVertex(IwLaminaTopologyOnPolyBrep laminaTopology, IwPolyVertex vertex)
    {
        ID = IDCounter++;
        LaminaTopology = laminaTopology;
        PolyVertex = vertex;
    }
    /// <summary>
    /// Reads and writes the owner's map keyed by PolyVertex, not a field here. Any object sharing
    /// that poly vertex sees the same classification, and a setter call replaces the map entry.
    /// </summary>
    internal LTClassification Classification
    {

        get
        {
            return LaminaTopology.Owner.PointClassificationsOnPoly[PolyVertex];
        }
        set
        {
            LaminaTopology.Owner.PointClassificationsOnPoly[PolyVertex] = value;
        }
    }
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendFormat("LTVertex ID = {0},  {1} {2}", ID, PolyVertex.UniqueId, PolyVertex.Point);
        return sb.ToString();
    }
}
