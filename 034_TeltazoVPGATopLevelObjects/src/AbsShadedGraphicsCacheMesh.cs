/*
 * Shaded mesh caches are built here, and their triangles are indexed in a spatial tree for
 * lookups. The factory methods always produce an OglShadedGraphicsCacheMesh, and can optionally
 * fill it through GenerateMesh. BuildTree runs on a task but waits for it. It takes triangles
 * either from a VPGAMeshObject's own face indices or from a subclass's GetTriangles. It computes a
 * bounding box per face in parallel and inserts each box into CacheTree.tree. Topology ids are
 * turned into mesh face ids through Mapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Topology;
using Teltazo.VPGATopLevelObjects.API;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Utilities;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Subclasses supply the triangle data (indices, per-face attributes, vertices) that BuildTree
	/// indexes.
	/// </summary>
	public abstract class AbsShadedGraphicsCacheMesh : AbsGraphicsCacheMesh
    {
        #region Abstract Methods

        public abstract void SetAttributeArray(int[] attributes);

        public abstract void SetAttributes(GraphicObject go, object topLevelObj, IwTArray<MaterialInstance> materials, AbstractTopologySelection selection,
                                           bool allSelected,
                                           IwTArray<Int32> hoveredIDs, bool allHovered, bool hasBrepConstraint, bool objectBeingEdited,
                                           HashSet<int> idsToUpdate = null, IwTArray<Int32> secondarySelectionIDs = null);

        public abstract AbsShadedGraphicsCacheMesh JoinWith(AbsShadedGraphicsCacheMesh otherMesh);

        /// <summary>
        /// This will return a triangle array with specific attributes.
        /// </summary>
        /// <param name="indices">Indices of the triangles referrencing the vertices.</param>
        /// <param name="attributes">Custom face attributes for the triangle array.</param>
        /// <param name="vertices">Vertices of the triangle array.</param>
        /// <returns>True if the data is valid.</returns>
        public abstract Boolean GetTriangles(out IwTArray<int> indices, out int[] attributes, out IwVector3f[] vertices);

        /// <summary>
        /// This will return a triangle array with specific attributes.
        /// </summary>
        /// <param name="indices">Indices of the triangles referrencing the vertices.</param>
        /// <param name="attributes">Custom face attributes for the triangle array.</param>
        /// <param name="vertices">Vertices of the triangle array.</param>
        /// <param name="normals">Normals for the triangle array.</param>
        /// <returns>True if the data is valid.</returns>
        public abstract Boolean GetTriangles(out IwTArray<int> indices, out int[] attributes, out IwVector3f[] vertices, out IwVector3f[] normals);
        #endregion

        protected AbsShadedGraphicsCacheMesh(IwColor baseColor, GraphicsCacheObjType cacheType, bool visible = true)
            : base(baseColor, cacheType, visible)
        {
        }

        #region public Methods
        /// <summary>
        /// Collects the mesh ids of every sub-object into one set, so ids shared by several
        /// entities appear once; empty input gives an empty set.
        /// </summary>
        public HashSet<int> GetMeshFaces(IwTArray<IIdentifiable> subObjects)
        {
            var faceList = new HashSet<int>();
            foreach(var topologyEntity in subObjects)
            {
                foreach (var face in Mapper.GetCorrespondingMeshIDs(topologyEntity.UniqueId))
                    faceList.Add(face);
            }

            return faceList;
        }

        public static AbsShadedGraphicsCacheMesh CreateInFactory(IwColor color, GraphicsCacheObjType cacheType, bool visible = true)
        {
            // The first constructor argument is always passed as null here.
            return new OglShadedGraphicsCacheMesh(null, color, cacheType, visible);
        }

        public static AbsShadedGraphicsCacheMesh CreateInFactory(IwTArray<int> indices, IwTArray<IwVector3f> points, IwTArray<IwVector3f> optNormals, IwTArray<IwVector2f> optUVs, IwColor color, GraphicsCacheObjType cacheType, bool visible = true)
        {
            OglShadedGraphicsCacheMesh cacheMesh = new OglShadedGraphicsCacheMesh(null, color, cacheType, visible);
            // Mesh data is generated right away, so the returned cache already holds geometry.
            cacheMesh.GenerateMesh(points, optNormals, optUVs, indices);

            return cacheMesh;
        }

		/// <summary>
		/// This will return the mesh faces associated with the control id
		/// </summary>
		/// <param name="iControlID"> Unique id of a topology entity</param>
		/// <returns>An enumeration of component Ids</returns>
		public IEnumerable<int> GetMeshFaces(int iControlID)
		{
			return Mapper.GetCorrespondingMeshIDs(iControlID);
		}

		public virtual void GenerateMesh(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector2f> optUVs, IwTArray<int> indices, IwMatrix mirror = null)
		{
			// The base version only raises an assertion, so a type that is to build geometry has
			// to override it.
			IwAssert.Fails();
		}

		/// <summary>
		/// The default does nothing; subclasses may override it.
		/// </summary>
		public virtual void SetStandardAttributeVisible(bool isVisible)
		{
		}
		#endregion

		#region Protected Methods
		public override void BuildTree(GraphicObject graphObj = null)
        {
            // Any previous tree is disposed and cleared before the rebuild starts.
            if(CacheTree!=null)
            {
                CacheTree.Dispose();
                CacheTree = null;
            }

            // The work runs on a task, but Wait at the end blocks the caller, so BuildTree returns
            // only after the tree is built or abandoned. A return inside the lambda only ends the
            // task.
            var CreateTreeTask = Task.Factory.StartNew(() =>
            {

                CacheTree = new SolverCacheBase(this);
                IwTreeNode<IwAObject> root;
                IwExtent3d sBBox = new IwExtent3d();
                sBBox.Init();
                int[] attributes = null;
                IwVector3f[] vertexPoints = null;
                IwTArray<int> indices = null;
                if (graphObj is VPGAMeshObject)
                {
                    IwMesh mesh = (graphObj as VPGAMeshObject).Mesh;
                    // Attributes come from the cache itself, not from the mesh; if none exist, the
                    // task ends with CacheTree holding an empty SolverCacheBase.
                    attributes = GetAttributes();
                    if (attributes == null)
                        return;
                    //Not all mesh are wired in correct order!
                    var meshFaceIndices = (graphObj as VPGAMeshObject).Mesh.FaceVertexIndicies;
                    // The mesh's indices are used only if there are exactly three per attribute,
                    // one triangle per face; for example, 4 attributes need 12 indices. Otherwise
                    // indices stays null and GetTriangles is used below.
                    if (meshFaceIndices.Size == attributes.Length * 3)
                    {
                        indices = new IwTArray<int>();
                        indices.SetSize(meshFaceIndices.Size);
                        var iCount = meshFaceIndices.Size;
                        for (int i = 0; i < iCount; i++)
                            indices[i] = meshFaceIndices[i];

                        var vpts = mesh.VertexPoints;
                        vertexPoints = new IwVector3f[vpts.Size];
                        var cVerts = vpts.Size;
                        var vptsArr = vpts.DataArray;
                        for (int i = 0; i < cVerts; i++)
                            vertexPoints[i] = new IwVector3f(vptsArr[i]);
                    }
                    else
                    {
                        IwAssert.Message("******Non Triangular Mesh*********");
                    }
                }


                // GetTriangles is consulted only when the mesh path gave no indices, and it
                // overwrites attributes and vertexPoints. If it reports invalid data, the graphic
                // object is invalidated and asked to update its meshes, and no tree is built.
                if(indices==null && !GetTriangles(out indices, out attributes, out vertexPoints))
                {
                    if (graphObj != null)
                    {
                        graphObj.Invalidate(ValidationTypes.Geometry | ValidationTypes.CachedGeometry | ValidationTypes.Renderable);
                        graphObj.UpdateMeshes();
                    }
                    return;
                }

                // Valid data with null indices leaves the cache with no tree at all.
                if (indices == null)
                {
                    CacheTree = null;
                    return;
                }
                CacheTree.attributes = attributes;
                CacheTree.points = vertexPoints;

                // Without attributes, the points are kept but no spatial tree is created.
                if (attributes == null)
                    return;

                IwExtent3d[] faceBoxes = new IwExtent3d[attributes.Length];
                var faces = new IwTArray<CacheFacePrimitive>();
                faces.SetSize(attributes.Length);

                // nominal faces
                var indicesAr = indices.DataArray;
                var boxLock = new object();
                int count, cores = System.Environment.ProcessorCount;
                count = attributes.Length;
                // Faces are split into ranges of count / cores, with a minimum of 1; for example,
                // 1000 faces on 8 cores give ranges of 125. Each slot of faces and faceBoxes is
                // written by one iteration only, so only the shared box needs the lock.
                Parallel.ForEach(Partitioner.Create(0, count, Math.Max(1,count / cores)), range =>
                {
                    IwExtent3d localBox = new IwExtent3d();
                    localBox.Init();
                    for (int i = range.Item1, iEnd = range.Item2; i < iEnd; i++)
                    {
                        // Faces whose attribute is int.MaxValue get no primitive or box, and their
                        // slots stay unfilled.
                        if (vertexPoints == null || attributes[i] == int.MaxValue)
                            continue;
                        int aliasedIndex = i * 3;
                        int[] iIndices = new int[3];
                        for (int j = 0; j < 3; j++)
                        {
                            int index = indicesAr[aliasedIndex + j];
                            iIndices[j] = index;
                        }
                        var v0 = vertexPoints[iIndices[0]].GetVector3d();
                        var triMin = v0;
                        var v1 = vertexPoints[iIndices[1]].GetVector3d();
                        var v2 = vertexPoints[iIndices[2]].GetVector3d();

                        // Only the squared lengths of the two edges from v0 are compared. For
                        // example, v0=(0,0,0), v1=(3,0,0) and v2=(0,4,0) give 9 and 16, so maxDist
                        // is 16.
                        double maxDist = Math.Max((v0).DistanceBetweenSquared(v1), (v0).DistanceBetweenSquared(v2));


                        // This block lowers v0's components to the per-axis minimum of the three
                        // vertices, and the next raises triMin's to the per-axis maximum. The two
                        // then form the triangle's box.
                        if (v1.x < v0.x)
                            v0.x = v1.x;
                        if (v1.y < v0.y)
                            v0.y = v1.y;
                        if (v1.z < v0.z)
                            v0.z = v1.z;
                        if (v2.x < v0.x)
                            v0.x = v2.x;
                        if (v2.y < v0.y)
                            v0.y = v2.y;
                        if (v2.z < v0.z)
                            v0.z = v2.z;

                        if (v1.x > triMin.x)
                            triMin.x = v1.x;
                        if (v1.y > triMin.y)
                            triMin.y = v1.y;
                        if (v1.z > triMin.z)
                            triMin.z = v1.z;
                        if (v2.x > triMin.x)
                            triMin.x = v2.x;
                        if (v2.y > triMin.y)
                            triMin.y = v2.y;
                        if (v2.z > triMin.z)
                            triMin.z = v2.z;


                        var faceprim = new CacheFacePrimitive(CacheTree, iIndices, i, maxDist);

                        faces[i] = faceprim;

                        IwExtent3d box = new IwExtent3d(v0, triMin);
                        faceBoxes[i] = box;
                        localBox.AddExtent3d(box);
                    }
                    // Each range merges its local box once, so the lock is taken once per range
                    // rather than once per face.
                    lock (boxLock)
                        sBBox.AddExtent3d(localBox);
                });

                if (sBBox.DiagonalVector.Length() > 99999999 && vertexPoints.Length != 0)
                {
                    sBBox.AddPoint3d(vertexPoints[0].GetVector3d());
                    sBBox.AddPoint3d(vertexPoints[vertexPoints.Length - 1].GetVector3d());
                }


                // The box is grown by 10% of its diagonal; for example, a diagonal of 20 expands
                // it by 2. Triangles on the outer faces then stay inside the tree bounds.
                sBBox.ExpandAbsolute((sBBox.DiagonalVector.Length() * .10));

                CacheTree.tree = new IwTree<IwAObject>(sBBox);
                // Up to 30 elements are kept per tree node.
                CacheTree.tree.MaxElementsPerNode = 30;

                root = null;
                int fCount = faces.Size;
                var facArr = faces.DataArray;
                // Faces are inserted one by one on this thread, in index order, using the boxes
                // computed above.
                for (int i = 0; i < fCount; i++)
                {
                    CacheTree.tree.AddToSpatialTree(faceBoxes[i], facArr[i], IwNodeGeometryType.Triangle, ref root);
                }
                // The forced-rebuild flag is cleared only on this path, where a tree was actually
                // built.
                m_forceTreeRebuild = false;

            });

            CreateTreeTask.Wait();
		}

		#endregion
	}
}
