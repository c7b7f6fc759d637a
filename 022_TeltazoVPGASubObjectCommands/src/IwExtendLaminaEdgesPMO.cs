/*
 * Wraps one call to ExtendAdjacentLaminaEdges as a modeling operation. The constructor stores the
 * lamina edges and the per-vertex movements in new containers built from the arguments.
 * ExecuteCommandInternal passes them on together with a fresh face array and the NewBottomEdges
 * array.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwExtendLaminaEdgesPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// These fields are NonSerialized, so a serialized copy of the operation carries neither
        /// the edges nor the movements, and both are null after deserialization.
        /// </summary>
        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_laminaEdges;
        [NonSerialized]
        public Dictionary<IwPolyVertex, IwVector3d> m_vertexMovements;

        [NonSerialized] private IwTArray<IwPolyEdge> m_newBottomEdges;
        public IwTArray<IwPolyEdge> NewBottomEdges
        {
            get { return m_newBottomEdges; }
            set { m_newBottomEdges = value; }
        }

        public IwExtendLaminaEdgesPMO(IwTArray<IwPolyEdge> laminaEdges, Dictionary<IwPolyVertex, IwVector3d> vertexMovements)
        {
            m_laminaEdges = new IwTArray<IwPolyEdge>(laminaEdges);
            m_vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>(vertexMovements);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // This face array is local and is discarded once the call returns.
            var extendedFaceArray = new IwTArray<IwPolyFace>();

            // An array already assigned through NewBottomEdges is passed on as it is; a new one is
            // created only when none exists.
            if (NewBottomEdges == null)
            {
                NewBottomEdges = new IwTArray<IwPolyEdge>();
            }

            ExtendAdjacentLaminaEdges(polyBrep, m_laminaEdges, m_vertexMovements, extendedFaceArray, NewBottomEdges);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
