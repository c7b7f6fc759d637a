/*
 * Specializes the base B-rep selection for faces by supplying face id lookups and face-based
 * answers to the shared selection queries. Every query starts from GetSelectedFaces, and vertices
 * and edges are collected through hash arrays that keep first-seen order without duplicates. The
 * center comes from a bounding box cached in base-class state, and the transform adds an
 * orientation taken from the averaged face normals. Grow expands through adjacent faces ring by
 * ring, while shrink and the boundary-edge query find where the selection meets unselected
 * topology.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.faceselection", 1)]
    public class FaceSelection : AbstractBrepSelection
    {
        public FaceSelection(BrepExecutive pExecutive) : base(pExecutive)
        {
        }

        public FaceSelection(RefExecutive pExecutive) : base(pExecutive)
        {
        }

        public override TopologyType SelectionType => TopologyType.Face;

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
            var iwFace = Brep.GetFaceFromID(id);
            // An id with no matching face reports not hidden; only an existing face whose
            // IsVisible is false counts as hidden.
            if (iwFace == null || iwFace.IsVisible)
            {
                return false;
            }

            return true;
        }


        public IwTArray<IwFace> GetSelectedFaces()
        {
            return GetSelected<IwFace>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension,
            out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            var assumedStartDirection = IwVector3d.Zero;
            var selectedFaces = GetSelectedFaces();
            if (selectedFaces.Size == 0)
            {
                // An empty selection returns the placement built with false and skips all normal
                // sampling.
                return new IwAxis2Placement(false);
            }

            var iwTArray = new IwTArray<IwVector3d>();
            foreach (var item in selectedFaces)
            {
                var surface = item.Surface;
                var extent = item.UVDomain;
                var dirUAtPoint = new IwVector3d();
                // Each face contributes one normal, taken at the middle of its UV domain and
                // transformed into node space, so a strongly curved face is represented only by
                // its mid-domain normal.
                surface.EvaluateNormal(extent.Evaluate(0.5, 0.5), true, true, out dirUAtPoint);
                dirUAtPoint = nodeTransform.TransformVector(dirUAtPoint);
                iwTArray.Add(dirUAtPoint);
                assumedStartDirection += dirUAtPoint;
            }

            // Normals that cancel, such as (0,0,1) and (0,0,-1), sum to nearly zero, so the
            // squared-length test against 1e-24 falls back to UnitZ instead of unitizing a zero
            // vector.
            if (assumedStartDirection.LengthSquared() < 1e-24)
            {
                assumedStartDirection = IwVector3d.UnitZ;
            }
            else
            {
                assumedStartDirection.Unitize();
            }

            // If any normal deviates more than 10 degrees from the average, the direction becomes
            // UnitZ. For example, normals (0,0,1) and (0,1,0) average to about (0,0.707,0.707),
            // each lies 45 degrees away, and UnitZ is used.
            foreach (var item2 in iwTArray)
            {
                if (item2.AngleBetweenInDegrees(assumedStartDirection) > 10.0)
                {
                    assumedStartDirection = IwVector3d.UnitZ;
                }
            }

            var arbitraryY = new IwVector3d();
            var arbitraryX = new IwVector3d();
            // MakeUnitOrthoVectors turns the chosen direction into two orthogonal unit axes, which
            // become the placement's axes around the selection center. GetSelectionCenter also
            // overwrites the dimension outputs set above.
            assumedStartDirection.MakeUnitOrthoVectors(null, out assumedStartDirection, out arbitraryY, out arbitraryX);
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector),
                arbitraryY, arbitraryX);
        }

        public override IwTArray<IwVertex> GetVerticesOfSelection()
        {
            var iwTArray = new IwTArray<IwVertex>();
            var toUse = new IwTArray<IwVertex>();
            var selectedFaces = GetSelectedFaces();
            // The hash array wraps iwTArray, so vertices shared by adjacent faces are appended to
            // the result only once.
            var hashArray = new IwHashArray<IwVertex>(iwTArray, 20);
            foreach (var item in selectedFaces)
            {
                if (item != null)
                {
                    item.GetVertices(toUse);
                    foreach (var item2 in toUse)
                    {
                        hashArray.AddUnique(item2);
                    }
                }
            }

            return iwTArray;
        }

        public override IwTArray<IwEdge> GetEdgesOfSelection()
        {
            var iwTArray = new IwTArray<IwEdge>();
            // Edges shared by two selected faces appear once in the result, in the order first
            // met.
            var hashArray = new IwHashArray<IwEdge>(iwTArray, 20);
            var selectedFaces = GetSelectedFaces();
            var iwTArray2 = new IwTArray<IwEdge>();
            foreach (var item in selectedFaces)
            {
                item.GetEdges(iwTArray2);
                foreach (var item2 in iwTArray2)
                {
                    hashArray.AddUnique(item2);
                }
            }

            return iwTArray;
        }

        /// <summary>
        /// After collecting unique edges, this orders them so each edge's end vertex is the next
        /// edge's start vertex, by swapping the first matching later edge into position i + 1.
        /// Only edges used once by the selected faces are kept; shared interior ones are dropped. When no follower is
        /// found the assertion fires and the slot is left as is.
        /// </summary>
        public override IwTArray<IwEdge> GetEdgesSurroundingSelection()
        {
            var iwTArray = new IwTArray<IwEdge>();
            var hashArray = new IwHashArray<IwEdge>(iwTArray, 20);
            var selectedFaces = GetSelectedFaces();
            var toUse = new IwTArray<IwEdge>();
            // The first pass counts how many times each edge is returned across the selected
            // faces. The second pass walks the faces again so that the kept edges stay in face
            // order before chaining.
            var edgeCounts = new Dictionary<IwEdge, int>();
            foreach (var item in selectedFaces)
            {
                item.GetEdges(toUse);
                foreach (var item2 in toUse)
                {
                    edgeCounts.TryGetValue(item2, out var count);
                    edgeCounts[item2] = count + 1;
                }
            }

            foreach (var item in selectedFaces)
            {
                item.GetEdges(toUse);
                foreach (var item2 in toUse)
                {
                    if (edgeCounts[item2] == 1)
                    {
                        hashArray.AddUnique(item2);
                    }
                }
            }

            // Example with unique edges a(v1→v2), b(v3→v4), c(v2→v3): at i=0 c matches a's end, so
            // c is swapped into slot 1, giving a,c,b; at i=1 b already follows c and is swapped
            // with itself.
            for (var i = 0; i < iwTArray.Size - 1; i++)
            {
                var iwEdge = iwTArray[i];
                var num = int.MaxValue;
                for (var j = i + 1; j < iwTArray.Size; j++)
                {
                    var endVertex = iwTArray[j];
                    if (iwEdge.EndVertex == endVertex.StartVertex)
                    {
                        num = j;
                        break;
                    }
                }

                if (num == int.MaxValue)
                {
                    IwAssert.Fails();
                }
                else
                {
                    var iwEdge2 = iwTArray[i + 1];
                    iwTArray[i + 1] = iwTArray[num];
                    iwTArray[num] = iwEdge2;
                }
            }

            return iwTArray;
        }

        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension,
            out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            // Dimension is fixed at 3 and its vector at (1,1,1); the center is the midpoint of the
            // cached local box, mapped into node space.
            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(0.5, 0.5, 0.5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            // This method never clears the flag, so a box computed once is returned until
            // something else resets it.
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            var selectedFaces = GetSelectedFaces();
            var iwExtent3d = new IwExtent3d();
            iwExtent3d.Init();
            foreach (var item in selectedFaces)
            {
                var extent = new IwExtent3d();
                // A fresh extent is created for each face before it is unioned into the running
                // box.
                item.CalculateBoundingBox(ref extent);
                iwExtent3d.Union(extent, ref iwExtent3d);
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = iwExtent3d;
            return iwExtent3d;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            var selectedFaces = this.GetSelectedFaces();
            // The hash array wraps selectedFaces, so faces added through it extend the very array
            // that the next ring iterates and that is finally returned. Each ring therefore
            // reaches one layer of adjacency further.
            var iwHashArray = new IwHashArray<IwFace>(selectedFaces, 20);
            var iwTArray = new IwTArray<IwFace>();
            for (var i = 0; i < numberRings; i++)
            {
                // toUse is rebuilt on each ring and holds the current faces plus their neighbors
                // before they are merged into selectedFaces.
                var toUse = new IwTArray<IIdentifiable>();
                var hashForTArrayHavingUniqueMembers = new IwHashArray<IIdentifiable>(toUse, 20);
                foreach (var item in selectedFaces)
                {
                    hashForTArrayHavingUniqueMembers.AddUnique(item);
                    // GetAdjacentFaces is called with true on each face, and its neighbors are
                    // gathered into iwTArray for the merge.
                    item.GetAdjacentFaces(true, iwTArray);
                    foreach (var item2 in iwTArray)
                    {
                        hashForTArrayHavingUniqueMembers.AddUnique(item2);
                    }
                }

                foreach (var item3 in toUse)
                {
                    if (item3 is IwFace item4)
                    {
                        iwHashArray.AddUnique(item4);
                    }
                }
            }

            var iwTArray2 = new IwTArray<IIdentifiable>();
            // The result is the grown face set, including the original faces, copied into an
            // IIdentifiable array.
            foreach (var item5 in selectedFaces)
            {
                iwTArray2.Add(item5);
            }

            return iwTArray2;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            var toUse = new IwTArray<IIdentifiable>();
            var hashForTArrayHavingUniqueMembers = new IwHashArray<IIdentifiable>(toUse, 20);
            var selectedFaces = this.GetSelectedFaces();
            // The same dictionary instance is passed to every DoesContainElement call in this
            // method.
            var facesMap = new Dictionary<IwFace, int>();
            var iwTArray = new IwTArray<IwFace>();
            foreach (var item in selectedFaces)
            {
                item.GetAdjacentFaces(true, iwTArray);
                foreach (var item2 in iwTArray)
                {
                    if (!selectedFaces.DoesContainElement(item2, facesMap))
                    {
                        // A selected face with at least one unselected neighbor lies on the
                        // selection boundary and is recorded once, and the break moves on to the
                        // next face.
                        hashForTArrayHavingUniqueMembers.AddUnique(item);
                        break;
                    }
                }
            }

            // If every selected face is on the boundary, for example a single face or a strip one
            // face wide, the list is cleared, so the shrink returns nothing.
            if (toUse.Size == selectedFaces.Size)
            {
                toUse.ReSet();
            }

            return toUse;
        }
    }
}
