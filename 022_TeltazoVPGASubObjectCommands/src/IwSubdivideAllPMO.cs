/*
 * Subdivides the whole control cage of a poly brep by a set number of levels and puts the result
 * in place of the old faces. Execution writes an undo snapshot and marks mirrored elements when
 * symmetry is set. It subdivides through IwSSExec with the stored symmetry and tweak table, turns
 * the patch back into a poly brep, and drops degenerate faces. It then swaps the new faces in for
 * all old ones, sews, rebuilds crease wires and regenerates unique IDs. Serialization callbacks
 * upgrade the tweak table before saving and give the non-serialized surface type a quad value on
 * load.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Cls to perform opertaions on subd cage.
    /// </summary>
    [Serializable]
    public class IwSubdivideAllPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// SubdivisionLevel is serialized, unlike the symmetry and surface type. It sets the
        /// subdivision depth and is also passed to CopyAttributesUsingIDs.
        /// </summary>
        public int SubdivisionLevel;
        [NonSerialized]
        public SymmetryDescription m_sym;
        [NonSerialized]
        private IwSubdivisionSurfaceType m_subdivisionSurfaceType;
        /// <summary>
        /// The tweak table is serialized and may be null. OnSerializing checks for null before
        /// upgrading it.
        /// </summary>
        private IwSubdivisionTweaker m_tweakTable;

        public IwSubdivideAllPMO(int subdivisionLevel, IwSubdivisionSurfaceType subdivisionSurfaceType,
            SymmetryDescription sym,
            IwSubdivisionTweaker tweakTable)
        {
            this.SubdivisionLevel = subdivisionLevel;
            m_subdivisionSurfaceType = subdivisionSurfaceType;
            m_tweakTable = tweakTable;
            m_sym = sym;
        }

        [OnSerializing]
        void OnSerializing(StreamingContext sc)
        {
            // update tweaker version
            if (m_tweakTable != null && !(m_tweakTable is IwSubdivisionTweakerVersion2))
            {
                // A tweak table of any other type is rebuilt as IwSubdivisionTweakerVersion2 and
                // the old one is disposed, so the serialized field holds either null or a Version2
                // table.
                IwSubdivisionTweakerVersion2 version2 = new IwSubdivisionTweakerVersion2(m_tweakTable);
                m_tweakTable.Dispose();
                m_tweakTable = version2;
            }
        }

        [OnDeserializing]
        private void OnDeserializingInit(StreamingContext sc)
        {
            // The surface type is not serialized, so this quad value is what a deserialized
            // instance uses.
            m_subdivisionSurfaceType = IwSubdivisionSurfaceType.IW_SUBDIV_QUAD;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            WritePolyBrepToUndoStream(polyBrep);
            UndoDisabled = true;

            #region subdiv

            // Mirrored flags are set only when a symmetry type is present. With IW_SYMT_NONE the
            // elements' flags are left as they were.
            if (m_sym.SymmetryType != IwSymmetryType.IW_SYMT_NONE)
            {
                polyBrep.SetIsMirroredFlagsForAllElements(m_sym.SymmetryForAllBodies);
            }

            IwPolyBrep symReCut;
            // Subdivision also hands back symReCut. Both it and the patch are disposed once the
            // new poly brep exists, and symReCut is null-checked first.
            IwSSBrep patch = IwSSExec.SubdivideControlMeshRemoveMirrors(SubdivisionLevel, m_subdivisionSurfaceType,
                polyBrep, m_sym, false, out symReCut, null, null, m_tweakTable);

            // convert it back to control cage and assign the result to pm initial
            Dictionary<IwSSVertex, IwPolyVertex> subDVertToPolyVertMapper = new Dictionary<IwSSVertex, IwPolyVertex>();
            Dictionary<IwSSEdge, IwPolyEdge> edgeMapper = new Dictionary<IwSSEdge, IwPolyEdge>();
            Dictionary<IwSSFace, IwPolyFace> newPolyfaceToSubdPatchFace = new Dictionary<IwSSFace, IwPolyFace>();
            IwPolyBrep newPolyBrep = IwSSBrep.CreatePolyBrepFrom(patch, m_subdivisionSurfaceType,
                polyBrep.Tolerance, true, false, subDVertToPolyVertMapper, edgeMapper, newPolyfaceToSubdPatchFace);
            patch.Dispose();
            if (symReCut != null)
            {
                symReCut.Dispose();
            }

            // Degenerate faces are removed from the new brep before its faces are copied in.
            newPolyBrep.RemoveDegenerateFaces(45d);
            // Attributes are copied by ID while the old faces are still in polyBrep, before they
            // are deleted below.
            polyBrep.CopyAttributesUsingIDs(newPolyBrep, SubdivisionLevel);

            // The face list is taken before deleting, and the deletions are bracketed by change
            // notifications.
            IwTArray<IwPolyFace> facesToRemove = polyBrep.GetPolyFaces();
            polyBrep.Notify(IwNotifyOperation.IwNotifyDataToBeChanged);
            foreach (IwPolyFace face in facesToRemove)
            {
                polyBrep.DeletePolyFace(face, false, true, true);
            }
            polyBrep.Notify(IwNotifyOperation.IwNotifyDataChanged);

            IwTArray<IwPolyFace> m_newFaces = new IwTArray<IwPolyFace>();
            newPolyBrep.GetPolyFaces(m_newFaces);
            Dictionary<Object,Object> copyFacesMapper = new Dictionary<Object, Object>();
            polyBrep.CopyFacesFrom(newPolyBrep, m_newFaces, true, true, copyFacesMapper, null, false, false);
            newPolyBrep.Dispose();
            int sewRemovedFaces;
            int sewRemovedEdges;
            // The sew tolerance is ten times the brep's own tolerance. For example, a tolerance of
            // 0.001 sews at 0.01.
            polyBrep.Sew(polyBrep.Tolerance * 10d, true, true, true, out sewRemovedFaces, out sewRemovedEdges);

            #endregion

            #region create wires to keep crease info around (from subdiv)

            // The finally block leaves UndoDisabled false even if wire creation throws, so the
            // flag never stays set after this method.
            try
            {
                UndoDisabled = true;
                // m_newFaces is refilled from polyBrep so the wires are built on faces that now
                // live in polyBrep, not on those of the disposed newPolyBrep.
                polyBrep.GetPolyFaces(m_newFaces);
                CreateWiresOnLaminasOfFaces(polyBrep, m_newFaces);
            }
            finally
            {
                UndoDisabled = false;
            }

            #endregion

            // Unique IDs are regenerated only after all topology changes have finished.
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
    }
}
