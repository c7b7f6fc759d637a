/*
 * Splits edges of a poly brep at stored parameters and cuts the faces they touch, as a poly
 * modeling operation. The constructor builds new arrays from both inputs, execute hands them to
 * SplitEdgesAndSplitFaces, and Update does nothing.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.iwsplitedgesandcutfacepmo", 1)]
    public class IwSplitEdgesAndCutFacePMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Not serialized: only the split parameters persist, and the edges are set only by the
        /// two-argument constructor.
        /// </summary>
        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToSplit;

        [PersistedField(1)]
        public IwTArray<double> m_splitParameterOnEdges;

        public IwSplitEdgesAndCutFacePMO() { }
        
        public IwSplitEdgesAndCutFacePMO(IwTArray<IwPolyEdge> edgesToSplit,
                                         IwTArray<double> splitParameters)
        {
            m_edgesToSplit = new IwTArray<IwPolyEdge>(edgesToSplit);
            m_splitParameterOnEdges = new IwTArray<double>(splitParameters);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            SplitEdgesAndSplitFaces(polyBrep, m_edgesToSplit, m_splitParameterOnEdges);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
