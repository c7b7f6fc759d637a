/*
 * Builds the screen-space edge graphics for meshes, poly-breps, breps and sketches, and indexes
 * those edges for picking. The abstract SetAttributes and geometry overloads are left to the
 * renderer-specific subclass that CreateInFactory returns. The Mapper links control edge and face
 * IDs to mesh IDs in both directions. BuildTree reads Points as consecutive start/end pairs and
 * puts each live, non-mirror edge into a spatial tree inside a fresh SolverCacheBase.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using System.Linq;
using VPGAApp;

namespace Teltazo.VPGATopLevelObjects
{
    public abstract class AbsScreenSpaceEdgeGCM : AbsScreenSpaceMesh
    {
        public IwTArray<IwEdgeType> EdgeTypes { get; protected set; }
        public IwTArray<float> Scales { get; protected set; }
        public bool ShadingEnabled { get; protected set; }
        public int NumCylinders { get; protected set; } // For edge cylinders
        
        public abstract void SetAttributes(IwMesh mesh, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges, bool objectSelected, bool objectHovered, bool objectIsBeingEdited, bool hasBrepConstraint);
        public abstract void SetAttributes(IwPolyBrep polyBrep, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges, bool objectSelected, bool objectHovered, bool objectIsBeingEdited, bool hasBrepConstraint);
        public abstract void SetAttributes(IwBrep brep, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges, bool objectSelected, bool objectHovered, bool objectIsBeingEdited);
        public abstract void SetAttributes(IwSketch sketch, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges, bool objectSelected, bool objectHovered, bool objectIsBeingEdited);        
        public abstract void Add3DVector(IwVector3d startPnt, IwVector3d direction, double bodyLength, double bodyRadius, double tipLength, double tipRadius);
        public abstract void AddCylinder(IwVector3d startPnt, IwVector3d direction, double bodyLength, double bodyRadius);
       
        #region Static Methods

        /// <summary>
        /// Gizmos take their pixel size from the gizmo radius and all other cache types from the
        /// edge thickness setting; a single material slot is reserved for the edges.
        /// </summary>
        public AbsScreenSpaceEdgeGCM(IwColor baseColor, GraphicsCacheObjType cacheType = GraphicsCacheObjType.Unknown, bool shadingEnabled = true) : base(baseColor, cacheType, true)
        {

            if (cacheType == GraphicsCacheObjType.Gizmo)
                SizeInPixelUnits = Global.PlatformSettings.GizmoRadius;
            else
                SizeInPixelUnits = Global.PlatformSettings.EdgeThicknessPixels;

            Scales = new IwTArray<float>();

            ShadingEnabled = shadingEnabled;

            EdgeTypes = new IwTArray<IwEdgeType>();

            Materials.SetSize(1);
        }
        /// <summary>
        /// The returned object is always the OpenGL implementation, whatever cacheType is passed.
        /// </summary>
        public static AbsScreenSpaceEdgeGCM CreateInFactory(IwColor baseColor, GraphicsCacheObjType cacheType = GraphicsCacheObjType.Unknown, bool shadingEnabled = true)
        {
            return new OglScreenSpaceEdgeGCM(baseColor, cacheType, shadingEnabled);
        }

        public virtual void SetAttributes(IwTArray<int> laminaEdges)
        {
        }

        /// <summary>
        /// Copies every mesh ID mapped to the control edge into a new array, so the caller can
        /// change it without touching the Mapper.
        /// </summary>
        public IwTArray<int> GetMeshIndicesOfPolyEdge(int iControlEdgeID)
        {
            IwTArray<int> rv = new IwTArray<int>();
            foreach(int iFacet in Mapper.GetCorrespondingMeshIDs(iControlEdgeID))
            {
                rv.Add(iFacet);
            }
            return rv;
        }
        public IEnumerable<int> GetMeshFacesOfPolyEdge(int iControlEdgeID)
        {
            IwTArray<int> rv = new IwTArray<int>();
            foreach (int iFacet in Mapper.GetCorrespondingMeshIDs(iControlEdgeID))
            {
                rv.Add(iFacet);
            }

            return rv;
        }

        public IEnumerable<int> GetMeshFacesOfPolyFace(int iControlFaceID)
        {
            // Faces are looked up under the negated control face ID, so face 3 is stored as key
            // -3. The SelectMany with a one-element range adds offset 0, so each mapped ID comes
            // out once and unchanged.
            return Mapper.GetCorrespondingMeshIDs(-iControlFaceID).SelectMany(platformID => Enumerable.Range(0, 1), (platformID, i) => platformID + i);
        }

        /// <summary>
        /// Reverse lookup: from a mesh ID back to the control edge it came from.
        /// </summary>
        public int GetEdgeIDofMeshFace(int iMeshFace)
        {
            return Mapper.GetCorrespondingUniqueID(iMeshFace);
        }

        /// <summary>
        /// The base version ignores pointOnBothEnds and only regenerates the mesh; subclasses may
        /// draw real arrows.
        /// </summary>
        public virtual void DrawAsArrows(bool pointOnBothEnds = false)
        {
            this.GenerateMesh();
        }      

        #endregion

        /// <summary>
        /// Scales are cleared here because the base Clear does not own them.
        /// </summary>
        public override void Clear()
        {
            Scales.Clear();
            base.Clear();
        }

        public override void BuildTree(GraphicObject graphObj = null)
        {
            // An existing tree is disposed before rebuilding, so a rebuild never leaves two trees
            // alive.
            if (CacheTree != null)
            {
                CacheTree.Dispose();
                CacheTree = null;
            }

            int[] attributeArray = GetAttributes();
            // With no attributes, CacheTree stays null and m_forceTreeRebuild keeps its old value.
            if (attributeArray == null)
                return;

            CacheTree = new SolverCacheBase(this);
            CacheTree.attributes = attributeArray;
            IwExtent3d myBox = new IwExtent3d();
            myBox.Init();

            IwTArray<CacheEdgePrimitive> treeCacheArray = new IwTArray<CacheEdgePrimitive>();
            int numOfEdgeVertices = Points.Size;
            int numOfAttributes = attributeArray.Length;
            for (int i = 0; i < numOfEdgeVertices; i++)
            {
                // Points holds two vertices per edge, so vertices 4 and 5 both map to edge 2.
                int currentEdgeId = i / 2;
                // An attribute of int.MaxValue marks a deleted edge. Skipping it moves i by only
                // one, but the next, odd index gives the same edge ID and is skipped too, so the
                // loop resumes at the next edge's start vertex.
                if(currentEdgeId < numOfAttributes && attributeArray[currentEdgeId] == int.MaxValue)//this edge is deleted, escape
                    continue;

                // Edges from FirstMirrorId on are not added to the tree. As with deleted edges,
                // the odd index is skipped on the following pass.
                if (currentEdgeId < FirstMirrorId)
                {
                    CacheEdgePrimitive ctemp = null;
                    ctemp = new CacheEdgePrimitive(CacheTree, Points[i].GetVector3d(), Points[i + 1].GetVector3d(), currentEdgeId);
                    // Consumes the end vertex so the next pass starts at the next pair.
                    i++;
                    myBox.AddPoint3d(ctemp.Start);
                    myBox.AddPoint3d(ctemp.End);
                    treeCacheArray.Add(ctemp);
                }
            }

            // The padding is 5% of the box diagonal: a diagonal of 10 gives a threshold of 0.5,
            // and each edge box below grows by 0.005.
            double threshold = 0.05 * myBox.DiagonalVector.Length();
            myBox.ExpandAbsolute(threshold);

            CacheTree.tree = new IwTree<IwAObject>(myBox);

            for (int j = 0; j < treeCacheArray.Size; j++)
            {
                IwExtent3d eachEdgeBox = new IwExtent3d();
                treeCacheArray[j].CalculateBoundingBox(ref eachEdgeBox);
                eachEdgeBox.ExpandAbsolute(threshold / 100.0);
                CacheTree.tree.AddToSpatialTree(eachEdgeBox, treeCacheArray[j]);
            }
            // Cleared only after a tree was actually built.
            m_forceTreeRebuild = false;
        }
    }
}
