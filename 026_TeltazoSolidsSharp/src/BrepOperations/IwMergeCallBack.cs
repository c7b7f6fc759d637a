using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// User defined callback object for processing the faces merged by IwMerge
    /// (IwMerge.SetMergeCallBack; null gives the default void-region rule). Users derive from it.
    /// </summary>
    public abstract class IwMergeCallBack : IwAObject
    {
        /// <summary>
        /// Whether the island of faces bounded by pEdgeuse lies in a void region of the other
        /// brep, pEdgeuseInOther being its counterpart with the same orientation there.
        /// </summary>
        public abstract bool IsInOtherVoidRegion(IwEdgeuse pEdgeuse, IwEdgeuse pEdgeuseInOther);

        /// <summary>
        /// Sorts the collected island of faces of the primary brep into rFacesKept or
        /// rFacesDeleted for the operation.
        /// </summary>
        public abstract void BrepSelectFaces(IwBooleanOperationType eOperation, IwBrep pBrep, bool bInOtherVoid,
            IwTArray<IwFace> rFacesKept, IwTArray<IwFace> rFacesDeleted, IwTArray<IwFace> crFaces);

        /// <summary>
        /// Sorts the collected island of faces of the other brep into rFacesKept or
        /// rFacesDeleted for the operation.
        /// </summary>
        public abstract void OtherSelectFaces(IwBooleanOperationType eOperation, IwBrep pOtherBrep, bool bInOtherVoid,
            IwTArray<IwFace> rFacesKept, IwTArray<IwFace> rFacesDeleted, IwTArray<IwFace> crFaces);
    }
}
