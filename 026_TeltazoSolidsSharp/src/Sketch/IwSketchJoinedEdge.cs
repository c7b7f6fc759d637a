using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;


/*
  Joined Curves are read-only sketch edges. Their curve is built by joining copies of the curves
  of their input reference edges into a single composite curve, which is then converted to a
  NURBS curve. They take no vertices of their own.
*/

[PersistedContract("syvonia.solidsharp.sketch.iwsketchjoinededge", 1)]
public class IwSketchJoinedEdge : IwSketchEdge
{
    /// <summary>
    /// Allocates the same integer, double and boolean slot counts as the other edge types, so the
    /// index properties share one storage layout.
    /// </summary>
    public IwSketchJoinedEdge() { AllocateDataArrays(10,10,10,0,0);}

    public IwSketchJoinedEdge(IwSketch sketch, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve) : this()
    {
        Initialize(IwSketchEdgeType.JoinedCurve, classType, sketch);
    }


    // general queries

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
        return false;
    }

    /* Checks if this edge can take any more vertices*/
    public override bool CanTakeMorePoints( out bool rbClosedLoop )
    {   
        rbClosedLoop = false;
        return false;
    }

    // @cmember
    /* Update the underlying curve */
    public override void UpdateCurve()
    {
        IwTArray<IwSketchVertex> vertices = Vertices;

        IwTArray<IwVector3d> points3D = new();
        GetVertexPoints(points3D);

        IwCurve curve = Curve;

        // build IwCompositeCurve from the input reference edges
        IwTArray<IwCurve> curves =[];

        // Each reference curve is copied, so joining and conversion never alter the curves owned
        // by the referenced edges.
        for (int i = 0; i < InputReferenceEdges.Size; i++)
        {
            IwCurve sourceCurve = InputReferenceEdges[i].Curve;

            // A reference edge without a curve is skipped; the join still goes ahead with the
            // remaining curves.
            if (sourceCurve == null) {IwAssert.Fails(); continue;}

            IwCurve curveClone;
            sourceCurve.Copy(out curveClone);
            curves.Add(curveClone);
        }

        if (curves.Size == 0) {Curve = curve; return;}

        IwExtent3d curveExtents = new();
        // The joining tolerance is taken only from the first curve's size: a 100-unit diagonal
        // gives about 1.01e-4.
        curves[0].CalculateBoundingBox(curves[0].NaturalInterval, ref curveExtents);
        double diagonalLength = curveExtents.DiagonalVector.Length();
        double adjustedTolerance = 1.0e-6 * (1.0 + diagonalLength);

        IwTArray<IwCompositeCurve> composites = [];
        IwCompositeCurve.BuildCompositesFromCurves(curves, true, adjustedTolerance, adjustedTolerance, 0, 0, 0, 0, composites);

        // More than one composite means the curves did not join end to end into one chain, so the
        // previous curve is kept.
        if (composites.Size > 1) {Curve = curve; return;}

        composites[0].MakeCompositeNurb(out IwBSplineCurve nurbCurve);

        if (nurbCurve == null) { Curve = curve; return;}

        Curve = nurbCurve;
        TrimInterval = Curve.NaturalInterval;
        if (Curve != null)
        {
            IwGuidAttribute curveAttrib = new IwGuidAttribute(UniqueGUID);
            Curve.AddAttribute(curveAttrib);
        }
    }
}
