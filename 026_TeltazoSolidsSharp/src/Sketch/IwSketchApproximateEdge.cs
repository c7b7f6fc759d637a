/*
 * Builds a sketch edge's curve as a B-spline that approximates its vertex points rather than
 * passing through each one. UpdateCurve reads the vertex positions and drops a last point that
 * nearly repeats the one before it. It then clamps the stored degree and control-point count to
 * what the remaining points allow and hands everything to IwBSplineCurve.CreateApproximatingCurve.
 * The result becomes the edge's curve and trim interval, and is tagged with the edge's GUID.
 * Degree, parameterization and control-point count live in the shared Integers array at slots 4, 5
 * and 6, so they travel with the rest of the edge data.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;



[PersistedContract("syvonia.solidsharp.sketch.iwsketchapproximateedge", 1)]
public class IwSketchApproximateEdge : IwSketchEdge
{
    public IwSketchApproximateEdge() { AllocateDataArrays(10,10,10,0,0);}

    public IwSketchApproximateEdge(IwSketch sketch, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve) : this()
    {
        Initialize(IwSketchEdgeType.Approximate, classType, sketch);
    }


    // general queries

    public override bool HasControlEdgesToDraw() { return true; }
    public override bool CanInsertVerticesToThisEdge() { return true; }

    public int Degree
    {
        get => Integers[4];
        set => Integers[4] = value;
    }

    public int NumberOfControlPoints
    {
        get => Integers[6];
        set => Integers[6] = value;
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
        // The loop counts as closed once the first and last vertices compare equal, and a closed
        // edge accepts no further vertices.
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

        // With fewer than two points there is nothing to approximate, so the existing curve is
        // kept.
        if (points3D.Size < 2 )
        {
            Curve = curve;
            return;
        }

        // eliminate a duplicate point at the end
        double closenessTol = 1.0e-10 * (1.0 + points3D.LastElement.MaxDimension);
        // The tolerance grows with the point's largest coordinate, so it stays relative to model
        // size; a last point with largest coordinate 100 gives 1.0e-10 * 101 = 1.01e-8.
        if (points3D.LastElement.DistanceBetween(points3D[points3D.Size - 2]) < closenessTol)
        {
            points3D.RemoveLast();
        }

        // Check to see if we can create a curve
        if (points3D.Size < 3 )
        {
            // At least three distinct points are needed here, so a two-vertex edge keeps its
            // previous curve.
            Curve = curve;
            return;
        }

        IwBSplineCurve detached_curve;
        int degree = this.Degree;
        int num_cp = this.NumberOfControlPoints;

        // The degree cannot exceed points minus one, and there must be at least degree + 1 control
        // points: with 4 points, a stored degree of 5 and 2 control points, the call gets degree 3
        // and 4 control points.
        if (degree > (points3D.Size-1)) degree = points3D.Size-1;
        if (num_cp < (degree+1)) num_cp = degree+1;

        IwTArray<IwVector3d> interp_start_end_points = [];

        IwBSplineCurve.CreateApproximatingCurve(num_cp,Parameterization, 3, degree, points3D, null, interp_start_end_points, null, out detached_curve, false);

        TrimInterval = detached_curve.NaturalInterval;

       Curve = detached_curve;
        if (Curve != null)
        {
            // Tagging the curve with the edge's GUID ties the generated curve back to this edge.
            IwGuidAttribute curveAttrib = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(curveAttrib);
        }
    }
}
