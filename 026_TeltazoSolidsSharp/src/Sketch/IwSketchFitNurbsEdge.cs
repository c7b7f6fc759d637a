/*
 * Builds an interpolating cardinal spline through the edge's vertex points, so the curve passes
 * through every vertex. UpdateCurve needs at least three points, and otherwise leaves the existing
 * curve as it is. It treats the spline as closed when the first and last points lie within 1.0e-6
 * of each other or when Periodic is set. It hands IwBSplineCurve.CreateCardinalSpline the points
 * and a weight array with one zero entry per point. The result becomes the edge's curve and trim
 * interval, tagged with the edge's GUID. Degree and parameterization sit in the Integers array at
 * slots 4 and 5, and Periodic in Booleans slot 1.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/*
  FitNurbs Edges use a cardinal spline to interpolate the points.
*/

[PersistedContract("syvonia.solidsharp.sketch.iwsketchfitnurbsedge", 1)]
public class IwSketchFitNurbsEdge : IwSketchEdge
{
    public IwSketchFitNurbsEdge() { AllocateDataArrays(10,10,10,0,0);}

    public IwSketchFitNurbsEdge(IwSketch sketch, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve) : this()
    {
        Initialize(IwSketchEdgeType.FitNurbs, classType, sketch);
    }


    // @cmember Creates a new copy of this class and calls CopyDataFrom to copy the data members. */
    public override IwSketchEdge Copy()
    {
        IwSketchFitNurbsEdge edgeCopy = new();

        // Initialize runs before CopyDataFrom, so the copy is set up as a FitNurbs edge in the
        // same sketch before the data is copied over it.
        edgeCopy.Initialize(IwSketchEdgeType.FitNurbs, Classification, Sketch);
        edgeCopy.CopyDataFrom(this);

        return edgeCopy;
    }

    // general queries

    public override bool HasControlEdgesToDraw() { return true; }
    public override bool CanInsertVerticesToThisEdge() { return true; }

    public int Degree 
    { 
      get => Integers[4];
      set => Integers[4] = value;
    }

    public bool Periodic
    {
        get => Booleans[1];
        set => Booleans[1] = value;
    }

    public IwCurveParameterizationType Parameterization
    {
        get => (IwCurveParameterizationType)Integers[5];
        set => Integers[5] = (int)value;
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
        // The edge is a closed loop once its first and last vertices compare equal, and it then
        // refuses further vertices.
        if (vertices.Size > 1 && vertices[0] == vertices.LastElement)
        {
            rbClosedLoop = true;
            return false;
        }

        return true;
    }

    // @cmember
    /* Update the underlying curve */
    public override void UpdateCurve()
    {
        IwTArray<IwSketchVertex> vertices = Vertices;

        IwTArray<IwVector3d> points3D = new();
        GetVertexPoints(points3D);

        IwCurve curve = Curve;

        // Two points satisfy NeedsMorePoints, but the spline needs three, so in that case the
        // previous curve is kept.
        if (points3D.Size < 3 )
        {
            Curve = curve;
            return;
        }

        IwBSplineCurve detached_curve;

        bool start_and_end_same = false;
        // The closure test uses a fixed distance of 1.0e-6, not one scaled by coordinate size.
        if (points3D[0].DistanceBetween(points3D.LastElement) < 1.0e-6)
        {
            start_and_end_same = true;
        }

        if (Periodic)
        {
            // Periodic forces the closed spline even when the end points are apart.
            start_and_end_same = true;
        }

        IwTArray<double> weights4d = new(32);
        // InsertAt fills the array with points3D.Size zeros, one per point.
        weights4d.InsertAt(0,0.0, points3D.Size);
        IwBSplineCurve.CreateCardinalSpline(points3D, weights4d, start_and_end_same, out detached_curve);
        TrimInterval = detached_curve.NaturalInterval;
        Curve = detached_curve;
        if (Curve != null)
        {
            // The GUID attribute ties the generated curve back to this edge.
            IwGuidAttribute curveAttrib = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(curveAttrib);
        }
    }
}
