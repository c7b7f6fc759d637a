using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace TopologySolver.Adapters
{
    /// <summary>
    /// What IwTopologySolver calls for each pair of tree objects whose boxes may hold an answer.
    /// Each Locate..Interface hands the pair to one IwTopoLocalSolver stage; the bool given at
    /// construction says the pair comes in reversed order.
    /// </summary>
    public abstract class ArgumentSolverInterface
    {
        internal IwTopoLocalSolver m_pLocalSolver;

        internal ArgumentSolverInterface(IwTopoLocalSolver pLocalSolver)
        {
            m_pLocalSolver = pLocalSolver;
        }

        public void SolveForIntersections(IwAObject pObj1, IwAObject pObj2)
        {
            m_pLocalSolver.SolveIt(pObj1, pObj2);
        }
    }

    /// <summary>A fixed point against the tree's objects.</summary>
    public abstract class LocatePointInterface : ArgumentSolverInterface
    {
        internal LocatePointInterface(IwTLSPoint pLocalSolver) : base(pLocalSolver) { }

        public void WantTopologyBColl(IwVector3d crPoint)
        {
            ((IwTLSPoint)m_pLocalSolver).SetPoint(crPoint);
        }
    }

    /// <summary>A fixed curve over an interval against the tree's objects.</summary>
    public abstract class LocateCurveInterface : ArgumentSolverInterface
    {
        internal LocateCurveInterface(IwTLSCurve pLocalSolver) : base(pLocalSolver) { }

        public void WantTopologyBColl(IwCurve crCurve, IwExtent1d crInterval)
        {
            ((IwTLSCurve)m_pLocalSolver).SetCurve(crCurve, crInterval);
        }
    }

    public sealed class LocatePointsInSurfaceInterface : LocatePointInterface
    {
        public LocatePointsInSurfaceInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSPointFace(rTS, bSwap)) { }
    }

    public sealed class LocatePointsOnVertexInterface : LocatePointInterface
    {
        public LocatePointsOnVertexInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSPointVertex(rTS, bSwap)) { }
    }

    public sealed class LocatePointsOnCurveInterface : LocatePointInterface
    {
        public LocatePointsOnCurveInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSPointEdge(rTS, bSwap)) { }
    }

    public sealed class LocateCurveVertexInterface : LocateCurveInterface
    {
        public LocateCurveVertexInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSCurveVertex(rTS, bSwap)) { }
    }

    public sealed class LocateCurveCurveInterface : LocateCurveInterface
    {
        public LocateCurveCurveInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSCurveEdge(rTS, bSwap)) { }
    }

    public sealed class LocateCurveSurfaceInterface : LocateCurveInterface
    {
        public LocateCurveSurfaceInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSCurveFace(rTS, bSwap)) { }
    }

    // Pairs of brep trees: the vertex, edge or face of each side comes from the pair itself.

    public sealed class LocateVertexVertexInterface : ArgumentSolverInterface
    {
        public LocateVertexVertexInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSVertexVertex(rTS, bSwap)) { }
    }

    public sealed class LocateVertexCurveInterface : ArgumentSolverInterface
    {
        public LocateVertexCurveInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSVertexEdge(rTS, bSwap)) { }
    }

    public sealed class LocateCurveCurvePairInterface : ArgumentSolverInterface
    {
        public LocateCurveCurvePairInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSEdgeEdge(rTS, bSwap)) { }
    }

    public sealed class LocateVertexSurfaceInterface : ArgumentSolverInterface
    {
        public LocateVertexSurfaceInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSVertexFace(rTS, bSwap)) { }
    }

    public sealed class LocateCurveSurfacePairInterface : ArgumentSolverInterface
    {
        public LocateCurveSurfacePairInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSEdgeFace(rTS, bSwap)) { }
    }

    public sealed class LocateSurfaceSurfaceInterface : ArgumentSolverInterface
    {
        public LocateSurfaceSurfaceInterface(IwTopologySolver rTS, bool bSwap) : base(new IwTLSFaceFace(rTS, bSwap)) { }
    }

    /// <summary>
    /// Stand-in for the kernel's hidden-string table, which is not in the tree. It decodes
    /// nothing: GetString returns the string number as text.
    /// </summary>
    public static class StringTable
    {
        public static string GetString(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        public static string ij(int id) => GetString(id);
        public static string BadLogic => nameof(BadLogic);
    }
}
