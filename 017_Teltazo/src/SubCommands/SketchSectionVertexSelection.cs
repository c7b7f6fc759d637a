/*
 * Holds a selection of vertices on a sketch's section polygon, kept as integer IDs in the
 * inherited Selection and resolved through the vertex ID mapper of Sketch.SectionPoly.
 * GetSelectedObjects and GetObjectFromID turn those IDs into vertices, and GetSelectedVertices
 * gives the typed list that the geometric queries use. GetSelectionTransform puts its origin at
 * the point from GetSelectionCenter. That method handles one and two vertices directly; for any
 * other count it uses the midpoint of the box that GetSelectionLocalBoundingBox computes once and
 * caches in inherited fields. The sketch edge and vertex queries of the base selection return null
 * here.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Persistence.PersistedContract("psiw.subcommands.sketchsectionvertexselection", 1)]
    [Serializable]
    public class SketchSectionVertexSelection : AbstractSketchSelection
    {
        public SketchSectionVertexSelection(SketchExecutive pExecutive)
                : base(pExecutive)
        {
            // Intentionally empty.
        }

        public override TopologyType SelectionType
        {
            get
            {
                return TopologyType.SectionVertex;
            }
        }

        /// <summary>
        /// Returns null rather than an empty array, as GetVertices below also does, so callers must
        /// check for null before iterating.
        /// </summary>
        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            return null;
        }

        public override IwTArray<IwSketchVertex> GetVertices()
        {
            return null;
        }

        public override IwTArray<IIdentifiable> GetSelectedObjects()
        {
            IwTArray<IIdentifiable> objarray = new IwTArray<IIdentifiable>();
            // IDs that the section polygon's mapper no longer resolves are skipped, so the result
            // can be shorter than Selection.
            foreach (int id in Selection)
            {
                IIdentifiable tempobj = Sketch.SectionPoly.IDMappersGetPolyVertex(id);
                if (tempobj != null)
                {
                    objarray.Add(tempobj);
                }
            }
            return objarray;
        }

        /// <summary>
        /// The upper bound for IDs comes from the section polygon's vertex mapper, which matches
        /// the ID space that GetObjectFromID resolves against.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            return Sketch.SectionPoly.VertexIdMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return Sketch.SectionPoly.IDMappersGetPolyVertex(id);
        }

        /// <summary>
        /// Typed list of the selected section vertices, obtained through the inherited GetSelected.
        /// </summary>
        public IwTArray<IwPolyVertex> GetSelectedVertices()
        {
            return GetSelected<IwPolyVertex>();
        }

        /// <summary>
        /// An empty selection returns a placement built with false and leaves dimension at 3 and
        /// dimensionVector at (1,1,1); otherwise the axes come from a fixed normal and the origin
        /// from GetSelectionCenter.
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform( IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector )
        {
            dimension = 3;
            dimensionVector = new IwVector3d( 1.0, 1.0, 1.0 );

            IwVector3d unitNormal = IwVector3d.Zero; 

            int vertexSelcnt = this.GetSelectedVertices().Size;

            if (vertexSelcnt == 0)
            {
                return new IwAxis2Placement(false);
            }
            else
            {
                IwTArray<IwFace> faces = new IwTArray<IwFace>();
           
                // Traced: this vector's squared length is 0, which is below 1e-24, so the normal
                // always becomes (0,0,1) before the axes are built.
                unitNormal = new IwVector3d( 0.0, 0.0, 0.0 );
                if ( unitNormal.LengthSquared() < 1e-24 )
                {
                    unitNormal = new IwVector3d( 0.0, 0.0, 1.0 );
                }

                IwVector3d xAxis = default(IwVector3d), yAxis = default(IwVector3d);
                // Fills xAxis and yAxis from the normal; these two become the placement's in-plane
                // axes.
                unitNormal.MakeUnitOrthoVectors( null, out unitNormal, out xAxis, out yAxis );

                // GetSelectionCenter overwrites dimension and dimensionVector, so the values set
                // at the top of this method survive only in the empty case.
                return new IwAxis2Placement( this.GetSelectionCenter( nodeTransform, out dimension, out dimensionVector ), xAxis, yAxis );
            }
        }

        /// <summary>
        /// dimension reports the shape of the selection: 0 for a single vertex, 1 for a pair along
        /// dimensionVector, and 3 for any other count, with (1,1,1) as the vector.
        /// </summary>
        public override IwVector3d GetSelectionCenter( IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector )
        {
            dimension = 3;
            dimensionVector = new IwVector3d( 1.0, 1.0, 1.0 );

            IwTArray<IwPolyVertex> vrts = this.GetSelectedVertices();
            if ( vrts.Size == 1 )
            {
                dimension = 0;
                return nodeTransform.TransformPoint( vrts[0].Point );
            }
            // Example: transformed points (0,0,0) and (2,0,0) give the centre (1,0,0), and the
            // difference (2,0,0) is unitized to the dimensionVector (1,0,0).
            if ( vrts.Size == 2 )
            {
                dimension = 1;

                IwVector3d pos0 = vrts[0].Point;
                IwVector3d pos1 = vrts[1].Point;

                pos0 = nodeTransform.TransformPoint( pos0 );
                pos1 = nodeTransform.TransformPoint( pos1 );

                IwVector3d center = ( pos0 + pos1 ) / 2.0;

                dimensionVector = pos1 - pos0;
                dimensionVector.UnitizeIfNonZero();

                return center;
            }

            // For any other count, the midpoint of the local box (parameters 0.5, 0.5, 0.5) is
            // taken first and then transformed into node space.
            IwExtent3d localbbox = this.GetSelectionLocalBoundingBox();

            return nodeTransform.TransformPoint( localbbox.Evaluate( 0.5, 0.5, 0.5 ) );
        }
        
        /// <summary>
        /// After the first call sets BoundingBoxIsComputed, later calls return the stored box
        /// without scanning the vertices again.
        /// </summary>
        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            if (this.BoundingBoxIsComputed)
                return this.SelectionBoundingBox;

            IwTArray<IwPolyVertex> vrts = this.GetSelectedVertices();

            IwExtent3d retbox = new IwExtent3d();
            // Init comes before AddPoint3d so that the extent starts empty and grows to cover each
            // vertex point in local, untransformed coordinates.
            retbox.Init();
            foreach (IwPolyVertex v in vrts)
            {
                retbox.AddPoint3d( v.Point );
            }
            BoundingBoxIsComputed = true;
            SelectionBoundingBox = retbox;
            return retbox;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> retarray = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> retset = new IwHashArray<IIdentifiable>( retarray, 20 );

            Dictionary<IwSketchVertex, int> localSelectedComplex = new Dictionary<IwSketchVertex, int>();

            IwAssert.Fails();

            return retarray;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> retarray = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> retset = new IwHashArray<IIdentifiable>( retarray, 20 );

            Dictionary<IwSketchVertex, int> localSelectedComplex = new Dictionary<IwSketchVertex, int>();

            IwAssert.Fails();

            return retarray;
        }
    }
}
