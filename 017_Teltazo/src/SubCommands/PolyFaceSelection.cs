/*
 * Face-mode selection on a poly mesh: faces are stored and looked up through the base selection by
 * their IDs in PolyBrep's face ID mapper, and every query starts from GetSelectedFaces. From that
 * list it derives deduplicated edges and vertices, the interior and boundary edges of the selected
 * region, a gizmo frame, and the face sets used to grow or shrink the selection.
 * GetSelectionTransform builds the frame's axes from face normals and the GetQuadFlow direction,
 * and takes its origin and dimension outputs from GetSelectionCenter.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Selection of IwPolyFace objects; the PersistedContract key and version identify its
    /// serialized form.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.polyfaceselection", 1)]
    public class PolyFaceSelection : AbstractPolySelection
    {
        public PolyFaceSelection(SubDExecutive pExecutive) : base(pExecutive)
        {
        }

        public override TopologyType SelectionType => TopologyType.Face;

        // IDS for subobject tool call
        public override int GetMaxUniqueId()
        {
            // Without a PolyBrep the ID range is empty (0); otherwise the mappers are rebuilt
            // lazily the first time the face mapper is missing.
            if (PolyBrep != null)
            {
                if (PolyBrep.FaceIdMapper == null)
                {
                    PolyBrep.IDMappersRegenerate();
                }
                return PolyBrep.FaceIdMapper.GetMaxUniqueID();
            }
            return 0;
        }

        public override bool IsSubObjectHidden(int id)
        {
            // An ID with no matching face is reported as not hidden, so only an existing,
            // invisible face counts as hidden.
            IwPolyFace polyFace = PolyBrep.IDMappersGetPolyFace(id);

            if (polyFace == null || polyFace.IsVisible)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return PolyBrep.IDMappersGetPolyFace(id);
        }

        public IwTArray<IwPolyFace> GetSelectedFaces()
        {
            return GetSelected<IwPolyFace>();
        }

        public void Add(IwPolyFace polyFaceToSelect)
        {
            // The cast makes the call resolve to the base Add(IIdentifiable); without it this
            // overload would call itself forever.
            Add(polyFaceToSelect as IIdentifiable);
        }

        /// <summary>
        /// The caller supplies edges as a scratch array that is refilled for each face. For a quad
        /// the flow runs from the midpoint of edge 0 to the midpoint of the opposite edge 2, in
        /// node space; for example, a unit quad whose edge 0 lies on y=0 and edge 2 on y=1 gives
        /// (0,1,0) before the transform. Other polygons use the first edge's direction from
        /// parameter 0 to 1, and a face without edges gives the zero vector.
        /// </summary>
        public IwVector3d GetQuadFlow(IwAxis2Placement nodePlacement, IwPolyFace polyFace, IwTArray<IwPolyEdge> edges)
        {
            polyFace.GetPolyEdges(edges);
            if (edges.Size == 4)
            {
                return nodePlacement.TransformPoint(edges[2].Evaluate(0.5)) - nodePlacement.TransformPoint(edges[0].Evaluate(0.5));
            }
            else if (edges.Size > 0)
            {
                return nodePlacement.TransformPoint(edges[0].Evaluate(1)) - nodePlacement.TransformPoint(edges[0].Evaluate(0));
            }
            else
            {
                return new IwVector3d(0, 0, 0);
            }
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // These defaults are overwritten by GetSelectionCenter in the return statement.
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            IwVector3d unitZ = IwVector3d.Zero;
            IwTArray<IwPolyFace> selectedFaces = GetSelectedFaces();
            if (selectedFaces.Size == 0)
            {
                // An empty selection yields the placement built with false, with no center
                // computed.
                return new IwAxis2Placement(false);
            }

            IwVector3d flowDirection = new IwVector3d(0, 0, 0);
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            IwVector3d xVec = default, yVec = default;

            // Selections of 100 faces or more skip accumulation, leaving unitZ and flowDirection
            // zero and normals empty, so the frame falls back to world Z with no flow hint.
            if (selectedFaces.Size < 100)
            {
                foreach (IwPolyFace polyFace in selectedFaces)
                {
                    IwVector3d normal = polyFace.GetNormal(true);
                    normal = nodeTransform.TransformVector(normal);
                    normals.Add(normal);
                    unitZ += normal;
                    flowDirection += GetQuadFlow(nodeTransform, polyFace, edges);
                }
            }

            // A squared length below 1e-24 means the normals cancelled out (for example two
            // opposite faces) or none were summed, so world Z is used.
            if (unitZ.LengthSquared() < 1e-24)
            {
                unitZ = IwVector3d.UnitZ;
            }
            else
            {
                unitZ.Unitize();
            }

            // If any normal lies more than 30 degrees from the average, the frame reverts to world
            // Z and drops the flow. Example: normals (0,0,1) and (1,0,0) average to about
            // (0.707,0,0.707), 45 degrees from each, so this branch triggers.
            foreach (IwVector3d normal in normals)
            {
                if (normal.AngleBetweenInDegrees(unitZ) > 30)
                {
                    unitZ = IwVector3d.UnitZ;
                    flowDirection = IwVector3d.Zero;
                    break;
                }
            }

            // The summed quad flow is passed as a reference direction when there is one; otherwise
            // null lets MakeUnitOrthoVectors pick the perpendicular axes itself.
            if (flowDirection.LengthSquared() > 0)
            {
                unitZ.MakeUnitOrthoVectors(flowDirection, out unitZ, out xVec, out yVec);
            }
            else
            {
                unitZ.MakeUnitOrthoVectors(null, out unitZ, out xVec, out yVec);
            }

            // The placement is defined by the center and the xVec/yVec pair; unitZ is not passed.
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), xVec, yVec);
        }

        /// <summary>
        /// Edges are collected per face in first-seen order, and the dictionary removes duplicates
        /// by edge object. An edge shared with another selected face is reached there through that
        /// face's own edge (its Radial), so it appears as a separate entry.
        /// </summary>
        public override IwTArray<IwPolyEdge> GetPolyEdges()
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdgesForFace = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> selectedFaces = GetSelectedFaces();

            Dictionary<IwPolyEdge, IwPolyEdge> edgesToAdd = new Dictionary<IwPolyEdge, IwPolyEdge>();
            foreach (IwPolyFace polyFace in selectedFaces)
            {
                // Null entries in the selection are skipped.
                if (polyFace != null)
                {
                    polyFace.GetPolyEdges(polyEdgesForFace);
                    foreach (IwPolyEdge polyEdge in polyEdgesForFace)
                    {
                        if (!edgesToAdd.ContainsKey(polyEdge))
                        {
                            edgesToAdd.Add(polyEdge, polyEdge);
                            edges.Add(polyEdge);
                        }
                    }
                }
            }
            return edges;
        }

        public override IwTArray<IwPolyVertex> GetPolyVertices()
        {
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> polyVerticesForFace = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyFace> selectedFaces = GetSelectedFaces();
            HashSet<IwPolyVertex> vertexHash = new HashSet<IwPolyVertex>();

            // Looping to Size over DataArray reads only the valid part of the backing array.
            int faceCount = selectedFaces.Size;
            IwPolyFace[] faces = selectedFaces.DataArray;
            for (int faceIndex = 0; faceIndex < faceCount; faceIndex++)
            {
                IwPolyFace polyFace = faces[faceIndex];
                if (polyFace != null)
                {
                    polyFace.GetPolyVertices(polyVerticesForFace);
                    int vertexCount = polyVerticesForFace.Size;
                    IwPolyVertex[] vertexArray = polyVerticesForFace.DataArray;
                    for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                    {
                        IwPolyVertex vertex = vertexArray[vertexIndex];
                        // A vertex shared by several selected faces is added once, at the position
                        // where it is first met.
                        if (!vertexHash.Contains(vertex))
                        {
                            vertexHash.Add(vertex);
                            polyVertices.Add(vertex);
                        }
                    }
                }
            }
            return polyVertices;
        }

        public override int GetNumberOfVertices()
        {
            // The count is taken from the fully built, deduplicated vertex list, so it costs a
            // full traversal.
            return GetPolyVertices().Size;
        }

        /// <summary>
        /// Returns edges interior to the selection: those whose radial partner belongs to another
        /// selected face. Each face contributes its own edge, so both sides of a shared edge end up
        /// in the result. Edges with no radial or no radial face are skipped.
        /// </summary>
        public IwTArray<IwPolyEdge> GetEdgesBetweenSelectedFaces()
        {
            IwTArray<IwPolyEdge> returnEdges = new IwTArray<IwPolyEdge>();
            // Wrapping returnEdges makes AddUnique write into that array, so returnEdges is the
            // result.
            var returnEdgesAsHash = new IwHashArray<IwPolyEdge>(returnEdges, 20);
            var selectedFacesHash = new Dictionary<IwPolyFace, int>();
            var selectedFaces = GetSelectedFaces();
            var polyEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyFace polyFace in selectedFaces)
            {
                polyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    IwPolyEdge radialEdge = polyEdge.Radial;
                    if (radialEdge != null &&
                        radialEdge.PolyFace != null &&
                        selectedFaces.DoesContainElement(radialEdge.PolyFace, selectedFacesHash))
                    {
                        returnEdgesAsHash.AddUnique(polyEdge);
                    }
                }
            }

            return returnEdges;
        }

        /// <summary>
        /// Returns the boundary of the selected region: edges whose neighbouring face exists but is
        /// not selected. Edges on an open mesh border, with no radial or no face, are left out.
        /// </summary>
        public override IwTArray<IwPolyEdge> GetEdgesSurroundingSelection()
        {
            IwTArray<IwPolyEdge> returnEdges = new IwTArray<IwPolyEdge>();
            var returnEdgesAsHash = new IwHashArray<IwPolyEdge>(returnEdges, 20);
            var selectedFacesHash = new Dictionary<IwPolyFace, int>();
            var selectedFaces = GetSelectedFaces();
            var polyEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyFace polyFace in selectedFaces)
            {
                polyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    IwPolyEdge radialEdge = polyEdge.Radial;
                    if (radialEdge != null &&
                        radialEdge.PolyFace != null &&
                        !selectedFaces.DoesContainElement(radialEdge.PolyFace, selectedFacesHash))
                    {
                        returnEdgesAsHash.AddUnique(polyEdge);
                    }
                }
            }

            return returnEdges;
        }

        /// <summary>
        /// Grows outward ring by ring. allPolyFacesAdded holds every face already included, so a
        /// face never enters twice, and it is also passed to GetAdjacentPolyFaces. Each ring tests
        /// only the faces added by the previous ring. Example: one quad on a grid with numberRings
        /// 2 adds its neighbours first, then only their neighbours. With numberRings 0 the current
        /// selection is returned.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> topologyArray = new IwTArray<IIdentifiable>();

            PolyFaceSelection polyFaceSelection = this;
            if (polyFaceSelection != null)
            {
                IwTArray<IwPolyFace> allSelectedPolyFacesArray = polyFaceSelection.GetSelectedFaces();

                // build initial working set
                IwTArray<IwPolyFace> polyFacesBeingTested = new IwTArray<IwPolyFace>();
                // Seeding the set from the selection deduplicates the starting frontier and keeps
                // selected faces from being re-added as neighbours.
                HashSet<IwPolyFace> allPolyFacesAdded = new HashSet<IwPolyFace>();
                int count = allSelectedPolyFacesArray.Size;
                for (int i = 0; i < count; i++)
                {
                    IwPolyFace face = allSelectedPolyFacesArray[i];
                    if (!allPolyFacesAdded.Contains(face))
                    {
                        allPolyFacesAdded.Add(face);
                        polyFacesBeingTested.Add(face);
                    }
                }

                for (int i = 0; i < numberRings; i++)
                {
                    IwTArray<IwPolyFace> adjacentPolyFaces = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyFace> growPolyFacesArray = new IwTArray<IwPolyFace>(); //this array will hold new faces we add

                    //run through the selected faces and add them as we find them in polyFaces
                    int polyFacesBeingTestedCount = polyFacesBeingTested.Size;
                    for (int testIndex = 0; testIndex < polyFacesBeingTestedCount; testIndex++)
                    {
                        //grab faces adjacent
                        polyFacesBeingTested[testIndex].GetAdjacentPolyFaces(true, maximumAngle, adjacentPolyFaces, allPolyFacesAdded);

                        int adjacentPolyFaceCount = adjacentPolyFaces.Size;
                        //add any not listed
                        for (int adjIndex = 0; adjIndex < adjacentPolyFaceCount; adjIndex++)
                        {
                            IwPolyFace adjFace = adjacentPolyFaces[adjIndex];
                            if (!allPolyFacesAdded.Contains(adjFace))
                            {
                                allPolyFacesAdded.Add(adjFace);
                                growPolyFacesArray.Add(adjFace);
                            }
                        }
                    }
                    // New faces are appended to the selection list that becomes the result, and
                    // they replace the frontier for the next ring.
                    allSelectedPolyFacesArray.Append(growPolyFacesArray);
                    polyFacesBeingTested.ReSet();
                    polyFacesBeingTested.Append(growPolyFacesArray);
                }

                // fill in IIdentifiable array
                {
                    foreach (IwPolyFace face in allSelectedPolyFacesArray)
                    {
                        topologyArray.Add(face);
                    }
                }
            }

            return topologyArray;
        }

        // FACE mode and selection is multiple
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            // Collects the selected faces that touch at least one unselected neighbour, i.e. the
            // outer layer of the selection.
            IwTArray<IIdentifiable> returnArray = new IwTArray<IIdentifiable>();
            var returnArrayAsHash = new IwHashArray<IIdentifiable>(returnArray, 20);

            PolyFaceSelection faceSelection = this;
            if (faceSelection != null)
            {
                IwTArray<IwPolyFace> newFaceSelection = faceSelection.GetSelectedFaces();
                var faceHash = new Dictionary<IwPolyFace, int>();
                var adjacentFaces = new IwTArray<IwPolyFace>();
                foreach (IwPolyFace polyFace in newFaceSelection)
                {
                    polyFace.GetAdjacentPolyFaces(true, 0, adjacentFaces, null);
                    foreach (IwPolyFace adjacentFace in adjacentFaces)
                    {
                        // The break stops at the first outside neighbour, since one is enough to
                        // mark the face as outer.
                        if (!newFaceSelection.DoesContainElement(adjacentFace, faceHash))
                        {
                            returnArrayAsHash.AddUnique(polyFace);
                            break;
                        }
                    }
                }

                // check to see it is a no-op
                if (returnArray.Size == newFaceSelection.Size)
                {
                    // When every selected face is on the outer layer, an empty array is returned.
                    // Example: a selected 3x3 block returns its 8 outer faces, but a single row of
                    // 3 faces returns nothing.
                    returnArray.ReSet();
                }

            }
            return returnArray;
        }
    }
}
