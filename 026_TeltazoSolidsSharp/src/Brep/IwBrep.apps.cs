using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep
    {
        /// <summary>
        /// Merges the edges (of another brep) into this brep where they are coincident with it
        /// (<see cref="MergeCoincidentEdgeToBrep"/>), then returns the faces of this brep they
        /// enclose (<see cref="FindInteriorFaces"/>).
        /// </summary>
        public IwStatus MergeEdgesAndFindInteriorFaces(IwTArray<IwEdge> edges, IwTArray<IwFace> rInteriorFaces)
        {
            Dictionary<IwEdge, IwEdge> edgeToOrigEdgeMap = new Dictionary<IwEdge, IwEdge>();
            IwStatus status = MergeCoincidentEdgeToBrep(edges, edgeToOrigEdgeMap);
            if (status != IwStatus.Success)
                return status;
            return FindInteriorFaces(edgeToOrigEdgeMap, rInteriorFaces);
        }
    }
}
