/*
 * Specializes the base B-rep selection for edges by supplying edge id lookups through
 * GetMaxUniqueId and GetObjectFromID, and edge-based answers to the shared selection queries.
 * Every query starts from GetSelectedEdges and builds its result from edge endpoints, edge curves
 * or edges adjacent at vertices. The local bounding box is cached in the base-class flag and
 * field, and both the center and the transform are read from that box.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.edgeselection", 1)]
    public class EdgeSelection : AbstractBrepSelection
    {
        public EdgeSelection(BrepExecutive pExecutive) : base(pExecutive)
        {
        }

        public EdgeSelection(RefExecutive pExecutive) : base(pExecutive)
        {
        }

        public override TopologyType SelectionType => TopologyType.Edge;

        public override int GetMaxUniqueId()
        {
            // The id range comes from the brep's edge id mapper, not from the number of selected
            // edges.
            return Brep.EdgeIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Brep.GetEdgeFromID(id);
        }

        public override bool IsSubObjectHidden(int id)
        {
            var iwEdge = Brep.GetEdgeFromID(id);
            // An id with no matching edge reports not hidden; only an existing edge whose
            // IsVisible is false counts as hidden.
            if (iwEdge == null || iwEdge.IsVisible)
            {
                return false;
            }

            return true;
        }

        public IwTArray<IwEdge> GetSelectedEdges()
        {
            return GetSelected<IwEdge>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension,
            out IwVector3d dimensionVector)
        {
            // Only the origin comes from the selection, as the bounding-box center; the out values
            // are filled by GetSelectionCenter, and no axis directions are derived from the edges.
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector));
        }

        public void Add(IwEdge polyEdgeToAdd)
        {
            base.Add(polyEdgeToAdd);
        }

        public override IwTArray<IwVertex> GetVerticesOfSelection()
        {
            var iwTArray = new IwTArray<IwVertex>();
            // The hash array wraps iwTArray, so AddUnique appends to the returned array while
            // skipping vertices already present; two edges that meet contribute their shared
            // vertex once.
            var hashArray = new IwHashArray<IwVertex>(iwTArray, 20);
            var selectedEdges = GetSelectedEdges();
            foreach (var item in selectedEdges)
            {
                if (item != null)
                {
                    var startVertex = item.StartVertex;
                    var endVertex = item.EndVertex;
                    hashArray.AddUnique(startVertex);
                    // A null end vertex is skipped. Selecting the three edges of an open chain
                    // v1-v2-v3-v4 yields four vertices in first-seen order.
                    if (endVertex != null)
                    {
                        hashArray.AddUnique(endVertex);
                    }
                }
            }

            return iwTArray;
        }

        /// <summary>
        /// For an edge selection, the edges of the selection and the edges surrounding it are both
        /// just the selected edges.
        /// </summary>
        public override IwTArray<IwEdge> GetEdgesOfSelection()
        {
            return GetSelectedEdges();
        }

        public override IwTArray<IwEdge> GetEdgesSurroundingSelection()
        {
            return GetSelectedEdges();
        }

        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension,
            out IwVector3d dimensionVector)
        {
            // Dimension and its vector are fixed at 3 and (1,1,1) whatever the edges are. The
            // center is the midpoint of the local box at parameters 0.5 on each axis, mapped into
            // node space by the transform.
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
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

            var selectedEdges = GetSelectedEdges();
            var iwExtent2d = new IwExtent3d();
            iwExtent2d.Init();
            var extent = new IwExtent3d();
            foreach (var item in selectedEdges)
            {
                // Each edge is bounded only over its own Interval of the curve, and the scratch
                // extent is reused per edge before being unioned into the running box.
                item.Curve.CalculateBoundingBox(item.Interval, ref extent);
                iwExtent2d.Union(extent, ref iwExtent2d);
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = iwExtent2d;
            return iwExtent2d;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            var toTest = new IwTArray<IwEdge>();
            var toTest2 = new IwTArray<IwEdge>();
            var toUse = new IwTArray<IIdentifiable>();
            var hashForTArrayHavingUniqueMembers = new IwHashArray<IIdentifiable>(toUse, 20);
            // The same dictionary instance is passed to every DoesContainElement call in this
            // method.
            var dictionary = new Dictionary<IwEdge, int>();
            var selectedEdges = this.GetSelectedEdges();
            for (var i = 0; i < numberRings; i++)
            {
                foreach (var item in selectedEdges)
                {
                    item.StartVertex.GetEdges(toTest);
                    item.EndVertex.GetEdges(toTest2);
                    toTest.Append(toTest2);
                    foreach (var item2 in toTest)
                    {
                        // A neighbor is any non-null edge at the start or end vertex that is not
                        // already selected, and the hash array keeps it once even when it is
                        // reached from both ends. For example, selecting b in the chain a-b-c
                        // yields a and c.
                        if (item2 != null && !selectedEdges.DoesContainElement(item2, dictionary))
                        {
                            hashForTArrayHavingUniqueMembers.AddUnique(item2);
                        }
                    }
                }
            }

            return toUse;
        }

        /// <summary>
        /// Collects the selected edges that touch an unselected edge at either vertex. When their
        /// count equals the selection size the result is emptied.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            var iwTArray = new IwTArray<IwEdge>();
            var toTest = new IwTArray<IwEdge>();
            var toUse = new IwTArray<IIdentifiable>();
            var hashForTArrayHavingUniqueMembers = new IwHashArray<IIdentifiable>(toUse, 20);
            var dictionary = new Dictionary<IwEdge, int>();
            var selectedEdges = this.GetSelectedEdges();
            foreach (var item in selectedEdges)
            {
                item.StartVertex.GetEdges(iwTArray);
                item.EndVertex.GetEdges(toTest);
                iwTArray.Append(toTest);
                foreach (var item2 in iwTArray)
                {
                    if (item2 != null && !selectedEdges.DoesContainElement(item2, dictionary))
                    {
                        // The selected edge itself is recorded, not its neighbor, and the break
                        // stops the scan at the first unselected neighbor.
                        hashForTArrayHavingUniqueMembers.AddUnique(item);
                        break;
                    }
                }
            }

            // Selecting only b in the chain a-b-c: b touches the unselected a, so toUse holds 1
            // entry, equal to the selection size, and is cleared.
            if (toUse.Size == selectedEdges.Size)
            {
                toUse.ReSet();
            }

            return toUse;
        }
    }
}
