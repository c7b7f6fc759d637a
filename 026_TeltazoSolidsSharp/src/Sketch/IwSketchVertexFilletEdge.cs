using Teltazo.SolidsSharp.Core;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Sketch edge produced by a filleted vertex. It builds no curve of its own.
/// </summary>
[PersistedContract("psiw.solidsharp.sketch.iwsketchvertexfilletedge", 1)]
public class IwSketchVertexFilletEdge : IwSketchEdge
{
    /// <summary>Creates an empty edge and allocates its data arrays.</summary>
    public IwSketchVertexFilletEdge()
    {
        // The fourth array count is 3 here, unlike the other edges, which reserves extra data for
        // the fillet.
        AllocateDataArrays(10, 10, 10, 3, 0);
    }

    /// <summary>Constructs the edge for the specified sketch executive.</summary>
    public IwSketchVertexFilletEdge(
        IwSketch? executive,
        IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve)
        : this()
    {
        Initialize(IwSketchEdgeType.VertexFillet, classType, executive);
    }

    /// <inheritdoc />
    public override IwSketchEdge? Copy()
    {
        // The copy keeps this edge's classification and sketch, and then takes its data arrays.
        IwSketchVertexFilletEdge copy = new IwSketchVertexFilletEdge();
        copy.Initialize(IwSketchEdgeType.VertexFillet, Classification, Sketch);
        copy.CopyDataFrom(this);
        return copy;
    }

    /// <inheritdoc />
    public override void UpdateCurve()
    {
    }
}
