/*
 * Keeps an edge-level sub-object selection on a poly mesh. It maps unique IDs from the mesh's edge
 * ID mapper to edge objects, and treats an edge and its radial edge, which the code reads as the
 * same edge seen from the adjacent face, as one selectable unit. Add and Remove push both halves
 * through the base selection, while GetUniqueEdges folds each pair back to one half for callers.
 * GetSelectionTransform builds a placement frame from the selected edges and their faces and takes
 * its origin from the base selection center. The grow and shrink methods walk clockwise and
 * counter-clockwise neighbours to find which edges a grow or shrink step touches.
 */
using System.Collections.Generic;
using System.Linq;
using Teltazo.UnManagedEquivalents.Base;
using Teltazo.LicenseInterface;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Graphics;
using Teltazo.SolidsSharp.SubD.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [System.Serializable]
    public class PolyEdgeSelection : AbstractPolySelection
    {
        /// <summary>
        /// Passing TopologyType.Edges makes the base selection store edge IDs, which
        /// GetObjectFromID resolves through the edge mapper.
        /// </summary>
        public PolyEdgeSelection(SubDExecutive pExecutive, int maxUniqueId = 0) :
            base(pExecutive, TopologyType.Edges, maxUniqueId) 
        {
        }
        /// <summary>
        /// Regenerates the ID mappers when the edge mapper has not been built yet, so the maximum
        /// is always read from a live mapper. Invert uses this value as the upper bound of the IDs
        /// it walks.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            if (PolyBrep.EdgeIdMapper == null)
            {
                PolyBrep.IDMappersRegenerate();
            }
            return PolyBrep.EdgeIdMapper.GetMaxUniqueID();
        }

        /// <summary>
        /// Resolves a stored ID back to its edge through the mapper; the base selection uses this
        /// to turn IDs into objects.
        /// </summary>
        protected override IIdentifiable GetObjectFromID(int id)
        {
            return PolyBrep.IDMappersGetPolyEdge(id);
        }

        public void GetSelectedEdges(IwTArray<IwPolyEdge> selectedPolyEdges)
        {
            // Clears the caller's array first, so repeated calls replace its contents rather than
            // appending to them.
            selectedPolyEdges.ReSet();
            foreach (IwPolyEdge polyEdge in this.GetSelected<IwPolyEdge>())
            {
                selectedPolyEdges.Add(polyEdge);
            }
        }
        public override bool IsSubObjectHidden(int id)
        {
            IwPolyEdge polyEdge = PolyBrep.IDMappersGetPolyEdge(id);
            // An ID that maps to no edge reports as not hidden; only an existing edge whose
            // IsVisible is false counts as hidden.
            return (polyEdge == null || polyEdge.IsVisible) ? false : true;
        }

        /// <summary>
        /// Gets the selected Edges
        /// </summary>
        /// <param name="onlyUseRadials">True if only one of the edges is relevant</param>
        /// <returns>The selected edges, only related to one (positively oriented) if onlyUseRadials is true</returns>
        public IwTArray<IwPolyEdge> GetSelectedEdges(bool onlyUseRadials = false)
        {
            IwTArray<IwPolyEdge> selectedEdges = null;
            if (!onlyUseRadials)
            {
                //Gets the selected edges as explicitly selected
                selectedEdges = this.GetSelected<IwPolyEdge>();
            }
            else
            {
                // GetUniqueEdges calls the no-argument overload, which takes the explicit branch,
                // so the two methods do not call each other in a loop.
                selectedEdges = GetUniqueEdges();
            }

            foreach (IwPolyEdge edge in selectedEdges)
            {
                IwPolyEdge radial = edge.Radial;
            }
            return selectedEdges;
        }

        /// <summary>
        /// Returns a list of selected PolyEdges using only one of their radials (to avoid duplications)
        /// </summary>
        /// <returns>a list of the explicitly selected edges without duplicate radials</returns>
        public IwTArray<IwPolyEdge> GetUniqueEdges()
        {
            // The explicit selection normally holds both halves of each edge, because Add inserts
            // the radial alongside the edge.
            IwTArray<IwPolyEdge> polyEdges = GetSelectedEdges();
            IwTArray<IwPolyEdge> noDups = new IwTArray<IwPolyEdge>();
            // The hash helper writes every accepted edge into noDups, so noDups is the result and
            // the helper only speeds up the membership checks.
            IwHashArray<IwPolyEdge> hashCheck = new IwHashArray<IwPolyEdge>(noDups, hashSize: 20);

            //Returns unique edges
            foreach (IwPolyEdge edge in polyEdges)
            {
                if (edge.Radial != null)
                {
                    // Worked case: if A and its radial A' are both selected, A is added because A'
                    // is not there yet, and when A' comes its radial A is already present, so A'
                    // is skipped. An edge whose radial is not selected is still kept.
                    if (!hashCheck.Contains(edge.Radial))
                    {
                        //Only add the edge that is contained in the selection
                        hashCheck.AddUnique(edge);
                    }
                }
                else
                {
                    hashCheck.AddUnique(edge);
                }
            }
            // The result is read from noDups, not from the hash helper.
            hashCheck.Dispose();
            return noDups;
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform,
            out int dimension, out IwVector3d dimensionVector)
        {
            // These defaults are overwritten by GetSelectionCenter when a frame is built; they
            // only survive the empty-selection return.
            dimension = 3; //3 indicates the dimension does not matter
            dimensionVector = new IwVector3d(1, 1, 1);

            IwVector3d normal = IwVector3d.Zero;
            IwVector3d laminalNormal = IwVector3d.Zero;
            IwTArray<IwPolyEdge> edges = GetSelectedEdges(onlyUseRadials: false);
            if (edges.Size == 0)
            {
                // An empty selection returns at once, without a center or axes.
                return new IwAxis2Placement(isNull: false);
            }
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            IwVector3d xVector;
            // Normals are gathered only for fewer than 100 edges; for larger selections both sums
            // stay zero and the fallbacks below use the first edge's CCW vector.
            if (edges.Size < 100)
            {
                foreach (IwPolyEdge edge in edges)
                {
                    IwPolyFace face = edge.PolyFace;
                    if (face != null)
                    {
                        IwVector3d faceNormal = nodeTransform.TransformVector(face.GetNormal());
                        normal += faceNormal;
                        // The list holds only each edge's own face normal, which the 20-degree
                        // test below compares with the summed normal.
                        normals.Add(faceNormal);
                        IwPolyEdge otherFace = edge.Radial;
                        if (otherFace != null && otherFace.PolyFace != null)
                        {
                            // The radial's face adds to the summed normal but not to the list, so
                            // a shared edge counts both faces toward the average direction.
                            normal += nodeTransform.TransformVector(otherFace.PolyFace.GetNormal());
                        }

                        if (edge.IsLamina())
                        {
                            // Lamina edges, which the code treats as open borders, add their CCW
                            // direction as the reference axis.
                            laminalNormal += nodeTransform.TransformVector(edge.CCWVector);
                        }
                    }
                }
            }

            // 1e-24 on the squared length means a length below 1e-12, treated as zero.
            if (laminalNormal.LengthSquared() < 1e-24)
            {
                laminalNormal = nodeTransform.TransformVector(edges[0].CCWVector);
            }

            if (normal.LengthSquared() < 1e-24)
            {
                normal = nodeTransform.TransformVector(edges[0].CCWVector);
            }
            else
            {
                // If any face normal lies more than 20 degrees from the sum, the frame falls back
                // to world Z. Example: two faces at right angles give a sum 45 degrees from each,
                // so UnitZ is used.
                foreach (IwVector3d normalOfFace in normals)
                {
                    if (normalOfFace.LengthSquared() >= 1e-24
                        && normalOfFace.AngleBetweenInDegrees(normal) > 20)
                    {
                        normal = IwVector3d.UnitZ;
                        break;
                    }
                }
            }

            normal.Unitize();
            // A single edge, or two edges that are each other's radial, count as one physical edge
            // and get a frame aligned with it.
            if (edges.Size == 1 || (edges.Size == 2 && edges[0].Radial == edges[1]))
            {
                IwVector3d edgeVector = nodeTransform.TransformVector(edges[0].CCWVector);
                if (edges.Size == 1 && edges[0].PolyFace != null)
                {
                    normal = edges[0].PolyFace.GetNormal();
                }

                if (edges.Size == 2)
                {
                    // For the pair, the normal is rebuilt as the sum of both face normals, so a
                    // null face on either side just drops out.
                    normal = new IwVector3d(0, 0, 0);
                    IwPolyFace polyFace1 = edges[0].PolyFace;
                    IwPolyFace polyFace2 = edges[1].PolyFace;
                    if (polyFace1 != null)
                    {
                        normal = polyFace1.GetNormal();
                    }

                    if (polyFace2 != null)
                    {
                        normal += polyFace2.GetNormal();
                    }
                }

                if (edgeVector.LengthSquared() > 1e-24)
                {
                    // The edge direction becomes the reference axis, so the frame's axis follows
                    // the edge.
                    laminalNormal = edgeVector;
                    normal = edgeVector * normal * edgeVector; // Gets rid of normal components
                }
            }

            if (normal.IsZeroVector())
            {
                normal.Set(0, 0, 1);
            }

            // Produces unit vectors from the normal with laminalNormal as reference; xVector and
            // the updated laminalNormal become the placement axes.
            normal.MakeUnitOrthoVectors(laminalNormal, out normal, out xVector, out laminalNormal);

            // GetSelectionCenter supplies the origin and also sets the dimension outputs.
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), 
                xVector, laminalNormal);
        }

        /// <summary>
        /// Removes a subobject using a unique ID
        /// </summary>
        /// <param name="index">The unique ID of the object using polyedge ID</param>
        public override void Remove(int index)
        {
            IwPolyEdge polyEdge = PolyBrep.IDMappersGetPolyEdge(index);
            if (polyEdge == null)
            {
                // An unknown ID throws here, whereas Add ignores it silently.
                throw new System.ArgumentException("Cannot find the edge of the given index");
            }
            //Remove the radial as well
            if (polyEdge.Radial != null)
            {
                // The radial is removed with the edge, so the two halves never stay split in the
                // selection.
                base.Remove(polyEdge.Radial.UniqueId);
            }
            base.Remove(index); 
        }
        public override void Add(int uniqueId, IwAxis2Placement? placement = null)
        {
            IwPolyEdge polyEdge = PolyBrep.IDMappersGetPolyEdge(uniqueId);
            if (polyEdge == null)
            {
                // Unknown IDs are ignored.
                return;
            }
            base.Add(uniqueId, placement);

            // The radial is added only when it has a positive unique ID.
            if (polyEdge.Radial != null && polyEdge.Radial.UniqueId > 0)
            {
                base.Add(polyEdge.Radial.UniqueId);

                // After the first pair goes in, the count is 2; if the first pick is manifold, the
                // second marker is cleared so the pair counts as one pick. At a count of 4,
                // meaning two pairs, this edge becomes the second pick.
                if(CurrentSelectionCount == 2 && FirstObjectSelected > 0 
                    && PolyBrep.IDMappersGetPolyEdge(FirstObjectSelected).IsManifold())
                {
                    SecondObjectSelected = -1;
                }
                if(CurrentSelectionCount == 4)
                {
                    SecondObjectSelected = uniqueId;
                }
            }
        }
        public override void Invert()
        {
            // The IDs are copied before Clear, because Clear empties the selection being read.
            HashSet<int> items = new HashSet<int>();
            foreach(var item in m_selectedIDs)
            {
                items.Add(item);
            }

            Clear();

            // IDs are taken to run from 1 to the mapper maximum; each ID not selected before is
            // added, and Add also pulls in its radial.
            for(int index =1; index <= GetMaxUniqueId(); index++)
            {
                if(!items.Contains(index))
                {
                    Add(index);
                }
            }

            // Both pick markers are reset, because the inverted set has no meaningful first or
            // second pick.
            FirstObjectSelected = -1;
            SecondObjectSelected = -1;

            GlobalFramework.UICallback.UpdateSubObjectSelectionWindowStatus();
        }

        public override void ToggleIndex(int uniqueId)
        {
            if(PolyBrep.IDMappersGetPolyEdge(uniqueId) == null)
            {
                // An ID with no edge raises an assertion message and leaves the selection
                // unchanged.
                IwAssert.Message("Can Not Find ID of given Edge");
                return;
            }
            base.ToggleIndex(uniqueId);
        }

        /// <summary>
        /// Object overload: it adds the radial and then the edge, without the positive-ID check or
        /// pick-marker handling that the ID overload does.
        /// </summary>
        public void Add(IwPolyEdge polyEdgeToAdd)
        {
            if (polyEdgeToAdd.Radial != null)
            {
                base.Add(polyEdgeToAdd.Radial);
            }
            base.Add(polyEdgeToAdd);
        }

        /// <summary>
        /// Gets the additional poly vertices that are not a part of the selection, but will be when a move is completed
        /// </summary>
        public override IwTArray<IwPolyVertex>  GetPolyVertices()
        {
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> selectedPolyEdges = GetSelectedEdges();
            // The dictionary serves as a set, so vertices come out once each, in first-seen order.
            // Example: edges (v1,v2) and (v2,v3) give v1, v2, v3.
            Dictionary<IwPolyVertex, IwPolyVertex> determineNoDups = new Dictionary<IwPolyVertex, IwPolyVertex>();
            foreach (IwPolyEdge edge in selectedPolyEdges)
            {
                if (edge != null)
                {
                    IwPolyVertex currentVertex = edge.StartVertex;
                    IwPolyVertex otherVertex = edge.EndVertex;
                    if (!determineNoDups.ContainsKey(currentVertex))
                    {
                        determineNoDups.Add(currentVertex, currentVertex);
                        polyVertices.Add(currentVertex);
                    }
                    if (otherVertex != null && !determineNoDups.ContainsKey(otherVertex))
                    {
                        determineNoDups.Add(otherVertex, otherVertex);
                        polyVertices.Add(otherVertex);
                    }
                }
            }
            return polyVertices;
        }

        public override IwTArray<IwPolyEdge> GetEdgesSurroundingSelection()
        {
            // For an edge selection, the edges that bound the selection are the selected edges
            // themselves.
            return GetSelectedEdges();
        }
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> polyToModify = new IwTArray<IIdentifiable>();
            //Probably faster to directory iterate through the explicit selection
            PolyEdgeSelection edgeSelection = this as PolyEdgeSelection;
            if (edgeSelection != null)
            {
                IwTArray<IwPolyEdge> seedEdges = edgeSelection.GetSelectedEdges();
                for (int i = 0; i < numberRings; i++)
                {
                    IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
                    // Each ring starts with the current seeds, so the selection only grows and
                    // earlier edges are never dropped.
                    newEdges.Append(seedEdges);
                    // Add explicit selection to this list to ignore them later on
                    IwHashArray<IwPolyEdge> hashArray = new IwHashArray<IwPolyEdge>(newEdges);

                    foreach (IwPolyEdge polyEdge in seedEdges)
                    {
                        // Each seed adds its clockwise and counter-clockwise neighbours plus their
                        // radials, keeping pairs whole as Add does.
                        IwPolyEdge prevPolyEdge = polyEdge.CWPolyEdge;
                        IwPolyEdge nextPolyEdge = polyEdge.CCWPolyEdge;

                        if (nextPolyEdge != null)
                        {
                            hashArray.AddUnique(nextPolyEdge);
                            if (nextPolyEdge.Radial != null)
                            {
                                hashArray.AddUnique(nextPolyEdge.Radial);
                            }
                        }
                        if (prevPolyEdge != null)
                        {
                            hashArray.AddUnique(prevPolyEdge);
                            if (prevPolyEdge.Radial != null)
                            {
                                hashArray.AddUnique(prevPolyEdge.Radial);
                            }
                        }
                    }
                    seedEdges.ReSet();
                    // The grown set becomes the seed set for the next ring; with numberRings 0 the
                    // original selection is returned unchanged.
                    seedEdges.Append(newEdges);
                }

                //Adds all existing high resolution edges
                foreach(var edge in seedEdges)
                {
                    polyToModify.Add(edge);
                }
            }
            return polyToModify;
        }
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> polyToModify = new IwTArray<IIdentifiable>();
            // Accepted edges are written into polyToModify through the hash helper, which stops a
            // border edge from being listed twice.
            IwHashArray<IIdentifiable> hashCheck = new IwHashArray<IIdentifiable>(polyToModify);
            Dictionary<IwPolyEdge, int> indexMap = new Dictionary<IwPolyEdge, int>();
            PolyEdgeSelection edgeSelection = this as PolyEdgeSelection;
            if (edgeSelection != null)
            {
                IwTArray<IwPolyEdge> edges = edgeSelection.GetSelectedEdges();
                foreach(IwPolyEdge current in edges)
                {
                    IwPolyEdge next = current.CWPolyEdge;
                    IwPolyEdge prev = current.CCWPolyEdge;

                    // A selected edge is listed when a neighbour on either side exists and is not
                    // selected, so it lies on the border of the selection. The same indexMap is
                    // passed to every containment lookup.
                    if (prev != null && !edges.DoesContainElement(prev, indexMap))
                    {
                        hashCheck.AddUnique(current);
                    }
                    if(next != null && !edges.DoesContainElement(next, indexMap))
                    {
                        hashCheck.AddUnique(current);
                    }
                }
                // If every selected edge lies on the border, the result is cleared, so a shrink
                // step never empties the whole selection.
                if(polyToModify.Size == edges.Size)
                {
                    polyToModify.ReSet();
                }
            }

            return polyToModify;
        }
    }
}
