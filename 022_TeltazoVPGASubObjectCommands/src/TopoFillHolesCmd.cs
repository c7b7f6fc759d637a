/*
 * Fills small open boundary loops of the control mesh with new faces, re-lays each new face as
 * quads, sews them in and selects the result. ExecuteInternal first saves the whole mesh into
 * undoStream, and UndoInternal restores the mesh by reading that copy back, so undo does not
 * replay individual steps. Each fill face is copied into a temporary brep and requadrized there
 * against a reference surface. It is then deleted from the mesh and replaced by the temporary
 * faces, which are mapped back into a face selection. After sewing, an edge attribute is carried
 * from each recorded neighbour edge to its new partner across the seam.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;



using System.IO;
using Teltazo.VPGAGraphManager;

using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

using Teltazo.VPGAGraphManager.CommandStack;

using IwAObject = Teltazo.SolidsSharp.Core.IwAObject;
using IwPolyBrep = Teltazo.SolidsSharp.Polygon.IwPolyBrep;
using IwPolyFace = Teltazo.SolidsSharp.Polygon.IwPolyFace;
using IwPolyEdge = Teltazo.SolidsSharp.Polygon.IwPolyEdge;
using IwAttribute = Teltazo.SolidsSharp.Core.IwAttribute;
using IwSurface = Teltazo.SolidsSharp.Surface.IwSurface;
using IwPolyVertex = Teltazo.SolidsSharp.Polygon.IwPolyVertex;

using Dictionary = System.Collections.Generic.Dictionary<object, object>;
namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoFillHolesCmd : InteractiveCommand
    {
        #region class-level variables

        /// <summary>
        /// Attribute type looked up on each recorded neighbour edge after sewing and copied onto
        /// that edge's new radial partner.
        /// </summary>
        private const int MarkedEdgeAttribType = 325;

        private MemoryStream undoStream = null;

        #endregion

        #region Properties

        /// <summary>
        /// A hole is filled only when its edge count is at or below this value; with the default
        /// and minimum of 3, only three-edge holes qualify.
        /// </summary>
        [Param(Title = "MaxEdgesToFill", Default = 3, Min = 3, Inc = 1), DialogDefaultable]
        public int MaxEdgesToFill
        {
            get { return GetValue<int>("MaxEdgesToFill"); }
            set { base.SetValue("MaxEdgesToFill", value, true); }
        }

        #endregion

        public TopoFillHolesCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (undoStream != null)
                    {
                        undoStream.Dispose();
                        undoStream = null;
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Only the parameter is carried over; the copy starts without an undo snapshot.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            var cmd = new TopoFillHolesCmd(SubDExec);
            cmd.MaxEdgesToFill = MaxEdgesToFill;
            return cmd;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Snapshot taken before any topology change so UndoInternal can bring back this exact
            // mesh.
            SubDExec.ControlMesh.WritePolyBrepToMemoryStream(out undoStream);
            IwTArray<IwPolyFace> additionalFaces = new IwTArray<IwPolyFace>();
            var holes = SubDExec.ControlMesh.FindAllLaminaLoops();
            for (int i = 0; i < holes.Size; ++i)
            {
                var hole = holes[i];
                if (hole.Size <= MaxEdgesToFill)
                {
                    // fill holes we skip outer holes 
                    double totalAngle = 0.0;
                    // Starts from the last edge so the first pass pairs the last edge's face with
                    // the first edge's face, and the sum covers the loop's wrap-around.
                    var nextPolyEdge = hole.LastElement;
                    foreach (var polyEdge in hole)
                    {
                        var polyFace = nextPolyEdge.PolyFace;
                        var nextPolyFace = polyEdge.PolyFace;

                        IwVector3d faceNormal = polyFace.GetNormal(true);
                        IwVector3d nextFaceNormal = nextPolyFace.GetNormal(true);

                        // Angles between the normals of faces on consecutive hole edges are
                        // summed; for example three faces whose normals each differ by 100 degrees
                        // give 300 and the hole is filled, while a total past 360 skips it.
                        var angleDeg = faceNormal.AngleBetweenInDegrees(nextFaceNormal);
                        totalAngle += angleDeg;
                        nextPolyEdge = polyEdge;
                        // Every edge of a lamina loop is expected to be lamina itself.
                        if (!polyEdge.IsLamina())
                            IwAssert.Fails();
                    }
                    // we skip the off dot loops
                    if (totalAngle > 360.0)
                        continue;


                    var smallFaces = new IwTArray<IwPolyFace>();
                    SubDExec.ControlMesh.FillLaminaHole(hole, smallFaces);
                    additionalFaces.Append(smallFaces);
                }
            }

            // With no filled faces nothing else changed, so the plain result at the end is
            // returned without a new selection.
            if (additionalFaces.Size > 0)
            {
                //// This will creatre a NEW selections closed to the holes area
                PolyFaceSelection resultSelection = new PolyFaceSelection(SubDExec);

                var surroundingEdges = new IwTArray<IwPolyEdge>();
                // filling with rational requadrangle
                foreach (var face in additionalFaces)
                {
                    /// find all radials to the edges in this face
                    /// that will be used later in select surrounding
                    var polyEdges = face.GetPolyEdges();
                    for (int i = 0; i < polyEdges.Size; i++)
                    {
                        var polyEdge = polyEdges[i];
                        // Neighbour edges are recorded before the face is deleted; after sewing
                        // their Radial is read again to find the edge now joined to them.
                        if (polyEdge.Radial != null)
                            surroundingEdges.Add(polyEdge.Radial);
                    }

                    /// call requadrangle on this face
                    var tempFaces = new IwTArray<IwPolyFace>();
                    tempFaces.Add(face);

                    /// make a copy of the brep and do requadrangle on the copy
                    using (var tempBrep = new IwPolyBrep(SubDExec.ControlMesh.Tolerance))
                    {
                        var oldnewFaceDictionary = new Dictionary();
                        var oldnewVertexDictionary = new Dictionary();

                        // Copies only this face into the temporary brep so requadrizing cannot
                        // disturb the rest of the mesh.
                        tempBrep.CopyFacesFrom(SubDExec.ControlMesh, tempFaces, false, true, oldnewFaceDictionary, oldnewVertexDictionary);
                        var requadFaces = tempBrep.GetPolyFaces();

                        var refSurface = IwPolyBrep.CreateReferenceSurfaceFromRingsAroundFaces(tempFaces);
                        // Without a reference surface the filled face stays in the mesh as it is
                        // and is not added to the result selection.
                        if (refSurface != null)
                        {
                            using (var pmo = new IwRequadizePMO(requadFaces, refSurface))
                            {
                                // The PMO's own undo is switched off because undo restores the
                                // whole mesh from undoStream.
                                pmo.UndoDisabled = true;
                                pmo.ExecuteCommand(tempBrep);

                                // quadify and put back into the mesh
                                int fixCount = 0;
                                tempBrep.FixTriangulation(ref fixCount);

                                // Material ID is read before the face is deleted, then given to
                                // every face the requadrize produced.
                                int matID = face.MaterialID;
                                SubDExec.ControlMesh.DeletePolyFace(face, false);

                                var newDictionary = new Dictionary();
                                var oldToNewDictionary = new Dictionary();
                                tempBrep.IDMappersClear();

                                foreach (var tempFace in pmo.m_resultingFaces)
                                {
                                    tempFace.MaterialID = matID;
                                }
                                var theFaces = tempBrep.GetPolyFaces();
                                // oldToNewDictionary maps each temporary face to its copy in the
                                // control mesh and is used below to select the copies.
                                SubDExec.ControlMesh.CopyFacesFrom(tempBrep, theFaces, false, true, newDictionary, oldToNewDictionary);

                                foreach (var newFace in theFaces)
                                {
                                    var correspondingFace = oldToNewDictionary[newFace] as IwPolyFace;
                                    resultSelection.Add(correspondingFace);
                                }
                            }
                        }
                    }
                }
                int sewCountA, sewCountB;
                // Joins the copied faces to the surrounding mesh within the mesh tolerance; the
                // two counts are not used.
                SubDExec.ControlMesh.Sew(SubDExec.ControlMesh.Tolerance, true, false, false, out sewCountA, out sewCountB);
                SubDExec.ControlMesh.IDMappersAssignIDsToNewTopology();

                /// set VPGA surrounding attribute on all boundaries
                foreach (var edge in surroundingEdges)
                {
                    var radialEdge = edge.Radial;
                    if (radialEdge != null)
                    {
                        var attrib = edge.FindAttribute(MarkedEdgeAttribType);
                        if (attrib != null)
                            radialEdge.AddAttribute(attrib);
                    }
                }


                var result = new GeomCommandExecutionResult(GeomOperationTypes.All);
                result.NewSelection = resultSelection;

                // Topology changed, so the bounding tree and subdivision table are marked for
                // rebuild.
                SubDExec.Invalidate(ValidationTypes.BoundingTree);
                SubDExec.Invalidate(ValidationTypes.SubdTable);
                return result;
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            if (undoStream != null)
            {
                // Rewinds so the read starts at the beginning of the snapshot.
                undoStream.Position = 0;
                SubDExec.ControlMesh.ReadPolyBrepFromMemoryStream(undoStream);
            }

            // The snapshot is used once; a later undo without a new execution leaves the mesh
            // untouched.
            undoStream = null;
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.FillLaminaHoles;
        }
    }

}
