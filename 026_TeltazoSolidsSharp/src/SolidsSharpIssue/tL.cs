/*
 * Defines the handler hierarchy for pairs of topology objects, with each handler holding a solver
 * and a flag set at construction. Subclasses implement Process for a pair of objects. The vertex
 * and edge variants only add fields for callers to fill. The simple variant's shown Process
 * ignores both arguments.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace SolidsSharpIssue
{
    internal abstract class TopologyHandler
    {
        public IwTopologySolver solver;
        public bool flag;

        /// <summary>
        /// Takes the two objects as a pair; each concrete handler decides what to do with them.
        /// </summary>
        internal abstract void Process(IwAObject first, IwAObject second);

        internal TopologyHandler(IwTopologySolver solver, bool flag)
        {
            this.solver = solver;
            this.flag = flag;
        }
    }

    internal abstract class VertexHandler : TopologyHandler
    {
        public IwVector3d point;
        public IwVertex vertex;

        internal VertexHandler(IwTopologySolver solver, bool flag) : base(solver, flag)
        {
            // The vertex starts null until a caller assigns one; the point keeps its default
            // value.
            vertex = null;
        }
    }

    internal abstract class EdgeHandler : TopologyHandler
    {
        internal IwCurve curve;
        internal IwExtent1d interval;
        internal IwEdge edge;
        internal IwFace face;
        internal IwCurve faceCurve;

        internal EdgeHandler(IwTopologySolver solver, bool flag) : base(solver, flag)
        {
        }
    }

    internal sealed partial class SimpleHandler : TopologyHandler
    {
        internal SimpleHandler(IwTopologySolver solver, bool flag) : base(solver, flag)
        {
        }

        /// <summary>
        /// The simple handler holds no vertex or edge data, so a pair needs no treatment.
        /// </summary>
        internal override void Process(IwAObject first, IwAObject second)
        {
        }
    }
}
