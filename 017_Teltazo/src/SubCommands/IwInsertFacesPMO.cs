/*
 * Copies every face of another PolyBrep into the target PolyBrep and records the unique IDs of the
 * new faces in the undo list. During the copy a map is filled from each source face to its copy,
 * and that map is how the new faces' IDs are found. No whole-PolyBrep snapshot is written to the
 * undo stream. Only the BrepToInsert path is acted on; an instance built from a face list reaches
 * the assertion branch.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.iwinsertfacespmo", 1)]
    [Serializable]
    public class IwInsertFacesPMO : IwPolyModelingOperation
    {
        #region Protected Properties

        [NonSerialized]
        public IwPolyBrep BrepToInsert = null;

        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToInsert = null;

        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToInsert = null;

        #endregion

        #region Public Constructors

        public IwInsertFacesPMO() : base()
        {
        }
        /// <summary>
        /// Inserts all the faces of PolyBrep
        /// </summary>
        /// <param name="brepToInsert"></param>
        public IwInsertFacesPMO(IwPolyBrep brepToInsert)
        {
            BrepToInsert = brepToInsert;
        }
        public IwInsertFacesPMO(IwTArray<IwPolyFace> facesToInsert)
        {
            m_facesToInsert = facesToInsert;
        }
        #endregion

        #region Protected Methods
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (BrepToInsert != null)
            {
                IwPolyBrep newBrep = polyBrep;

                IwTArray<IwPolyFace> facesToAdd = new IwTArray<IwPolyFace>();
                facesToAdd = BrepToInsert.GetPolyFaces();

                Dictionary<object, object> PolygonDictionary = new Dictionary<object, object>();
                // PolygonDictionary is passed in so the copy can record each source face against
                // its copied face; the loop below looks up every source face in it.
                newBrep.CopyFacesFrom(BrepToInsert, facesToAdd, true, true, null, PolygonDictionary, true, false);

                IwTArray<int> Idlist = new IwTArray<int>();

                // Idlist collects the copied faces' ids and is appended to the undo list once.
                foreach (IwPolyFace Face in facesToAdd)
                {
                    IwPolyFace CopiedFace = PolygonDictionary[Face] as IwPolyFace;
                    Idlist.Add(CopiedFace.UniqueId);
                }
                // The IDs are appended in one call after the loop, so all faces from this
                // insertion enter the undo list together.
                MakeFacesUndoGet().Append(Idlist);
            }
            else
            {
                IwAssert.Fails();  // Unrecognized case
            }
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
        #endregion
    }
}
