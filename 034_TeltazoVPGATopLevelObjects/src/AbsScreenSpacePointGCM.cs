/*
 * Builds the screen-space vertex graphics for poly-breps, breps and sketches, and indexes the
 * points for picking. The abstract SetAttributes overloads are left to the renderer-specific
 * subclass that CreateInFactory returns, and the Mapper ties control vertex IDs to mesh IDs.
 * ComputeValences fills a per-vertex valence cache only once. BuildTree puts each non-mirror point
 * into a spatial tree, using the point's index as its ID.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGATopLevelObjects
{
    public abstract class AbsScreenSpacePointGCM : AbsScreenSpaceMesh
    {
        // This is for maintaining a dictionary of valences (of control vertices)
        // This is needed to efficiently compute valences of mesh vertices
        protected Dictionary<IwPolyVertex, int> m_vertexValences;
        protected bool m_anySelected = false; 
        protected bool m_anyHilightHovered;
        protected bool m_anyHovered;
        protected bool m_anyStandAlone;

        public abstract void SetAttributes(IwPolyBrep polyBrep, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool hasBrepConstraint, bool objectBeingEdited);
        public abstract void SetAttributes(IwBrep brep, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool objectBeingEdited);
        public abstract void SetAttributes(IwSketch sketch, HashSet<int> highlightedVerticesIDs, HashSet<int> hoveredVertices, bool objectBeingEdited);


        #region Static Methods

        public AbsScreenSpacePointGCM(IwColor baseColor, GraphicsCacheObjType cacheType) : base(baseColor, cacheType, true)
        {
        }

        /// <summary>
        /// The returned object is always the OpenGL implementation.
        /// </summary>
        public static AbsScreenSpacePointGCM CreateInFactory(IwColor baseColor, GraphicsCacheObjType cacheType)
        {
            return new OglScreenSpacePointGCM(baseColor, cacheType);
        }

        public int GetVertexIDofMeshFace(int iMeshFace)
        {
            return Mapper.GetCorrespondingUniqueID(iMeshFace);
        }

        /// <summary>
        /// Once the dictionary exists, later calls return at once, even for a different polyBrep,
        /// until the field is set back to null.
        /// </summary>
        protected void ComputeValences(IwPolyBrep polyBrep)
        {
            if (m_vertexValences != null)
            {
                //assume that valences have already been computed
                return;
            }

            IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>();
            polyBrep.GetPolyVertices(allVertices);
            // The dictionary is sized to the vertex count up front so filling it does not trigger
            // resizes.
            m_vertexValences = new Dictionary<IwPolyVertex, int>(allVertices.Size);
            foreach (var vertex in allVertices)
            {
                m_vertexValences[vertex] = vertex.ComputeValence();
            }
        }

        /// <summary>
        /// Clears the caller's array first, so it ends up holding only the mesh IDs for this
        /// vertex.
        /// </summary>
        public void GetMeshFacesOfPolyVertex(int iControlVertexID, IwTArray<int> meshFaces)
        {
            meshFaces.ReSet();
            foreach( int iFacet in Mapper.GetCorrespondingMeshIDs(iControlVertexID))
                meshFaces.Add(iFacet);
         
        }
        #endregion

        public override void BuildTree(GraphicObject graphObj = null)
        {
            // The old tree is disposed before a new cache is made.
            if (CacheTree != null)
            {
                CacheTree.Dispose();
                CacheTree = null;
            }

            CacheTree = new SolverCacheBase(this);

            // The new cache is kept even with no points, but its tree and attributes stay unset
            // and m_forceTreeRebuild is left unchanged.
            if (Points.Size == 0)
                return;
            IwExtent3d myBox = new IwExtent3d();
            int[] attributeArray = GetAttributes();

            IwTArray<CacheVertexPrimitive> treeCacheArray = new IwTArray<CacheVertexPrimitive>();

            for (int i = 0; i < Points.Size; i++)
            {
                // Points at or beyond FirstMirrorId are left out of the picking tree.
                if(i < FirstMirrorId)
                {
                    CacheVertexPrimitive ptTemp = new CacheVertexPrimitive(CacheTree, Points[i].GetVector3d(), i);
                    myBox.AddPoint3d(ptTemp.Point);
                    treeCacheArray.Add(ptTemp);
                }
            }
           
            // Unlike the edge version, a null attribute array does not stop the build here.
            CacheTree.attributes = attributeArray;

            // The padding is 5% of the diagonal: a diagonal of 20 gives 1.0, and each point box
            // grows by 0.01.
            double threshold = myBox.DiagonalVector.Length() * 0.05;
            myBox.ExpandAbsolute(threshold);

            CacheTree.tree = new IwTree<IwAObject>(myBox);
            for (int i = 0; i < treeCacheArray.Size; i++)
            {
                IwExtent3d extent = new IwExtent3d();
                treeCacheArray[i].CalculateBoundingBox(ref extent);
                extent.ExpandAbsolute(threshold / 100.0);
                CacheTree.tree.AddToSpatialTree(extent, treeCacheArray[i]);
            }
            m_forceTreeRebuild = false;
        }
    }
}
