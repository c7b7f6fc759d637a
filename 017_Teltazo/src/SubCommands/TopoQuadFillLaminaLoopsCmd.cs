/*
 * Fills selected open boundary loops, then rebuilds the filled faces as quads by one of two
 * routes. One route applies when a reference mesh is present, ForceIgnoreMesh is off and the loops
 * are large enough. It deletes the filled faces and their neighbours and rebuilds them from a quad
 * paving against the reference mesh. Otherwise each filled face is requadized onto a surface built
 * around it and merged back. The fill and delete operation objects are kept in fields, which
 * UndoInternal reverses in opposite order and GetNewFaces reads to report the resulting faces.
 */
namespace Teltazo.SubCommands
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.SolidsSharp.Core.Persistence;
    using Teltazo.SolidsSharp.Applications;
    using Teltazo.SolidsSharp.BrepOperations;
    using Teltazo.SolidsSharp.Surface;

    [Serializable]
    [PersistedContract("psiw.subcommands.topoquadfilllaminaloopscmd", 1)]
    public class TopoQuadFillLaminaLoopsCmd : SubDCommand
    {
        /// <summary>
        /// Set only on the paving route; null means no faces were deleted for a paving.
        /// </summary>
        [PersistedField(1)]
        private IwDeleteTopologyPMO m_deleteTopoCMD;
        [PersistedField(2)]
        private IwFillLaminaLoopsPMO m_fillLaminaLoopsCMD;

        /// <summary>
        /// When true, each requadized patch has its triangulation fixed before it is merged back.
        /// </summary>
        [PersistedField(3)]
        public bool Triangulate = false;

        /// <summary>
        /// When true, the paving route is skipped even if a reference mesh is present.
        /// </summary>
        [PersistedField(4)]
        public bool ForceIgnoreMesh = false;

        /// <summary>
        /// Not serialized, so after a reload it is null and GetNewFaces falls back to the fill's
        /// faces.
        /// </summary>
        [NonSerialized]
        private IwTArray<IwPolyFace> m_newFaces = null;
        /////////////////////////////////////////////////////
        /// <summary>
        /// Get or set the NumberRings of the Fill Laminate Loops command parameter.
        /// </summary>
		/// <param name="value">integer containing the new value of the NumberRings parameter.</param>
		/// <returns>The Fill Laminate Loops command parameter value.</returns>
        [ParamAttribute(Title = "NumberRings", Default = 10000, Inc = 1)]
        [DialogDefaultable]
        public int NumberRings
        {
            // Stored by name through GetValue/SetValue and passed to the paving as its ring count.
            get { return GetValue<int>("NumberRings"); }
            set { SetValue("NumberRings", value, true); }
        }

        public TopoQuadFillLaminaLoopsCmd(SubDExecutive executive)
            : base(executive)
        {
        }
        protected override void Dispose(bool disposing)
        {
            // A second Dispose call does nothing; base.Dispose runs once, after the fill object is
            // released when disposing is true.
            if (IsDisposed == false)
            {
                if (disposing == true)
                {
                    // Dispose of command object.
                    if (m_fillLaminaLoopsCMD != null)
                    {
                        m_fillLaminaLoopsCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> selectedLaminaEdges = null;

            // Handle selection
            if (SubDExec.CurrentSelection is PolyEdgeSelection)
            {
                // An edge selection contributes the edges surrounding it; any other selection
                // contributes its own poly edges.
                selectedLaminaEdges = SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
            }
            else
            {
                selectedLaminaEdges = SubDExec.CurrentSelection.GetPolyEdges();
            }

            IwTArray< IwPolyEdge > laminaEdgesArray = new IwTArray<IwPolyEdge>(); // will contain the starting edges - the edges that are laminar
            int numLaminaEdges = 0;
            foreach (IwPolyEdge selectedEdge in selectedLaminaEdges)
            {
                // numLaminaEdges adds the size of the loop found from each lamina seed, so a loop
                // holding two selected edges counts twice.
                if (selectedEdge.IsLamina()) // is it laminar?
                {
                    laminaEdgesArray.Add(selectedEdge);
                    IwTArray<IwPolyEdge> allLaminarEdges = new IwTArray<IwPolyEdge>();
                    SubDExec.ControlMesh.GetLaminaEdges(allLaminarEdges);
                    IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
                    IwPolyBrep.FindLaminaLoop(allLaminarEdges, selectedEdge, loopEdges, true);
                    numLaminaEdges += loopEdges.Size;
                }
            }

            m_fillLaminaLoopsCMD = new IwFillLaminaLoopsPMO(laminaEdgesArray, false);
            m_fillLaminaLoopsCMD.ExecuteCommand(SubDExec.ControlMesh);

            GeomCommandExecutionResult results = new GeomCommandExecutionResult(GeomOperationTypes.Topology);

            IwMeshClassReferenceGeometryContainer referenceContainer = SubDExec.ReferenceGeometry as IwMeshClassReferenceGeometryContainer;
            // Paving needs a reference mesh container, ForceIgnoreMesh off and more than four
            // lamina edges summed over the seeds' loops. One selected edge on a triangular hole
            // gives 3 and takes the requadize route, while two selected edges on that hole give 6
            // and take the paving route.
            if (!ForceIgnoreMesh && referenceContainer != null && numLaminaEdges > 4)
            {
                var newFaceSelection = new PolyFaceSelection(SubDExec);
                var referenceMesh = referenceContainer.Mesh;


                IwTArray<IwPolyEdge> allLamina = new IwTArray<IwPolyEdge>();
                SubDExec.ControlMesh.GetLaminaEdges(allLamina);


                HashSet<IwPolyEdge> laminaEdgeSet = new HashSet<IwPolyEdge>();

                IwTArray<IwPolyFace> newFaces = m_fillLaminaLoopsCMD.newFaces;

                IwTArray<IwPolyFace> usedFaceSet = new IwTArray<IwPolyFace>();

                double AvgLength = 0.0;
                int TotalEdges = 0;

                IwTArray<double> edgeLengths = new IwTArray<double>();

                // For each filled face, every edge length is recorded, shared edges once per face.
                // The face and its first ring of adjacent faces also go uniquely into usedFaceSet,
                // the set later deleted and replaced by the paving.
                foreach (IwPolyFace face in newFaces)
                {
                    IwTArray<IwPolyEdge> polyedges = face.GetPolyEdges();
     
                    foreach (IwPolyEdge edge in polyedges)
                    {
                        laminaEdgeSet.Add(edge);
                        var length = edge.Length();
                        edgeLengths.Add(length);
                        AvgLength += length;
                    }
                    TotalEdges += polyedges.Size;
                    {
                        IwTArray<IwPolyFace> Ring1 = new IwTArray<IwPolyFace>();
                        face.GetAdjacentPolyFaces(true, 0.0, Ring1, null);
                        usedFaceSet.AddUnique(face);
                        foreach (IwPolyFace face1 in Ring1)
                        {
                            usedFaceSet.AddUnique(face1);
                        }
                    }                    
                }

                // Returning here before the division also keeps edgeLengths non-empty, since it
                // holds one entry per counted edge; with no entries the count test below would
                // read 0 >= 0 and never end.
                if (TotalEdges == 0)
                    return results;

                AvgLength /= TotalEdges;

                // The cutoff starts at 1.1 times the mean and grows by 10% until fewer than a
                // tenth of the edges exceed it. Nine edges of 1 and one of 3 give a mean of 1.2
                // and a start of 1.32. The long edge keeps the count at 1, which meets 10/10.0,
                // until the cutoff passes 3 at about 3.11 and the loop stops.
                double lengthCut = AvgLength * 1.1;
                bool brk = false;
                while (!brk)
                {
                    brk = true;
                    int cnt = 0;
                    foreach (double l in edgeLengths)
                    {
                        if (l > lengthCut)
                        {
                            cnt += 1;
                        }
                    }
                    if (cnt * 1.0 >= edgeLengths.Size/10.0)
                    {
                        lengthCut *= 1.1;
                        brk = false;
                    }
                }
                bool success = false;
                bool fail = false;
                IwPolyBrep pb = null;
                IwTArray<IwPolyFace> new_faces = null;

                // Paves the filled faces against the reference mesh with NumberRings and 2.0; pb
                // receives the paved patch and the two flags report the outcome.
                IwQuadPaving.QuadFillFacesWithPaving(SubDExec.ControlMesh, referenceMesh, NumberRings, 2.0, newFaces, false, true, out fail, out success, out pb, out new_faces, false, false);

                // A paving that comes back empty (its cleanup collapsed every face, or left faces
                // with no edges) fails too: copying it in would leave none of the faces it replaces.
                if (fail || success || (pb != null && (pb.GetNumberPolyFaces() == 0 || pb.GetPolyEdges().Size == 0)))
                {
                    GlobalCore.UICallback.DisplayMessage("Smart Fill Failed", "Unknown failure in Smart Fill.  Try cleaning up boundary by removing some faces and try again.");
                    // The fill is undone so the mesh returns to its state before the command, and
                    // a None result is returned with no selection.
                    m_fillLaminaLoopsCMD.Undo(SubDExec.ControlMesh);
                    return new GeomCommandExecutionResult(GeomOperationTypes.None);
                }
                // No filled face has more than four edges: the paving hands back nothing and the
                // fill's faces stay as they are.
                if (pb == null)
                    return results;
                // Remove the topology of to-be-fused surface.
                m_deleteTopoCMD = new IwDeleteTopologyPMO(usedFaceSet);
                // The delete operation records the topology so undo can restore it, then the faces
                // are removed from the control mesh.
                m_deleteTopoCMD.ExecuteCommand(SubDExec.ControlMesh);
                SubDExec.ControlMesh.DeletePolyFaces(usedFaceSet);

                // usedFaceSet is reused to gather the paving's faces for the copy into the control
                // mesh.
                pb.GetPolyFaces(usedFaceSet);
                {
                    // Create the topology for the fused surface.
                    Dictionary<object, object> fusedIdObjectDictionary = new Dictionary<object, object>();

                    // Each copied face is recorded in fusedIdObjectDictionary under its paving
                    // face; sewing within the mesh tolerance then joins the copies to the
                    // surrounding mesh, and new topology gets IDs.
                    SubDExec.ControlMesh.CopyFacesFrom(pb, usedFaceSet, true, true, null, fusedIdObjectDictionary, true);


                    SubDExec.ControlMesh.Sew(SubDExec.ControlMesh.Tolerance, true, false, false, out int sewEdges, out int sewVertices);
                    SubDExec.ControlMesh.IDMappersAssignIDsToNewTopology();


                    m_newFaces = new IwTArray<IwPolyFace>();
                    foreach (IwPolyFace faceQuadded in usedFaceSet)
                    {
                        // The dictionary indexer throws if a paving face was not recorded; entries
                        // that are not faces are skipped by the as cast.
                        IwPolyFace new_face = fusedIdObjectDictionary[faceQuadded] as IwPolyFace;
                        if (new_face != null)
                        {
                            m_newFaces.Add(new_face);
                            newFaceSelection.Add(new_face);
                        }
                    }

                    IwTArray<IwPolyVertex> polyverts = new IwTArray<IwPolyVertex>();
                    foreach (IwPolyFace face in m_newFaces)
                    {
                        // Every vertex of the new faces is marked as constrained to the reference,
                        // so a vertex shared by several faces is set more than once.
                        face.GetPolyVertices(polyverts);
                        foreach (IwPolyVertex polyvert in polyverts)
                        {
                            polyvert.IsConstrainedToReference = true;
                        }
                    }
                    // pb is disposed only after its faces have been copied and mapped.
                    pb.Dispose();

                    results.NewSelection = newFaceSelection;
                }
            }
            else
            {
                // On this route the fill's undo face list is cleared, then refilled with the
                // UniqueIds of the merged requadized faces.
                m_fillLaminaLoopsCMD.MakeFacesUndoGet().Clear();
                if (m_fillLaminaLoopsCMD.newFaces.Size > 0)
                {
                    var newFaceSelection = new PolyFaceSelection(SubDExec);
                    foreach (IwPolyFace face in m_fillLaminaLoopsCMD.newFaces)
                    {
                        // Edges across each of the face's edges are saved before the face is
                        // deleted, so their alignment can be passed on afterwards.
                        IwTArray<IwPolyEdge> polyEdges = face.GetPolyEdges();
                        IwTArray<IwPolyEdge> radials = new IwTArray<IwPolyEdge>();
                        for (int i = 0; i < polyEdges.Size; i++)
                        {
                            IwPolyEdge polyEdge = polyEdges[i];
                            if (polyEdge.Radial != null)
                            {
                                radials.Add(polyEdge.Radial);
                            }
                        }
                        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                        faces.Add(face);

                        using (IwPolyBrep tookbrep = new IwPolyBrep(SubDExec.ControlMesh.Tolerance))
                        {
                            Dictionary<object, object> objectMapper = new Dictionary<object, object>();
                            Dictionary<object, object> objectMapper2 = new Dictionary<object, object>();
                            // The face is copied alone into a temporary brep, and a reference
                            // surface is built from the rings around it at ring 0; when no surface
                            // comes back the filled face stays as it is.
                            tookbrep.CopyFacesFrom(SubDExec.ControlMesh, faces, false, true, objectMapper, objectMapper2);

                            var tookbrepfaces = tookbrep.GetPolyFaces();
                            IwSurface surf = IwPolyBrep.CreateReferenceSurfaceFromRingsAroundFaces(faces, 0);

                            if (surf != null)
                            {
                                using (IwRequadizePMO req = new IwRequadizePMO(tookbrepfaces, surf))
                                {
                                    // Undo is disabled on the requadize, which runs on the
                                    // temporary brep rather than on the control mesh.
                                    req.UndoDisabled = true;
                                    req.ExecuteCommand(tookbrep);

                                    if (Triangulate)
                                    {
                                        int debugCount = 0;
                                        tookbrep.FixTriangulation(out debugCount);
                                    }

                                    // With no resulting face list the method returns at once with
                                    // no new selection, leaving this and any later filled faces
                                    // unrequadized.
                                    if (req.m_resultingFaces == null)
                                        return results;

                                    // The material is read before the face is deleted and then
                                    // applied to every resulting face, so the merged patch keeps
                                    // it.
                                    var material = face.MaterialID;
                                    // delete the original face as we will get a new one
                                    SubDExec.ControlMesh.DeletePolyFace(face);

                                    // merge the new brep into the original sub-d
                                    Dictionary<object, object> objectMapper1 = new Dictionary<object, object>();
                                    Dictionary<object, object> objectMapper3 = new Dictionary<object, object>();
                                    tookbrep.IDMappersClear();

                                    foreach (IwPolyFace brepFace in req.m_resultingFaces)
                                    {
                                        brepFace.MaterialID = material;
                                    }

                                    var brepfaces = tookbrep.GetPolyFaces();
                                    // All faces of the temporary brep are copied back, sewn in and
                                    // given IDs; objectMapper3 maps each brep face to its copy,
                                    // which is selected and recorded for undo.
                                    SubDExec.ControlMesh.CopyFacesFrom(tookbrep, brepfaces, false, true, objectMapper1, objectMapper3, true);

                                    SubDExec.ControlMesh.Sew(SubDExec.ControlMesh.Tolerance, true, false, false, out int _, out int _);
                                    SubDExec.ControlMesh.IDMappersAssignIDsToNewTopology();

                                    foreach (IwPolyFace brepface in brepfaces)
                                    {
                                        IwPolyFace face2 = objectMapper3[brepface] as IwPolyFace;
                                        newFaceSelection.Add(face2);
                                        // Add to touched faces
                                        m_fillLaminaLoopsCMD.MakeFacesUndoGet().Add(face2.UniqueId);
                                    }
                                }
                            }
                        }
                        // restore the align on adjoining edges to the new trisets
                        foreach (IwPolyEdge radial in radials)
                        {
                            // Each saved neighbouring edge passes its AlignmentPreference
                            // attribute to its current radial; neighbours with no radial or no
                            // such attribute are skipped.
                            var edge = radial.Radial;
                            if (edge != null)
                            {
                                var attribute = radial.FindAttribute(IwAttribute.Types.AlignmentPreference);
                                if (attribute != null)
                                {
                                    edge.AddAttribute(attribute);
                                }
                            }
                        }
                    }

                    results.NewSelection = newFaceSelection;
                }
            }

            return results;

        }

        public IwTArray<IwPolyFace> GetNewFaces()
        {
            // The fill command's faces are returned as a copy, except on the paving path, where the
            // paved patch faces are returned.
            if (m_fillLaminaLoopsCMD == null && m_deleteTopoCMD == null)
            {
                // With neither operation object this returns an empty array. The fill's faces are
                // returned when there was no paving delete, or when a paving delete lost its face
                // list on reload.
                return new IwTArray<IwPolyFace>();
            }
            else if (m_fillLaminaLoopsCMD != null && (m_deleteTopoCMD == null || m_newFaces == null))
            {
                return new IwTArray<IwPolyFace>(m_fillLaminaLoopsCMD.newFaces);
            }
            else if (m_deleteTopoCMD != null)
            {
                IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
                newFaces.Append(m_newFaces);
                return newFaces;
            }

            return null;
            
        }

        /// <summary>
        /// Undo the command
        /// </summary>
        /// <param name="change">Type of Undo Redo Action</param>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_deleteTopoCMD != null)
            {
                // The paving delete ran after the fill, so it is undone first, reversing the order
                // of execution.
                m_deleteTopoCMD.Undo(SubDExec.ControlMesh);
            }

            if (m_fillLaminaLoopsCMD != null)
            {
                m_fillLaminaLoopsCMD.Undo(SubDExec.ControlMesh);
            }
            return (GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
        }
                /// <summary>
        /// Returns the name of the command to be shown in the History Dialog.
        /// </summary>
        public override string GetName()
        {
            // Shown in the History Dialog for this command.
            return "Quad Fill";
        }
    }
}
