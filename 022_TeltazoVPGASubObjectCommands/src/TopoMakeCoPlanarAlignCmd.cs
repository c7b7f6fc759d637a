/*
 * Flattens the selected faces onto the plane of the first selected face by moving their vertices.
 * The plane comes from that face's normal and point. Each vertex of the other selected faces is
 * projected onto it once, and its offset from the old position is stored per vertex. The offsets
 * drive an IwMoveVerticesPMO on the control mesh and then SnapVerticesToReferenceOrSymmetryPlane;
 * undo reverts the move operation.
 */
using Teltazo.VPGAGraphManager;
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoMakeCoPlanarAlignCmd : SubDCommand
    {
        /// <summary>
        /// Set on each execute; UndoInternal and Dispose act on this instance.
        /// </summary>
        private IwMoveVerticesPMO m_moveVerticesCMD;

        public TopoMakeCoPlanarAlignCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing && m_moveVerticesCMD != null)
                {
                    //Dispose CMD here
                    this.m_moveVerticesCMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoMakeCoPlanarAlignCmd(this.SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Normal maps are invalidated up front because vertex positions are about to change.
            this.SubDExec.Invalidate(ValidationTypes.VertexNormalMap | ValidationTypes.FaceNormalMap);

            // A selection that is not a PolyFaceSelection leaves the dictionary empty, and an
            // empty move is still built and run below.
            PolyFaceSelection selectedFaces = this.SubDExec.CurrentSelection as PolyFaceSelection;

            Dictionary<IwPolyVertex, IwVector3d> vertexSnapDictionary = new Dictionary<IwPolyVertex, IwVector3d>();
            if (selectedFaces != null )
            {
                int firstObjectID = selectedFaces.FirstObjectSelected;
                // An ID of zero or less is treated as having no reference face.
                if (firstObjectID > 0)
                {
                    IwPolyFace firstIwPolyFace = this.SubDExec.ControlMesh.IDMappersGetPolyFace(firstObjectID);
                    if (firstIwPolyFace != null)
                    {
                        IwVector3d faceNormal = firstIwPolyFace.GetNormal(true);
                        IwVector3d faceLocation = firstIwPolyFace.GetPoint();
                        IwTArray<IwPolyFace> iwPolyFaces = selectedFaces.GetSelectedFaces();
                        IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
                        // Faces that share a vertex each list it, and the cache makes sure each
                        // vertex is projected only once.
                        HashSet<IwPolyVertex> cachedVertices = new HashSet<IwPolyVertex>();
                        foreach (IwPolyFace iwFace in iwPolyFaces)
                        {
                            // The reference face is skipped, so only those of its vertices that
                            // other selected faces share are moved.
                            if (iwFace.UniqueId != selectedFaces.FirstObjectSelected)
                            {
                                iwFace.GetPolyVertices(polyVertices);
                                foreach (var vert in polyVertices)
                                {
                                    if (!cachedVertices.Contains(vert))
                                    {
                                        cachedVertices.Add(vert);
                                        IwVector3d newLocation = default;
                                        IwGeometryUtilities.PointProjectToPlane(vert.Point, faceLocation, faceNormal, ref newLocation);
                                        if (!vertexSnapDictionary.ContainsKey(vert))
                                        {
                                            // The displacement is stored, not the target: if
                                            // vert.Point is (2,3,5) and the projection lands at
                                            // (2,3,0), the entry is (0,0,-5).
                                            vertexSnapDictionary.Add(vert, newLocation - vert.Point);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            m_moveVerticesCMD = new IwMoveVerticesPMO(vertexSnapDictionary, false);
            m_moveVerticesCMD.ExecuteCommand(this.SubDExec.ControlMesh);

            // Receives the same displacement dictionary after the move operation has already been
            // applied to the mesh.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexSnapDictionary);

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        /// <summary>
        /// Reverts only the move operation and reports All, wider than the ForceFullUpdate that
        /// execute returns.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_moveVerticesCMD.Undo(this.SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.AlignCoplanar;
        }

    }
}
