/*
 * Calls RemoveCoPlanarEdges on a PolyBrep, optionally limited to a given face list, as an undoable
 * operation. A whole-PolyBrep snapshot is written before the change and Undo reloads it. Undo
 * recording stays off for the rest of the run, and unique IDs are regenerated after the edges are
 * removed.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.iwremovecoplanarfacespmo", 1)]
    [Serializable]
    public class IwRemoveCoplanarFacesPMO : IwPolyModelingOperation
    {
        #region Protected Properties

        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToRemoveCoplanar = null;

        #endregion

        #region Public Constructors

        public IwRemoveCoplanarFacesPMO() : base()
        {
        }

        public IwRemoveCoplanarFacesPMO(IwTArray<IwPolyFace> optFacesToRemoveCoplanar)
        {
            // A null list stays null and is handed to RemoveCoPlanarEdges as is; a non-null list
            // is stored as a new IwTArray built from it.
            if (optFacesToRemoveCoplanar != null)
            {
                m_facesToRemoveCoplanar = new IwTArray<IwPolyFace>(optFacesToRemoveCoplanar);
            }
            else
            {
                m_facesToRemoveCoplanar = null;
            }
        }
        #endregion

        #region Protected Methods
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            WritePolyBrepToUndoStream(polyBrep);
            UndoDisabled = true;

            polyBrep.RemoveCoPlanarEdges(m_facesToRemoveCoplanar);
            polyBrep.IDMappersGenerateUniqueIDs();
            
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return UpdatePolyBrepFromUndoStream(polyBrep);
        }
        #endregion
    }
}
