/*
 * Subdivides a chosen set of faces by one level and splices the result back into the brep.
 * Execution writes an undo snapshot, refreshes mirrored flags and subdivides the selected faces
 * through IwSSExec, then turns the patch into a poly brep. Lamina vertices that carry an old ID
 * are snapped back to the old vertex position or to the old edge's mid parameter. The selected
 * faces are then replaced by the new ones, the brep is sewn, crease wires are rebuilt and IDs are
 * regenerated. The faces added by the copy are exposed through NewFaces, and Undo restores the
 * snapshot.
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
    /// Cls to perform opertaions on faces.
    /// </summary>
    [Serializable]
    public class IwSubdivideFacesPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected SymmetryDescription m_sym = null;

        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToSubdivide = null;

        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToDelete = null;

        [NonSerialized]
        private IwTArray<IwPolyFace> m_newFaces = null;
        /// <summary>
        /// This field is serialized. The OnDeserializing callback sets it to quad before field data
        /// is read, so a stored value overwrites that default.
        /// </summary>
        protected IwSubdivisionSurfaceType m_subdivisionSurfaceType;

        #region properties
        /// <summary>
        /// NewFaces is replaced on each successful execution, and the previous array is disposed at
        /// that point.
        /// </summary>
        public IwTArray<IwPolyFace> NewFaces
        {
            get { return m_newFaces; }
            set { m_newFaces = value; }
        }
        #endregion

        [OnDeserializing]
        private void OnDeserializingInit(StreamingContext sc)
        {
            m_subdivisionSurfaceType = IwSubdivisionSurfaceType.IW_SUBDIV_QUAD;
        }

        public IwSubdivideFacesPMO(IwTArray<IwPolyFace> facesToSubdivide, IwSubdivisionSurfaceType subdivisionSurfaceType, SymmetryDescription sym)
        {
            m_subdivisionSurfaceType = subdivisionSurfaceType;
            m_sym = sym;
            m_facesToSubdivide = new IwTArray<IwPolyFace>(facesToSubdivide);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToSubdivide != null)
            {
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;

                IwTArray<IwPolyFace> m_edgesToDelete = new IwTArray<IwPolyFace>();

                #region subdiv


                // Exactly one level of subdivision is done per execution, with topologyCanChange
                // passed as false.
                bool topologyCanChange = false;
                int subdivisionLevel = 1;        

                // make sure symmetry element flags are updated when commands are not executed
                polyBrep.SetIsMirroredFlagsForAllElements(m_sym.SymmetryForAllBodies);

                IwPolyBrep symReCut;
                // The selected faces and the local face array are passed in, and no tweak table is
                // given.
                IwSSBrep patch = IwSSExec.SubdivideControlMeshRemoveMirrors(subdivisionLevel, m_subdivisionSurfaceType,
                    polyBrep, m_sym, topologyCanChange, out symReCut, m_facesToSubdivide, m_edgesToDelete, null);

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
                newPolyBrep.RemoveDegenerateFaces(45d);

                #region needed for DPK_RULE_1 quad where center pivot points need to be resnapped to the edge midpoint.
                // center points that are on laminas
                IwTArray<IwPolyVertex> pnewPolyBrepVertices = new IwTArray<IwPolyVertex>();
                newPolyBrep.GetPolyVertices(pnewPolyBrepVertices);
                foreach (IwPolyVertex polyVertex in pnewPolyBrepVertices)
                {
                    // Example: a new lamina vertex with UniqueId 17 takes the position of old
                    // vertex 17 if that vertex exists. Otherwise, if old edge 17 exists, it moves
                    // to that edge's parameter 0.5. If neither exists, it keeps its subdivided
                    // position.
                    if (polyVertex.UniqueId > 0 && polyVertex.IsLaminaVertex())
                    {
                            IwPolyVertex oldPolyVertex = polyBrep.IDMappersGetPolyVertex(polyVertex.UniqueId); //if we can get the old value grab it's xyz
                            if (oldPolyVertex != null)
                            {
                                polyVertex.Point = oldPolyVertex.Point;
                            }
                            else
                            {
                                IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(polyVertex.UniqueId);
                                if (polyEdge != null)
                                {
                                    IwVector3d newPoint = polyEdge.Evaluate(.5);//center point between the edge
                                    polyVertex.Point = newPoint;
                                }
                            }
                            //For serializing. We don't want the ID of a new vertex coincedt with the one from the old poly
                            polyVertex.UniqueId = 0;
                    }
                }
                #endregion

                // Only the selected faces are deleted. The surrounding faces stay, and the sew
                // below joins the copied faces to them.
                foreach (IwPolyFace faceLocalSelection in m_facesToSubdivide)
                {
                    polyBrep.DeletePolyFace(faceLocalSelection, false, true, true);
                }
                IwTArray<IwPolyFace> m_newFaces = new IwTArray<IwPolyFace>();
                newPolyBrep.GetPolyFaces(m_newFaces);
                Dictionary<Object, Object> copyFacesMapper = new Dictionary<Object, Object>();
                polyBrep.CopyFacesFrom(newPolyBrep, m_newFaces, false, false, copyFacesMapper, null, false, false); //don't clone it, newpoly should will go out of scope when I leave this function.
                IwTArray<IwPolyEdge> wires = new IwTArray<IwPolyEdge>();
                polyBrep.GetWirePolyEdges(wires);

                // Sewing at ten times the brep tolerance joins the boundary of the new patch to
                // the faces left in place.
                polyBrep.Sew(polyBrep.Tolerance * 10d, true, true, true, out int sewDeletedEdges, out int sewDeletedFaces);
                #endregion

                #region create wires to keep crease info around (from subdiv)

                // The finally block leaves UndoDisabled false even if wire creation throws.
                try
                {
                    UndoDisabled = true;
                    // The array is refilled from polyBrep, so crease wires are built from the
                    // faces now in polyBrep.
                    polyBrep.GetPolyFaces(m_newFaces);
                    CreateWiresOnLaminasOfFaces(polyBrep, m_newFaces);
                }
                finally
                {
                    UndoDisabled = false;
                }

                #endregion




                // IDs are regenerated after sewing and wire creation, once the topology is final.
                polyBrep.IDMappersGenerateUniqueIDs();

                // The previous NewFaces array is disposed, so a caller should not keep using it
                // after another execution.
                if (NewFaces != null)
                    NewFaces.Dispose();
                NewFaces = new IwTArray<IwPolyFace>();
                // Only mapper keys whose runtime type is exactly IwPolyFace are collected. Keys of
                // any other type, including subclasses, are skipped.
                foreach (KeyValuePair<Object, Object> entry in copyFacesMapper)
                {
                    if(entry.Key.GetType() == typeof(IwPolyFace))
                    {
                        IwPolyFace newFace = entry.Key as IwPolyFace;
                        NewFaces.Add(newFace);
                    }
                }

            }
            // Success is returned even when m_facesToSubdivide is null, in which case nothing
            // changes and NewFaces keeps its previous value.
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
