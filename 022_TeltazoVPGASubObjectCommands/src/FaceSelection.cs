using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Topology;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// A selection of B-rep faces, held through the base class and read back as IwFace objects.
    /// </summary>
    [Serializable]
    public class FaceSelection : AbstractBrepSelection
    {
        internal FaceSelection(BrepExecutive pExecutive) : base(pExecutive, TopologyType.Faces)
        {
        }

        public override int GetMaxUniqueId()
        {
            return Brep.FaceIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Brep.GetFaceFromID(id);
        }

        public override bool IsSubObjectHidden(int id)
        {
            IwFace face = Brep.GetFaceFromID(id);

            if (face == null || face.IsVisible)
                return false;

            return true;
        }


        public IwTArray<IwFace> GetPolyFaces()
        {
            return GetSelected<IwFace>();
        }

        public void Add(IwPolyFace polyFaceToSelect)
        {
            base.Add(polyFaceToSelect);
        }

        /// <summary>
        /// The placement is centred on the bounding-box centre, with its axes taken from the
        /// averaged face normal, or from the z axis when the faces disagree.
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);

            IwVector3d normalDirection = IwVector3d.Zero;
            IwTArray<IwFace> faces = GetPolyFaces();
            if (faces.Size == 0)
                return new IwAxis2Placement(false);

            IwTArray<IwVector3d> faceNormals = new IwTArray<IwVector3d>();
            IwVector3d v = default(IwVector3d), w = default(IwVector3d);
            IwVector3d faceNormal = default(IwVector3d);

            // sum the normals at the middle of each face
            foreach (IwFace face in faces)
            {
                IwSurface surface = face.Surface;
                IwExtent2d uvDomain = face.UVDomain;
                surface.EvaluateNormal(uvDomain.Evaluate(.5, .5), true, true, ref faceNormal);
                faceNormal = nodeTransform.TransformVector(faceNormal);
                faceNormals.Add(faceNormal);
                normalDirection += faceNormal;
            }

            // A summed normal this short means the normals cancel out, as on opposite sides of a
            // box, so there is no direction to unitize and the z axis is used instead.
            if (normalDirection.LengthSquared() < 1e-24)
                normalDirection = IwVector3d.UnitZ;
            else
                normalDirection.Unitize();

            // fall back to the z axis when the face normals point too far apart
            foreach (IwVector3d normal in faceNormals)
            {
                // Every normal must lie within 10 degrees of the average. One face at 90 degrees
                // to the rest is enough to switch to the z axis.
                if (normal.AngleBetweenInDegrees(normalDirection) > 10)
                    normalDirection = IwVector3d.UnitZ;
            }

            // v and w are the two unit vectors orthogonal to the chosen normal and become the
            // placement's axes.
            normalDirection.MakeUnitOrthoVectors(null, ref normalDirection, ref v, ref w);

            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector),
                v, w);
        }

        /// <summary>
        /// A vertex shared by several selected faces is returned once. Null entries in the
        /// selection are skipped.
        /// </summary>
        public override IwTArray<IwVertex> GetVerticesOfSelection()
        {
            IwTArray<IwVertex> verticesArray = new IwTArray<IwVertex>();
            IwTArray<IwVertex> individualVerticesOfAFace = new IwTArray<IwVertex>();

            IwTArray<IwFace> polyFaces = GetPolyFaces();

            // The hash array writes into verticesArray, so the vertices added to it here are what
            // the method returns.
            IwHashArray<IwVertex> hashedVerticesArray = new IwHashArray<IwVertex>(verticesArray);

            // go through all poly face
            // get the vertices for each face
            // add it to the hash array of vertex (it exits already move along nothing to see here)
            foreach (IwFace polyFace in polyFaces)
            {
                if (polyFace != null)
                {
                    // The same buffer is reused for every face.
                    polyFace.GetVertices(individualVerticesOfAFace);
                    foreach (IwVertex vertex in individualVerticesOfAFace)
                    {
                        hashedVerticesArray.AddUnique(vertex);
                    }
                }
            }

            return verticesArray;
        }

        public override IwTArray<IwEdge> GetEdgesOfSelection()
        {
            IwTArray<IwEdge> edgesArray = new IwTArray<IwEdge>();

            // add all of the found edges without duplicates
            IwHashArray<IwEdge> hashedEdgesArray = new IwHashArray<IwEdge>(edgesArray);

            IwTArray<IwFace> polyFaces = GetPolyFaces();
            IwTArray<IwEdge> individualized_edges_of_a_face = new IwTArray<IwEdge>();
            foreach (IwFace polyFace in polyFaces)
            {
                polyFace.GetEdges(individualized_edges_of_a_face);
                foreach (IwEdge edge in individualized_edges_of_a_face)
                {
                    hashedEdgesArray.AddUnique(edge);
                }
            }

            return edgesArray;
        }

        /// <summary>
        /// All edges of the selected faces are gathered without duplicates and then reordered into
        /// a chain, where each edge begins at the vertex where the previous one ends.
        /// </summary>
        public override IwTArray<IwEdge> GetEdgesSurroundingSelection()
        {
            IwTArray<IwEdge> edgesArray = new IwTArray<IwEdge>();

            // added the none duplicted in this array
            IwHashArray<IwEdge> hashedEdgesArray = new IwHashArray<IwEdge>(edgesArray);


            IwTArray<IwFace> polyFaces = GetPolyFaces();
            // add all of the found edges
            IwTArray<IwEdge> individualized_edges_of_a_face = new IwTArray<IwEdge>();
            Dictionary<IwEdge, int> edgeUseCounts = new Dictionary<IwEdge, int>();
            foreach (var polyFaceElement in polyFaces)
            {
                polyFaceElement.GetEdges(individualized_edges_of_a_face);
                foreach (IwEdge edge in individualized_edges_of_a_face)
                {
                    int useCount;
                    edgeUseCounts.TryGetValue(edge, out useCount);
                    edgeUseCounts[edge] = useCount + 1;
                }
            }
            foreach (var polyFaceElement in polyFaces)
            {
                polyFaceElement.GetEdges(individualized_edges_of_a_face);
                foreach (IwEdge edge in individualized_edges_of_a_face)
                {
                    // an edge shared by two selected faces lies inside the selection
                    if (edgeUseCounts[edge] == 1)
                        hashedEdgesArray.AddUnique(edge);
                }
            }

            // order the edges so that each one starts where the previous one ends
            for (int edgeIndex = 0; edgeIndex < edgesArray.Size - 1; edgeIndex++)
            {
                IwEdge currentEdge = edgesArray[edgeIndex];
                int foundProperEdgeAtThisIndex = int.MaxValue;
                for (int nextEdgeIndex = edgeIndex + 1; nextEdgeIndex < edgesArray.Size; nextEdgeIndex++)
                {
                    IwEdge nextEdge = edgesArray[nextEdgeIndex];
                    // Vertices are matched by reference, not by position, so two coincident but
                    // distinct vertices do not link.
                    if (ReferenceEquals (currentEdge.EndVertex, nextEdge.StartVertex))
                    {
                        foundProperEdgeAtThisIndex = nextEdgeIndex;
                        break;
                    }
                }

                if (foundProperEdgeAtThisIndex == int.MaxValue)
                {
                    // possible edge is the end/start of an open surface so it is missing
                    // edges should be looked to see if there is a sense in them in a outer/inner loop
                    IwAssert.Fails();
                }
                else
                {
                    // switch
                    IwEdge originalInsertedEdge = edgesArray[edgeIndex + 1];
                    edgesArray[edgeIndex + 1] = edgesArray[foundProperEdgeAtThisIndex];
                    edgesArray[foundProperEdgeAtThisIndex] = originalInsertedEdge;
                }
            }

            return edgesArray;
        }

        /// <summary>
        /// The centre is the middle of the local bounding box mapped through the node transform,
        /// not an average of the face centres.
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(.5, .5, .5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            IwTArray<IwFace> faces = GetPolyFaces();
            IwExtent3d retExtents = new IwExtent3d();
            // The extent is started empty here so that the first union yields just the first
            // face's box.
            retExtents.Init();
            foreach (IwFace face in faces)
            {
                IwExtent3d faceExtents = new IwExtent3d();
                face.CalculateBoundingBox(ref faceExtents);
                faceExtents.Union(retExtents, out retExtents);
            }

            return retExtents;
        }

        /// <summary>
        /// numberRings controls how many times the adjacency loop runs, and maximumAngle is not
        /// read. The result holds only the faces that were already selected.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            FaceSelection currentSelection = this;

            if (currentSelection == null)
                return null;

            IwTArray<IwFace> currentFaces = currentSelection.GetPolyFaces();
            IwHashArray<IwFace> combinedFaceGroup = new IwHashArray<IwFace>(currentFaces);

            IwTArray<IwFace> adjacentFaces = new IwTArray<IwFace>();

            // Every ring reads the same currentFaces, so ring 2 sees the same neighbours as ring
            // 1.
            for (int ring = 0; ring < numberRings; ring++)
            {
                IwTArray<IIdentifiable> retArray = new IwTArray<IIdentifiable>();
                IwHashArray<IIdentifiable> hashedArray = new IwHashArray<IIdentifiable>(retArray); // makes this thing easy to get unique items out
                // gather all of the adjacent faces in a list
                foreach (IwFace face in currentFaces)
                {
                    // add the existing face to the hash 
                    hashedArray.AddUnique(face);

                    // get the adjacent faces
                    face.GetAdjacentFaces(true, adjacentFaces);

                    // add adjacent faces to hash
                    foreach (IwFace adjacentFace in adjacentFaces)
                    {
                        hashedArray.AddUnique(adjacentFace);
                    }
                }

                foreach (IwFace face in retArray)
                {
                    combinedFaceGroup.AddUnique(face as IwFace);
                }
            }

            IwTArray<IIdentifiable> retVal = new IwTArray<IIdentifiable>();
            foreach (IwFace face in currentFaces)
            {
                retVal.Add(face);
            }

            return retVal;
        }
        /// <summary>
        /// Returns the border faces of the selection, meaning any selected face with at least one
        /// neighbour outside it. These are the faces to drop when shrinking.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> retArray = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> hashedArray = new IwHashArray<IIdentifiable>(retArray); // makes this thing easy to get unique items out

            FaceSelection currentSelection = this;

            if (currentSelection != null)
            {
                IwTArray<IwFace> currentFaces = currentSelection.GetPolyFaces();
                Dictionary<IwFace, int> currentFacesMap = new Dictionary<IwFace, int>();
                IwTArray<IwFace> adjacentFaces = new IwTArray<IwFace>();
                // loop through all the faces
                // get the adjacent faces
                // find the adjecent faces in the current selection set
                // if the face is not in it add the face to the return set
                // create a map from the array of faces to the current faces
                // rip through the adjacent faces
                // if they don't exist in the current set
                // go through each of the faces, get there surrounding faces and see if the adjacent face ticks off as a face in the current face set
                // if not, add the current face to our return set, it is a border
                // if so, exit the loop
                foreach (var face in currentFaces)
                {
                    // find the adjacent faces
                    face.GetAdjacentFaces(true, adjacentFaces);
                    foreach (IwFace adjacentFace in adjacentFaces)
                    {
                        // currentFacesMap is filled by DoesContainElement and reused across calls
                        // as a lookup for the selected faces.
                        if (!currentFaces.DoesContainElement(adjacentFace, currentFacesMap))
                        {
                            // the face lies on the border of the selection
                            hashedArray.AddUnique(face);
                            // One outside neighbour is enough to mark the face as a border face,
                            // so the remaining neighbours are not checked.
                            break;
                        }
                    }
                }

                // When every face lies on the border, shrinking would clear the whole selection,
                // so nothing is returned instead.
                if (retArray.Size == currentFaces.Size)
                    retArray.ReSet();
            }

            return retArray;
        }
    }
}
