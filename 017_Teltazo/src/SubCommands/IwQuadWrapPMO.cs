/*
 * Replaces the faces of a PolyBrep with a quad-wrapped rebuild of a mesh, carrying normals and UVs
 * across by ID. Execution snapshots the PolyBrep for Undo and reconstructs a separate PolyBrep
 * from the mesh. It then copies attributes between the two PolyBreps, deletes every existing face,
 * copies in all faces of the rebuilt PolyBrep, and disposes the rebuilt one. Without a mesh
 * nothing changes and Success is returned.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Applications;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Quad wrap the passed in PolyBrep.
    /// </summary>
    [PersistedContract("psiw.subcommands.iwquadwrappmo", 1)]
    [Serializable]
    public class IwQuadWrapPMO : IwPolyModelingOperation
    {
        #region Protected Properties

        [NonSerialized]
        protected IwMesh m_mesh = null;

        [NonSerialized]
        protected double m_wrapPercent;

        [NonSerialized]
        protected bool m_skipConcaveRepaving;

        #endregion

        #region Public Constructors

        public IwQuadWrapPMO() : base()
        {
        }

        public IwQuadWrapPMO(IwMesh mesh, double wrapPercent, bool skipRepaving)
        {
            m_mesh = mesh;
            m_wrapPercent = wrapPercent;
            m_skipConcaveRepaving = skipRepaving;
        }
        #endregion

        #region Protected Methods
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_mesh != null)
            {
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;

                IwProgressPrinter printer = new IwProgressPrinter();
                IwPolyBrep complexBrep = null;

                // The reconstruction uses the wrap percent and the concave-repaving flag from the
                // constructor and is capped at 2 iterations; it returns a new PolyBrep through
                // complexBrep.
                IwQuadWrapWithOccTree.ReconstructSWPolyBrep(
                    m_mesh,
                    true,
                    m_wrapPercent,
                    2, //Max interations
                    m_skipConcaveRepaving,
                    printer,
                    out complexBrep);

                // Attributes are matched by ID while polyBrep still holds its original faces, so
                // this call must run before those faces are deleted below.
                polyBrep.CopyAttributesUsingIDs(complexBrep, IwPolyBrep.ReadOnlyCopyOptions.Normals | IwPolyBrep.ReadOnlyCopyOptions.Uvs);

                IwTArray<IwPolyFace> faceToDel = polyBrep.GetPolyFaces();
                polyBrep.Notify(IwNotifyOperation.PreEditNotification, null, null);
                foreach (var face in faceToDel)
                {
                    polyBrep.DeletePolyFace(face, false, true, true);
                }
                polyBrep.Notify(IwNotifyOperation.PostEditNotification, null, null);

                IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
                complexBrep.GetPolyFaces(allFaces);
                Dictionary<object, object> pDictionary = new Dictionary<object, object>();
                polyBrep.CopyFacesFrom(complexBrep, allFaces, true, true, pDictionary, null, false, false);

                // complexBrep is disposed only after its faces have been copied into polyBrep,
                // since it is the source of that copy.
                complexBrep.Dispose();
            }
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
