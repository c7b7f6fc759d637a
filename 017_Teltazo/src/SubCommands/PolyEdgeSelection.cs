using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Polygon = Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Subclass of IwPolySelection used to make it easier to work with a selection
    /// of POLY_EDGE
    /// </summary>
    [PersistedContract("psiw.subcommands.polyedgeselection", 1)]
    [Serializable]
    public class PolyEdgeSelection : AbstractPolySelection
    {
        /// <summary>
        /// Selection of half-edges. A paired half-edge is reached through Radial, and adding or
        /// removing one side also affects its partner.
        /// </summary>
        public PolyEdgeSelection(SubDExecutive pExecutive) : base(pExecutive) { }

        public override TopologyType SelectionType
        {
            get { return TopologyType.Edge; }
        }
        public override int GetMaxUniqueId()
        {
            //update the Id Mapper if needed
            if (PolyBrep.EdgeIdMapper == null)
            {
                //we need to generate the ids
                PolyBrep.IDMappersRegenerate();
            }

            return PolyBrep.EdgeIdMapper.GetMaxUniqueID();
        }
        protected override IIdentifiable GetObjectFromID(int id)
        {
            return PolyBrep.IDMappersGetPolyEdge(id);

        }

        /// <summary>
        /// Clears the caller's array first, so it ends up holding only the current selection.
        /// </summary>
        public void GetSelectedEdges(IwTArray<Polygon.IwPolyEdge> selectedPolyEdges)
        {
            selectedPolyEdges.ReSet();
            foreach (Polygon.IwPolyEdge polyEdge in GetSelected<Polygon.IwPolyEdge>())
            {
                selectedPolyEdges.Add(polyEdge);
            }
        }
        public override bool IsSubObjectHidden(int id)
        {
            IwPolyEdge polyEdge = PolyBrep.IDMappersGetPolyEdge(id);

            if (polyEdge == null || polyEdge.IsVisible)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Convenience function used to gather all selected edges.
        /// If onlyUseRadial = true, only one of every 2 coedges on a single edge 
        /// will be returned.
        /// Radial references will be forced as well
        /// </summary>
        public IwTArray<IwPolyEdge> GetSelectedEdges(bool onlyUseRadials = false)
        {
            IwTArray<IwPolyEdge> selectedEdges = null;
            if (!onlyUseRadials)
            {
                selectedEdges = GetSelected<IwPolyEdge>();
            }
            else
            {
                // Only one edge of each radial pair is kept, so each shared edge is returned once.
                selectedEdges = GetUniqueEdges();
            }

            //process the Radial pointer
            foreach (IwPolyEdge polyEdge in selectedEdges)
            {
                if (polyEdge.Radial != null)
                {

                }
            }

            return selectedEdges;
        }
        /// <summary>
        /// Fills the edgeArray with 1 and only 1 instance of each edge in the selection.
        /// this excludes half edges (storing only one of the pair)
        /// </summary>
        public IwTArray<Polygon.IwPolyEdge> GetUniqueEdges()
        {
            IwTArray<Polygon.IwPolyEdge> selectedEdges = GetSelectedEdges();
            IwTArray<Polygon.IwPolyEdge> uniqueEdges = new IwTArray<Polygon.IwPolyEdge>();
            IwHashArray<Polygon.IwPolyEdge> uniqueEdgeHash = new IwHashArray<Polygon.IwPolyEdge>(uniqueEdges, 20);

            foreach (Polygon.IwPolyEdge polyEdge in selectedEdges)
            {
                // An edge is skipped when its partner was already taken. Which side of a pair
                // survives depends on the selection order.
                if (polyEdge.Radial != null)
                {
                    if (!uniqueEdgeHash.Contains(polyEdge.Radial))
                    {
                        uniqueEdgeHash.AddUnique(polyEdge);
                    }
                }
                else
                {
                    uniqueEdgeHash.AddUnique(polyEdge);
                }
            }


            uniqueEdgeHash.Dispose();
            return uniqueEdges;
        }
        /// <summary>
        /// Frame for selected edges; the normal sum counts the faces on both sides of each edge,
        /// while only the first side's normal is used for the flatness test.
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            IwVector3d zAcum = IwVector3d.Zero;

            IwVector3d yAcum = IwVector3d.Zero;

            IwTArray<IwPolyEdge> polyEdges = GetSelectedEdges();
            if (polyEdges.Size == 0)
            {
                return new IwAxis2Placement(false);
            }

            double smallAngle = 20;

            //get the normals of the faces beside the edges
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            // Face normals are gathered only for fewer than 100 edges; larger selections go
            // straight to the fallbacks below.
            if (polyEdges.Size < 100)
            {
                foreach (Polygon.IwPolyEdge polyVertex in polyEdges)
                {
                    if (polyVertex != null)
                    {
                        Polygon.IwPolyFace polyFace = polyVertex.PolyFace;
                        if (polyFace != null)
                        {
                            IwVector3d normal = nodeTransform.TransformVector(polyFace.GetNormal());
                            zAcum += normal;
                            normals.Add(normal);

                            //add the radial, if it exists
                            IwPolyEdge radial = polyVertex.Radial;
                            if (radial != null && radial.PolyFace != null)
                            {
                                zAcum += nodeTransform.TransformVector(radial.PolyFace.GetNormal());
                            }

                            if (polyVertex.IsLamina())
                            {
                                // Border edges add their direction to Y so the handle lines up
                                // with an open border.
                                yAcum += nodeTransform.TransformVector(polyVertex.CCWVector);
                            }

                        }

                    }
                }
                foreach (IwVector3d normal in normals)
                {
                    //if this normal is significantly different from the average, then we have a much more complex
                    //selection and shouldn't be using the rotational frame, which is attempting to lock onto a 2D flat
                    //selection of vertices.
                    if (normal.LengthSquared() > 1e-24 && zAcum.LengthSquared() > 1e-24 && normal.AngleBetweenInDegrees(zAcum) > smallAngle)
                    {
                        zAcum = IwVector3d.UnitZ;
                        break;
                    }
                }
            }

            //set up our tranform
            if (yAcum.LengthSquared() < 1e-24)
            {
                // With no border direction, or a cancelled normal sum, the first edge's direction
                // stands in.
                yAcum = nodeTransform.TransformVector(polyEdges[0].CCWVector);
            }
            if (zAcum.LengthSquared() < 1e-24)
            {
                zAcum = nodeTransform.TransformVector(polyEdges[0].CCWVector);
            }
            else
            {
                foreach (IwVector3d normal in normals)
                {
                    //if this normal is significantly different from the average, then we have a much more complex
                    //selection and shouldn't be using the RotationFrame, which is attempting to lock onto a 2D flat
                    //selection of vertices.
                    if (normal.LengthSquared() >= 1e-24 && normal.AngleBetweenInDegrees(zAcum) > smallAngle)
                    {
                        zAcum = IwVector3d.UnitZ;
                        break;
                    }
                }
            }

            zAcum.Unitize();
            IwVector3d x = new IwVector3d();



            //edge or radial edges
            if (polyEdges.Size == 1 || polyEdges.Size == 2 && polyEdges[0].Radial == polyEdges[1])
            {
                IwVector3d axis = nodeTransform.TransformVector(polyEdges[0].CCWVector);
                if (polyEdges.Size == 1 && polyEdges[0].PolyFace != null)
                {
                    // This normal is passed through nodeTransform, like the normals used
                    // elsewhere in this method.
                    zAcum = nodeTransform.TransformVector(polyEdges[0].PolyFace.GetNormal());
                }
                if (polyEdges.Size == 2)
                {
                    zAcum = new IwVector3d(0, 0, 0);
                    IwPolyFace poly0 = polyEdges[0].PolyFace;
                    IwPolyFace poly1 = polyEdges[1].PolyFace;
                    if (poly0 != null)
                    {
                        zAcum = nodeTransform.TransformVector(poly0.GetNormal());
                    }
                    if (poly1 != null)
                    {
                        zAcum += nodeTransform.TransformVector(poly1.GetNormal());
                    }
                }


                if (axis.LengthSquared() > 1e-24)
                {
                    yAcum = axis;
                    // Axis × Z × axis removes the part of Z that lies along the edge direction.
                    zAcum = axis * zAcum * axis;
                }
            }
            if (zAcum.IsZeroVector())
            {
                zAcum.Set(0, 0, 1);
            }
            zAcum.MakeUnitOrthoVectors(yAcum, out zAcum, out x, out yAcum);

            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), x, yAcum);


        }
        /// <summary>
        /// Removes the radial partner first, so a pair is never left half selected. An unknown id
        /// throws instead of being ignored.
        /// </summary>
        public override void Remove(int index)
        {
            IwPolyEdge polyEdge = PolyBrep.IDMappersGetPolyEdge(index);
            if (polyEdge == null)
            {
                throw new ArgumentException("Cannot find the edge of the given index");
            }
            if (polyEdge.Radial != null)
            {
                base.Remove(polyEdge.Radial.UniqueId);
            }
            base.Remove(index);
        }
        /// <summary>
        /// Unknown ids are ignored. A partner is only added when its id is above zero.
        /// </summary>
        public override void Add(int uniqueId, IwAxis2Placement? placement = null)
        {
            IwPolyEdge edge = PolyBrep.IDMappersGetPolyEdge(uniqueId);
            if (edge == null)
            {
                return;
            }
            base.Add(uniqueId, placement);
            if (edge.Radial != null && edge.Radial.UniqueId > 0)
            {
                base.Add(edge.Radial.UniqueId);

                // This is a bit of a hack to trick parametric selection to work - should be built into the selection itself.
                if (CurrentSelectionCount == 2 && FirstObjectSelected > 0
                   && PolyBrep.IDMappersGetPolyEdge(FirstObjectSelected).IsManifold())
                {
                    SecondObjectSelected = -1;
                }
                if (CurrentSelectionCount == 4)
                {
                    SecondObjectSelected = uniqueId;
                }
            }
        }
        public override void Invert()
        {
            HashSet<int> selectionTable = new HashSet<int>();
            foreach (int id in Selection)
            {
                selectionTable.Add(id);
            }
            Clear();

            // Ids are treated as running from 1 to the maximum unique id. Add pulls in radial
            // partners, so a pair with only one side selected loses that side and gains the other.
            for (int i = 1; i <= GetMaxUniqueId(); i++)
            {
                if (!selectionTable.Contains(i))
                {
                    Add(i);
                }
            }

            FirstObjectSelected = -1;
            SecondObjectSelected = -1;


            //update our parametrics as well, since this is typically called from the TopParametricsWindow which
            //otherwise won't be notified, and our parametrics would be stale
            GlobalCore.UICallback.UpdateSubObjectSelectionWindowStatus();
        }

        public override void ToggleIndex(int uniqueId)
        {
            IwPolyEdge edge = PolyBrep.IDMappersGetPolyEdge(uniqueId);
            if (edge == null)
            {
                IwAssert.Message("Can Not Find ID of given Edge");
                return;
            }
            base.ToggleIndex(uniqueId);
        }

        /// <summary>
        /// The partner is added before the edge, matching the order of Remove.
        /// </summary>
        public void Add(IwPolyEdge polyEdgeToAdd)
        {
            if (polyEdgeToAdd.Radial != null)
            {
                base.Add(polyEdgeToAdd.Radial);
            }
            base.Add(polyEdgeToAdd);
        }

        public override IwTArray<Polygon.IwPolyVertex> GetPolyVertices()
        {
            var vertices = new IwTArray<Polygon.IwPolyVertex>();
            var addedTable = new Dictionary<Polygon.IwPolyVertex, Polygon.IwPolyVertex>();
            IwTArray<Polygon.IwPolyEdge> selectedEdges = GetSelectedEdges();
            foreach (Polygon.IwPolyEdge edge in selectedEdges)
            {
                if (edge != null)
                {
                    Polygon.IwPolyVertex startVertex = edge.StartVertex;
                    Polygon.IwPolyVertex endVertex = edge.EndVertex;
                    if (!addedTable.ContainsKey(startVertex))
                    {
                        addedTable.Add(startVertex, startVertex);
                        vertices.Add(startVertex);
                    }
                    // Start vertices are assumed non-null. End vertices are checked because an
                    // edge can lack one.
                    if (endVertex != null)
                    {
                        if (!addedTable.ContainsKey(endVertex))
                        {
                            addedTable.Add(endVertex, endVertex);
                            vertices.Add(endVertex);
                        }
                    }
                }
            }
            return vertices;
        }

        public override IwTArray<Polygon.IwPolyEdge> GetEdgesSurroundingSelection()
        {
            //all selected edges are basically the boundary of the selection space
            return GetSelectedEdges();
        }
        /// <summary>
        /// Each ring keeps the previous edges and adds the next and previous edges around each
        /// face, plus their radial partners, so the selection grows and stays paired. maximumAngle
        /// is not consulted.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> newTopology = new IwTArray<IIdentifiable>();

            PolyEdgeSelection parentEdgeTopologies = this;

            //run through all selected edges, and grab the edges surrounding it.
            //this should be iterated on a ringLimit, the selection gets processed n times.
            if (parentEdgeTopologies != null)
            {
                IwTArray<IwPolyEdge> ringSelection = parentEdgeTopologies.GetSelectedEdges();
                for (int ring = 0; ring < numberRings; ring++)
                {
                    //storage for the additional edges
                    IwTArray<IwPolyEdge> newRingSelection = new IwTArray<IwPolyEdge>();

                    //tracks if the edge being added is already in our list of new edges
                    newRingSelection.Append(ringSelection);
                    IwHashArray<IwPolyEdge> ringSelectionHash = new IwHashArray<IwPolyEdge>(newRingSelection, 20);

                    //get the neighbor edges that simply share a vertex
                    foreach (IwPolyEdge polyEdge in ringSelection)
                    {
                        IwPolyEdge ccwEdge = polyEdge.CCWPolyEdge;
                        IwPolyEdge cwEdge = polyEdge.CWPolyEdge;

                        if (ccwEdge != null)
                        {
                            ringSelectionHash.AddUnique(ccwEdge);
                            if (ccwEdge.Radial != null)
                            {
                                ringSelectionHash.AddUnique(ccwEdge.Radial);

                            }
                        }

                        if (cwEdge != null)
                        {
                            ringSelectionHash.AddUnique(cwEdge);
                            if (cwEdge.Radial != null)
                            {
                                ringSelectionHash.AddUnique(cwEdge.Radial);
                            }
                        }


                    }
                    //now we get to append the previousHandles with the NewEdgeHandles
                    ringSelection.ReSet();
                    ringSelection.Append(newRingSelection);



                }



                foreach (IwPolyEdge polyEdge in ringSelection)
                {
                    newTopology.Add(polyEdge);
                }

            }

            return newTopology;
        }
        /// <summary>
        /// An edge erodes when a neighbour before or after it around the face is unselected. The
        /// dictionary caches lookups for DoesContainElement.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> newTopology = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> topologyHash = new IwHashArray<IIdentifiable>(newTopology, 20);


            Dictionary<IwPolyEdge, int> previousEdgeDictionary = new Dictionary<IwPolyEdge, int>();

            PolyEdgeSelection parentEdgeTopologies = this;

            if (parentEdgeTopologies != null)
            {

                IwTArray<IwPolyEdge> parentSelection = parentEdgeTopologies.GetSelectedEdges();

                foreach (IwPolyEdge edge in parentSelection)
                {
                    //use the handle if available, that way if you've selected just one of the half pairs,
                    //then your selection is still confined just to it, rather than to both parts of the pair.
                    IwPolyEdge cwEdge = edge.CWPolyEdge;
                    IwPolyEdge ccwEdge = edge.CCWPolyEdge;
                    if (ccwEdge != null && !parentSelection.DoesContainElement(ccwEdge, previousEdgeDictionary))
                    {
                        //at least one edge with the other vertex not selected
                        //then we consider this an erodible selection
                        topologyHash.AddUnique(edge);
                    }
                    if (cwEdge != null && !parentSelection.DoesContainElement(cwEdge, previousEdgeDictionary))
                    {
                        //at least one edge with the other vertex not selected
                        //then we consider this an erodible selection
                        topologyHash.AddUnique(edge);
                    }
                }

                //if none were eroded just consider it selected all
                if (newTopology.Size == parentSelection.Size)
                {

                    newTopology.ReSet();

                }
            }

            return newTopology;
        }
    }
}
