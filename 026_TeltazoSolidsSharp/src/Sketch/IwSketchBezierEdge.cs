/*
 * Builds a piecewise cubic Bezier curve through the edge's vertices, shaped by tangent handles
 * held on helper IwSketchPointEdge objects. Each vertex owns such a helper: its vertex 0 is the
 * sketch vertex, and later vertices are handle vertices typed FirstDeriv, FirstDerivIn,
 * SecondDeriv and so on. A helper is recognised by listing this edge among its output dependents.
 * InsertPoint creates or reuses that helper and places the handles. GetSketchPointsDerivs turns
 * the handles into derivative vectors, listing each vertex twice, once for the incoming side and
 * once for the outgoing side. UpdateCurve turns those vectors back into four control points per
 * segment and builds a B-spline with a full-multiplicity knot at every joint.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/*
  Bezier edges are piecewise cubic bezier curves that are calculated from the vertex points and
  the first derivative and acceleration (second derivative) vertices attached to them.
*/
[PersistedContract("syvonia.solidsharp.sketch.iwsketchbezieredge", 1)]
public class IwSketchBezierEdge : IwSketchEdge
{
    public IwSketchBezierEdge() { AllocateDataArrays(10,10,10,0,0);}

    public IwSketchBezierEdge(IwSketch sketch, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve) : this()
    {
        Initialize(IwSketchEdgeType.Bezier, classType, sketch);
    }


    // @cmember Creates a new copy of this class and calls CopyDataFrom to copy the data members. */
    public override IwSketchEdge Copy()
    {
        IwSketchBezierEdge edgeCopy = new();

        // Initialize runs before CopyDataFrom, so the copy is set up as a Bezier edge in the same
        // sketch before the persisted data is copied over it.
        edgeCopy.Initialize(IwSketchEdgeType.Bezier, Classification, Sketch);
        edgeCopy.CopyDataFrom(this);

        return edgeCopy;
    }

    // general queries

    public override bool HasControlEdgesToDraw() { return false; }
    public override bool CanInsertVerticesToThisEdge() { return true; }


    public bool Periodic
    {
        get => Booleans[1];
        set => Booleans[1] = value;
    }

    // @cmember
    /* Checks if this edge needs more vertices to make it valid */
    public override bool NeedsMorePoints()
    {
        if (Vertices.Size < 2) return true;

        return false;
    }

    /* Checks if this edge can take any more vertices*/
    public override bool CanTakeMorePoints(out bool rbClosedLoop)
    {
        rbClosedLoop = false;
        IwTArray<IwSketchVertex> vertices = Vertices;
        if (vertices.Size > 1 && vertices[0] == vertices.LastElement)
        {
            rbClosedLoop = true;
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Reuses optExistingPoint when given, otherwise makes a new vertex, moves it to point, and
    /// inserts it at lIndex only if the edge does not already hold it.
    /// </summary>
    public override void InsertPoint(IwVector3d point, int lIndex, IwVector3d? cpTangent = null, IwVector3d? cpSecond = null, IwSketchVertex? optExistingPoint = null)
    {
        IwSketchVertex vertex = optExistingPoint;

        if (vertex == null)
        {
            vertex = new IwSketchVertex(Sketch);
        }

        vertex.Point = point;
        if (!Vertices.FindElement(vertex, out int _))
        {
            InsertSketchVertex(vertex, lIndex);
        }

        IwTArray<IwSketchEdge> vertexEdges = vertex.Edges;

        IwSketchPointEdge pointEdge;
        IwSketchPointEdge existingPointEdge = null;

        // The helper edge for this vertex is the point edge that lists this edge as an output
        // dependent; if several match, the last one wins.
        foreach (IwSketchEdge vertexEdge in vertexEdges)
        {
            if (vertexEdge is IwSketchPointEdge && vertexEdge.OutputDependentEdges.Contains(this))
            {
                existingPointEdge = vertexEdge as IwSketchPointEdge;
            }
        }

        if (existingPointEdge == null)
        {
            // A new helper always gets three vertices: the sketch vertex at index 0, then an
            // outgoing handle at 1 and an incoming handle at 2. The cpTangent branch below relies
            // on these indices, and so does any reused helper.
            pointEdge = new IwSketchPointEdge(Sketch, IwSketchEdgeClassification.InvisibleReferenced);
            pointEdge.AddSketchVertex(vertex);
            pointEdge.LinkOutputDependent(this);

            IwSketchVertex derivOutVertex = new(Sketch);
            pointEdge.AddSketchVertex(derivOutVertex);
            IwSketchVertex derivInVertex = new(Sketch);
            pointEdge.AddSketchVertex(derivInVertex);
            pointEdge.BezierPointType = IwBezierPointType.TangentG1;
        }
        else
        {
            pointEdge = existingPointEdge;
        }

        if (cpTangent != null)
        {
            pointEdge.BezierPointType = IwBezierPointType.TangentG1;
            // The handles are placed symmetrically: point (0,0,0) with tangent (1,0,0) puts the
            // out handle at (1,0,0) and the in handle at (-1,0,0). GetSketchPointsDerivs then
            // turns both into the same derivative, (3,0,0), so the curve is smooth at this vertex.
            pointEdge.Vertices[1].Point = point + cpTangent.Value;
            pointEdge.Vertices[1].VertexType = IwSketchVertexType.FirstDeriv;

            pointEdge.Vertices[2].Point = point - cpTangent.Value;
            pointEdge.Vertices[2].VertexType = IwSketchVertexType.FirstDerivIn;
        }

        if (cpSecond != null)
        {
            pointEdge.BezierPointType = IwBezierPointType.TangentG2;
            IwSketchVertex secondDerivVertex = new IwSketchVertex(Sketch);
            // The second-derivative handle is placed at one tenth of cpSecond from the point.
            // GetSketchPointsDerivs scales the offset by 9, so the stored value becomes 0.9 *
            // cpSecond.
            secondDerivVertex.Point = point + cpSecond.Value / 10.0;
            secondDerivVertex.VertexType = IwSketchVertexType.SecondDeriv;
            pointEdge.AddSketchVertex(secondDerivVertex);
        }

        if (!Vertices.FindElement(vertex, out int _))
        {
            InsertSketchVertex(vertex, lIndex);
        }
    }

    public override IwStatus InsertSketchVertexIntoCurve(IwSketch sketch, IwVector3d insertPoint, out bool rbNothingInserted)
    {
        IwSketchBezierEdge bezierEdge = this;

        // The tolerance scales with the insert point's size: a point whose largest coordinate is
        // 50 gives 51e-6.
        double tolerance = (insertPoint.MaxDimension + 1.0) * 1.0e-6;

        if (bezierEdge.Curve == null)
        {
            bezierEdge.UpdateCurve();
        }

        IwCurve curve = bezierEdge.Curve;
        IwExtent1d naturalInterval = curve.NaturalInterval;
        double closestParam = curve.ClosestPoint(insertPoint);
        // A closest point at either end of the curve would land on an existing end vertex, so
        // nothing is inserted and Error is returned.
        if (naturalInterval.IsValueOnBoundary(closestParam, 1.0e-6))
        {
            rbNothingInserted = true;
            return IwStatus.Error;
        }

        int insertIndex = 0;

        IwTArray<int> numDerivs = new(32);
        IwTArray<IwVector3d> sketchPoints = new(32);
        IwTArray<IwVector3d> derivs = new(32);

        bezierEdge.GetSketchPointsDerivs(sketchPoints, numDerivs, derivs);

        // sketchPoints lists every vertex twice, so even index i is the first copy of vertex i/2.
        // Starting at 2 skips vertex 0. The first later vertex whose curve parameter lies beyond
        // closestParam becomes the insert position. For example, with vertices at parameters 0, 1
        // and 2 and closestParam 1.5, i = 4 matches and the new vertex goes in at index 2.
        for (int i = 2; i < sketchPoints.Size; i += 2)
        {
            IwVector3d sketchPoint = sketchPoints[i];
            double maxDistance = tolerance;
            curve.DropPoint(naturalInterval, sketchPoint, null, maxDistance, null, out bool foundPoint, out double param, out double _);
            if (foundPoint && closestParam < param)
            {
                insertIndex = i / 2;
                break;
            }
        }

        IwVector3d[] evaluated = new IwVector3d[3];
        // The curve is evaluated up to the second derivative. Only evaluated[1], the first
        // derivative at the insert point, is used, and it becomes the symmetric handle offset in
        // InsertPoint.
        curve.Evaluate(closestParam, 2, true, evaluated);
        IwVector3d tangent = evaluated[1];

        bezierEdge.InsertPoint(insertPoint, insertIndex, tangent);
        rbNothingInserted = false;
        return IwStatus.Success;
    }

    /// <summary>
    /// Every out value stays null when no matching helper exists. The scan starts at k = 1 because
    /// index 0 of a helper is the sketch vertex itself.
    /// </summary>
    public void GetDerivativeVerticesAtVertex(IwSketchVertex vert, out IwSketchVertex derivIn, out IwSketchVertex derivOut, out IwSketchPointEdge zeroPointEdge)
    {
        derivIn = null!;
        derivOut = null!;
        zeroPointEdge = null!;

        IwTArray<IwSketchEdge> edges = vert.Edges;
        for (int j = 0; j < edges.Size; j++)
        {
            if (edges[j] is IwSketchPointEdge pointEdge && pointEdge.IsSinglePointEdge && pointEdge.OutputDependentEdges.FindElement(this, out int _))
            {
                zeroPointEdge = pointEdge;

                IwTArray<IwSketchVertex> vertices = pointEdge.Vertices;
                for (int k = 1; k < vertices.Size; k++)
                {
                    IwSketchVertex derivVertex = vertices[k];
                    if (derivVertex.VertexType == IwSketchVertexType.FirstDerivIn)
                    {
                        derivIn = derivVertex;
                    }

                    if (derivVertex.VertexType == IwSketchVertexType.FirstDeriv)
                    {
                        derivOut = derivVertex;
                    }
                }
            }
        }
    }
    public void GetSketchPointsDerivs(IwTArray<IwVector3d> points, IwTArray<int> rNumDerivs, IwTArray<IwVector3d> rDerivs)
    {
        // The three output arrays are cleared first, so callers can pass reused arrays.
        points.ReSet();
        rNumDerivs.ReSet();
        rDerivs.ReSet();

        if (EdgeType != IwSketchEdgeType.Bezier)
        {
            IwAssert.Fails();
            return;
        }

        IwTArray<IwSketchVertex> vertices = Vertices;
        for (int vertexIndex = 0; vertexIndex < vertices.Size; vertexIndex++)
        {
            IwSketchVertex vertex = vertices[vertexIndex];
            // Each vertex is added twice: the first entry collects the incoming-side derivatives
            // and the second the outgoing-side ones. That is why the counts below go to index Size
            // - 2 or Size - 1.
            points.Add(vertex.Point);
            rNumDerivs.Add(0);
            points.Add(vertex.Point);
            rNumDerivs.Add(0);

            IwTArray<IwSketchEdge> edges = vertex.Edges;
            for (int l = 0; l < edges.Size; l++)
            {
                if (edges[l] is IwSketchPointEdge pointEdge && pointEdge.IsSinglePointEdge && pointEdge.OutputDependentEdges.FindElement(this, out int _))
                {
                    // A Corner vertex gets a zero derivative on each side, which UpdateCurve turns
                    // into control points lying on the vertex itself.
                    if (pointEdge.BezierPointType == IwBezierPointType.Corner)
                    {
                        rDerivs.Add(new IwVector3d(0.0, 0.0, 0.0));
                        rNumDerivs[rNumDerivs.Size - 2]++;
                        rDerivs.Add(new IwVector3d(0.0, 0.0, 0.0));
                        rNumDerivs[rNumDerivs.Size - 1]++;
                    }
                    else
                    {
                        IwTArray<IwSketchVertex> pointEdgeVertices = pointEdge.Vertices;
                        for (int m = 1; m < pointEdgeVertices.Size; m++)
                        {
                            IwSketchVertex derivVertex = pointEdgeVertices[m];
                            if (derivVertex.VertexType == IwSketchVertexType.FirstDerivIn)
                            {
                                // An incoming derivative is taken as -3 times the handle offset:
                                // an in handle at (-1,0,0) from a vertex at the origin gives
                                // (3,0,0), the direction of travel into the vertex.
                                rDerivs.Add(-1.0 * 3.0 * (derivVertex.Point - vertex.Point));
                                rNumDerivs[rNumDerivs.Size - 2]++;
                            }

                            if (derivVertex.VertexType == IwSketchVertexType.SecondDerivIn)
                            {
                                rDerivs.Add(3.0 * 3.0 * (derivVertex.Point - vertex.Point));
                                rNumDerivs[rNumDerivs.Size - 2]++;
                            }

                            if (derivVertex.VertexType == IwSketchVertexType.AccelDerivIn)
                            {
                                // An acceleration vertex adds no entry of its own. It adds 4 *
                                // param * deriv to the derivative appended just before it, so it
                                // depends on coming after the vertex it modifies in the helper's
                                // list.
                                derivVertex.GetAccelOffsetPointAndDeriv(out IwVector3d offsetPoint, out IwVector3d deriv, this);
                                IwGeometryUtilities.LineClosestPoint(offsetPoint, deriv, derivVertex.Point, out double param);
                                IwVector3d accel = 4.0 * param * deriv;
                                rDerivs[rDerivs.Size - 1] = rDerivs[rDerivs.Size - 1] + accel;
                            }
                        }

                        // The outgoing derivatives are added only after all incoming ones, so
                        // rDerivs holds each vertex's in-side entries before its out-side entries,
                        // matching the order of the two counts.
                        for (int lVertexIndex = 1; lVertexIndex < pointEdgeVertices.Size; lVertexIndex++)
                        {
                            IwSketchVertex derivVertex = pointEdgeVertices[lVertexIndex];
                            if (derivVertex.VertexType == IwSketchVertexType.FirstDeriv)
                            {
                                // An outgoing derivative is 3 times the handle offset: an out
                                // handle at (1,0,0) from the origin gives (3,0,0).
                                rDerivs.Add(1.0 * 3.0 * (derivVertex.Point - vertex.Point));
                                rNumDerivs[rNumDerivs.Size - 1]++;
                            }

                            if (derivVertex.VertexType == IwSketchVertexType.SecondDeriv)
                            {
                                rDerivs.Add(3.0 * 3.0 * (derivVertex.Point - vertex.Point));
                                rNumDerivs[rNumDerivs.Size - 1]++;
                            }

                            if (derivVertex.VertexType == IwSketchVertexType.AccelDeriv)
                            {
                                derivVertex.GetAccelOffsetPointAndDeriv(out IwVector3d offsetPoint, out IwVector3d deriv, this);
                                IwGeometryUtilities.LineClosestPoint(offsetPoint, deriv, derivVertex.Point, out double param);
                                IwVector3d accel = (4.0 * param) * deriv;
                                rDerivs[rDerivs.Size - 1] = rDerivs[rDerivs.Size - 1] + accel;
                            }
                        }
                    }
                }
            }
        }
    }

    // @cmember
    /* Update the underlying curve */
    public override void UpdateCurve()
    {
        IwTArray<IwVector3d> vertexPoints = [];
        GetVertexPoints(vertexPoints);

        IwTArray<IwSketchVertex> vertices = Vertices;
        IwCurve curve = Curve;

        IwTArray<IwVector3d> rPoints = new(32);
        IwTArray<int> rNumDerivs = new(32);
        IwTArray<IwVector3d> rDerivs = new(32);

        GetSketchPointsDerivs(rPoints, rNumDerivs, rDerivs);

        IwTArray<IwVector3d> controlPoints = new();
        IwTArray<int> iNumPointsOfMult = new();
        IwTArray<double> uVals = new();
        double knotValue = 0.0;
        // The curve starts at knot 0 with multiplicity 4, and every segment adds the next integer
        // knot with multiplicity 4. Three vertices give knots 0, 1 and 2, which matches 12 - 4 = 8
        // control points.
        uVals.Add(knotValue);
        iNumPointsOfMult.Add(4);
        knotValue += 1.0;
        // derivIndex starts past the first vertex's incoming derivatives, because the curve never
        // enters vertex 0.
        int derivIndex = rNumDerivs.Size > 0 ? rNumDerivs[0] : 0;

        // Each pass joins the outgoing copy of one vertex (i - 1) to the incoming copy of the next
        // (i). Six entries from three vertices give the passes i = 2 and i = 4, which is two
        // segments.
        for (int i = 2; i < (rPoints.Size - 1); i += 2)
        {
            IwVector3d startPoint = rPoints[i - 1];
            IwVector3d endPoint = rPoints[i];

            IwVector3d startControl = startPoint;
            IwVector3d endControl = endPoint;
            if (rNumDerivs[i - 1] > 0)
            {
                // Dividing by 3 undoes the factor applied in GetSketchPointsDerivs, so the control
                // point lands exactly on the out handle.
                startControl = startPoint + rDerivs[derivIndex++] / 3.0;
            }

            if (rNumDerivs[i - 1] > 1)
            {
                // A second derivative on this side is stepped over, because a cubic segment here
                // uses only the first derivative, and derivIndex has to stay aligned.
                derivIndex++;
            }

            if (rNumDerivs[i] > 0)
            {
                // Subtracting a third of the incoming derivative lands on the in handle: the
                // derivative (3,0,0) at the origin gives a control point at (-1,0,0).
                endControl = endPoint - rDerivs[derivIndex++] / 3.0;
            }

            if (rNumDerivs[i] > 1)
            {
                derivIndex++;
            }

            controlPoints.Add(startPoint);
            controlPoints.Add(startControl);
            controlPoints.Add(endControl);
            controlPoints.Add(endPoint);

            uVals.Add(knotValue);
            iNumPointsOfMult.Add(4);
            knotValue += 1.0;
        }

        // Fewer than four control points means fewer than two vertices, so the existing curve is
        // kept.
        if (controlPoints.Size < 4)
        {
            Curve = curve;
            return;
        }

        IwBSplineCurve.CreateCanonical(3, 3, controlPoints, IwBSplineCurveForm.Unspecified, iNumPointsOfMult, uVals, IwKnotType.NurbsKnots, null, null, out IwBSplineCurve detachedCurve);

        if (detachedCurve == null)
        {
            Curve = curve;
            return;
        }

        // The knot vector is simplified with a 1.0e-12 tolerance before the curve is stored.
        detachedCurve.RemoveExtraKnots(1.0e-12);

        Curve = detachedCurve;
        TrimInterval = detachedCurve.NaturalInterval;
        if (Curve != null)
        {
            IwGuidAttribute curveAttrib = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(curveAttrib);
        }
    }

}
