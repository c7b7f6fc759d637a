/*
 * Replaces everything in a poly brep with a quad-wrapped reconstruction of a stored mesh.
 * Execution writes a snapshot for undo and builds a new brep from the mesh using the stored wrap
 * percent, refinement level and concave-repaving flag. It then copies attributes across by ID,
 * deletes every existing face between change notifications, copies in all faces of the new brep
 * and disposes it. Undo restores the snapshot, and Update does nothing.
 */
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwQuadWrapPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwMesh m_mesh = null;

        [NonSerialized]
        public int m_refinementLevels;

        [NonSerialized]
        protected double m_wrapPercent;

        [NonSerialized]
        protected bool m_skipConcaveRepaving;

        /// <summary>
        /// The four arguments are stored only in non-serialized fields, so a deserialized instance
        /// has a null mesh and skips all work in ExecuteCommandInternal.
        /// </summary>
        public IwQuadWrapPMO(IwMesh mesh, int refinement, double wrapPercent, bool skipRepaving)
        {
            m_mesh = mesh;
            m_refinementLevels = refinement;
            m_wrapPercent = wrapPercent;
            m_skipConcaveRepaving = skipRepaving;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_mesh != null)
            {
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;

                IwPolyBrep quadWrapPolyBrep = null;
                IwProgressPrinter progressPrinter = new IwProgressPrinter();
                IwQuadWrapWithOccTree.ReconstructSWPolyBrep(m_mesh,
                    true,
                    m_wrapPercent,
                    m_refinementLevels,
                    m_skipConcaveRepaving,
                    progressPrinter,
                    out quadWrapPolyBrep);

                // Attributes are copied while the original faces still exist, so the IDs they are
                // matched by are still present.
                polyBrep.CopyAttributesUsingIDs(quadWrapPolyBrep, 3);
                // The face list is taken before any deletion, so the loop below walks a fixed set
                // of faces rather than the brep as it shrinks.
                IwTArray<IwPolyFace> facesToRemove = polyBrep.GetPolyFaces();
                // The deletions are bracketed by data-to-be-changed and data-changed
                // notifications, so listeners are told once around the whole batch.
                polyBrep.Notify(IwNotifyOperation.IwNotifyDataToBeChanged);
                foreach (IwPolyFace face in facesToRemove)
                {
                    polyBrep.DeletePolyFace(face, false, true, true);
                }
                polyBrep.Notify(IwNotifyOperation.IwNotifyDataChanged);

                IwTArray<IwPolyFace> quadFaces = new IwTArray<IwPolyFace>();
                quadWrapPolyBrep.GetPolyFaces(quadFaces);
                Dictionary<Object, Object> copyFacesMapper = new Dictionary<Object, Object>();
                // All faces of the reconstructed brep are copied into polyBrep, which is empty of
                // faces at this point.
                polyBrep.CopyFacesFrom(quadWrapPolyBrep, quadFaces, true, true, copyFacesMapper, null, false, false);
                // The temporary brep is disposed only after its faces have been copied across.
                quadWrapPolyBrep.Dispose();
            }
            // Success is returned even when m_mesh is null, with the brep untouched and no undo
            // snapshot written.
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
    }
}
