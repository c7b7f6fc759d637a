/*
 * Builds and copies selections of sub-objects of a boundary-representation body held by a
 * BrepExecutive. Two static factories pick the concrete vertex, edge or face selection. One works
 * from a picked object and seeds the selection with its UniqueId; the other works from a
 * TopologyType and returns an empty selection. Copy goes through the type-based factory and then
 * transfers the selected ids and soft-selection settings, while subclasses supply the edge and
 * vertex queries.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public abstract class AbstractBrepSelection : AbstractTopologySelection
    {
        /// <summary>
        /// The cast yields null when the base executive is not a BrepExecutive, so Brep below
        /// depends on a BrepExecutive having been supplied.
        /// </summary>
        public BrepExecutive BrepExecutive { get { return AbsExecutive as BrepExecutive; } private set { AbsExecutive = value; } }

        public IwBrep Brep { get { return BrepExecutive.Brep; } }

        /// <summary>
        /// Tests vertex, then edge, then face; any other object trips IwAssert.Fails and the method
        /// returns null.
        /// </summary>
        public static AbstractBrepSelection CreateSelection(BrepExecutive executive, IIdentifiable subObjectSelected)
        {
            if (subObjectSelected as IwVertex != null)
            {
                AbstractBrepSelection abstractSelected = new VertexSelection(executive);
                abstractSelected.Add(subObjectSelected.UniqueId);
                return abstractSelected;
            }
            if (subObjectSelected as IwEdge != null)
            {
                AbstractBrepSelection abstractSelected = new EdgeSelection(executive);
                abstractSelected.Add(subObjectSelected.UniqueId);
                return abstractSelected;
            }
            IwFace face = subObjectSelected as IwFace;
            if (face != null)
            {
                AbstractBrepSelection abstractSelected = new FaceSelection(executive);
                abstractSelected.Add(face.UniqueId);
                return abstractSelected;
            }
            IwAssert.Fails();
            return null;
        }

        public abstract IwTArray<IwEdge> GetEdgesSurroundingSelection();

        /// <summary>
        /// Any type other than Edges or Vertices, Constraints included, yields a face selection.
        /// </summary>
        public static AbstractBrepSelection CreateSelection(BrepExecutive executive, TopologyType selectionType)
        {
            switch (selectionType)
            {
                case TopologyType.Edges:
                    return new EdgeSelection(executive);

                case TopologyType.Faces:
                    return new FaceSelection(executive);

                case TopologyType.Vertices:
                    return new VertexSelection(executive);
                default:
                    return new FaceSelection(executive);
            }
        }

        public abstract IwTArray<IwVertex> GetVerticesOfSelection();

        public abstract IwTArray<IwEdge> GetEdgesOfSelection();

        protected AbstractBrepSelection(AbstractExecutive pExecutive, TopologyType selectionType)
            : base(pExecutive, selectionType, 0)
        { }

        protected AbstractBrepSelection(AbstractExecutive pExecutive, TopologyType selectionType, params int[] indices)
            : base(pExecutive, selectionType, indices)
        { }

        public AbstractBrepSelection Copy()
        {
            // The copy shares the executive but gets its own HashSet, so later edits to either
            // selection's ids do not reach the other.
            var copy = CreateSelection(BrepExecutive, SelectionType);
            copy.SoftSelectionEnabled = SoftSelectionEnabled;
            copy.SoftSelectionRings = SoftSelectionRings;
            copy.Selection = new HashSet<int>(Selection);
            return copy;
        }
    }
}
