/*
 * Carries one pick result from a ray or screen-space selection: the ray, the hit distance, the hit
 * node, and either cache indices or a raw sub-object. Each constructor fills every field. One form
 * takes cache and polygon indices; the other takes a ray parameter and a sub-object. Callers then
 * turn the raw data into model entities. ConvertUniqueID maps cacheType plus subCacheIndex to an
 * edge, vertex, face or sketch item. GetHitSubObject instead replaces a cache primitive held in
 * hitSubObject with the matching entity, only when first asked. Because this is a struct, methods
 * that rewrite fields change only the copy they are called on.
 */
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Microsoft.VisualBasic;
using System;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Serializable structure which holds information about selected geometry provided
    /// from IwModel.GlobalSelect().  This structure is only used within the Commands layer.
    /// </summary>
    [System.Serializable()]
    public struct SelectionHit
    {
        /// <summary>
        /// Closest point on object found to where ray was pointed.
        /// </summary>
        public IwVector3d closestPointOnObject;
        
        /// <summary>
        /// Screen coordinates of the pick; every constructor sets both to 0, so they carry other
        /// values only if a caller assigns them afterwards.
        /// </summary>
        public int screenX;
        public int screenY;

        /// <summary>
        /// Starting point of ray to pick the item in WORLD coordinates.
        /// </summary>
        public IwVector3d rayStart;

        /// <summary>
        /// Vector of ray to pick the item in WORLD coordinates.
        /// </summary>
        public IwVector3d rayVector;

        /// <summary>
        /// Parameter that scales rayvector to the intersection point with the hit object.
        /// </summary>
        public double rayHitParameter;
        public double curveHitParameter;
        /// <summary>
        /// True when the curve hit lies nearer the end of the hit edge than its start.
        /// </summary>
        public bool parameterIsEnd;



        /// <summary>
        /// The edge, vertex, face that was encountered along the ray.  Only used for sub-selections of SubD objects.
        /// </summary>
        public object closestHitSubObject;

        
        /// <summary>
        /// Used in distance comparisons to determine a final pick... screen space distance, world space distance, which ever.
        /// </summary>
        public double m_screenSpaceDistance;

        /// <summary>
        /// The parameterless and index constructors set MeshHit, and the ray constructor sets
        /// BrepHit.
        /// </summary>
        public SelectionHitType hitType;

        /// <summary>
        /// The index of the cache array found in cacher hit.
        /// </summary>
        public int cacheIndex;

        /// <summary>
        /// The sub-index of the cache array found in cacher hit.
        /// </summary>
        public int subCacheIndex;

        /// <summary>
        /// If not -1.  One of the "virtual" instances that where generated to rid of excessive instancing that an open solid may cause.
        /// If it's 0, that means it was the original part with it's symmetry placement, but not mirrored.
        /// If it's not 0, the part was mirrored.  The shader determines the opengl transformation to make work in "world" space
        /// and then the color of the part is determined from it's true xform and whether it's mirrored.
        /// TAKE DO WITH THIS INFORMATION WHAT YOU WILL!  By using it, you know that the xforms for graphics is broken up into internal
        /// parts here and you may need to understand that to work with it.
        /// </summary>
        public int instanceUsed;

        /// <summary>
        /// Node that is this hit.... subclass of AbsGeometricObject provided from the  QueryHits and QueryBounds virtual abstract functions.
        /// </summary>
        public AbsGeometricObject hitNode;


        /// <summary>
        /// Assembly path of the object that was hit.
        /// </summary>
        public AssemblyObjectPath InstancePath
        {
            // Built anew from hitNode on every read rather than stored; yields null when there is
            // no hit node.
            get
            {
                if (hitNode != null)
                {
                    return AssemblyObjectPath.FromNode(hitNode);
                }
                return null;
            }
        }

        /// <summary>
        /// Holds whatever the constructor was given: screenSpaceDistance for the index form,
        /// rayParameterAtHit for the ray form.
        /// </summary>
        public double ScreenSpaceDistance
        {
            get { return m_screenSpaceDistance; }
            set { m_screenSpaceDistance = value; }
        }

        /// <summary>
        /// Moves closestPointOnObject from a symmetry-generated instance back onto the source
        /// geometry. The value -1, which every constructor sets, means no virtual instance, so
        /// nothing changes. Only instance 0 is mirrored here; any other instance number leaves the
        /// point as it is.
        /// </summary>
        public void MoveClosestPointBackToOriginalObject()
        {
            if (instanceUsed == -1)
                return;
            if (instanceUsed == 0 )
            {
                AbsGeometricObject expectedInstanceNode = hitNode;
                if (expectedInstanceNode != null)
                {
                    // The scale (1, 1, -1) is assigned to the executive's symmetry placement
                    // before MirrorPoint uses that placement to produce the replacement point.
                    IwAxis2Placement placement =  expectedInstanceNode.AbsExecutive.SymmetryPlane;
                    IwVector3d scale = new IwVector3d(1.0, 1.0, -1.0);
                    placement.Scale = scale;
                    closestPointOnObject = placement.MirrorPoint(closestPointOnObject);
                }
            }
        }
        /// <summary>
        /// This method converts whatever owner and internal sub-object (like an IwEdge is used for a sub-D object... is must be converted back
        /// to represent the original SubD, Brep, or Mesh objects rather than the owner used in the stuff with solid faces that provides unified
        /// graphical drawing.
        /// </summary>
        public IIdentifiable ConvertUniqueID()
        {
            // Any exception raised by the lookups is caught, triggers an assert and returns null,
            // so callers must handle a null result.
            try
            {
                // A reference object is resolved to the object it references, so IDs are looked up
                // on the real geometry; a plain node is used directly.
                var reference = hitNode as VPGAReferenceObject;
                AbsGeometricObject expectedObject = reference != null
                    ? reference.ObjectBeingReferenced
                    : hitNode;

                var subdObject = expectedObject as VPGASubDObject;
                var brepObject = expectedObject as VPGABrepObject;
                var sketchObject = expectedObject as VPGASketchObject;
                var meshObject = expectedObject as VPGAMeshObject;
                // Sketch items are tried first. If cacheType is not a sketch type, control falls
                // through to the general switch, which looks only at mesh, brep and SubD objects.
                if (sketchObject != null)
                {
                    switch (this.cacheType)
                    {
                        case GraphicsCacheObjType.SketchEdges:
                            if (sketchObject != null)
                            {
                                return sketchObject.Sketch.GetEdgeFromID(this.subCacheIndex);
                            }
                            break;

                        case GraphicsCacheObjType.SketchVertices:
                            if( sketchObject != null )
                            {
                                var vert = sketchObject.Sketch.GetVertexFromID(this.subCacheIndex);
                                // A vertex hit also moves closestPointOnObject to the vertex
                                // position; since this is a value type, only this copy sees the
                                // new point.
                                this.closestPointOnObject = vert.Point;
                                return vert;
                            }
                            break;

                        case GraphicsCacheObjType.SketchConstraints:
                            if (sketchObject != null)
                            {
                                return sketchObject.Sketch.GetConstraintFromID(this.subCacheIndex);
                            }
                            break;

                        case GraphicsCacheObjType.SketchDimensions:
                            if (sketchObject != null)
                            {
                                return sketchObject.Sketch.GetDimensionFromID(this.subCacheIndex);
                            }
                            break;

                        case GraphicsCacheObjType.SketchPrimitives:
                            if (sketchObject != null)
                            {
                                return sketchObject.Sketch.GetPrimitiveFromID(this.subCacheIndex);
                            }
                            break;

                        case GraphicsCacheObjType.SketchFaces:
                            if (sketchObject != null)
                            {
                                return sketchObject.Sketch.GetFaceFromID(this.subCacheIndex);
                            }
                            break;
                    }
                }
                // Example: hitNode references a brep, cacheType is Edges and subCacheIndex is 7,
                // so the brep edge with ID 7 is returned. The same data on a SubD object goes
                // through the control mesh's ID mappers instead.
                switch (this.cacheType)
                {
                    case GraphicsCacheObjType.ReferenceFaces:
                        // ReferenceFaces reads only mesh faces and CrossHatch only brep faces; the
                        // null-conditional yields null when the object is of another kind.
                        return meshObject?.Mesh.GetFaceFromID(this.subCacheIndex);
                     
                    case GraphicsCacheObjType.CrossHatch:
                        return brepObject?.BrepExec.Brep.GetFaceFromID(this.subCacheIndex);

                    #region Edges
                    // SubD is checked before brep, so an object matching both casts resolves
                    // through the SubD control mesh.
                    case GraphicsCacheObjType.Edges:
                        if (subdObject != null)
                        {
                            return subdObject.SubDExec.ControlMesh.IDMappersGetPolyEdge(this.subCacheIndex);
                        }
                        if (brepObject != null)
                        {
                            return brepObject.BrepExec.Brep.GetEdgeFromID(this.subCacheIndex);
                        }
                        break;
                    #endregion Edges


                    #region  Vertices for Edges
                    case GraphicsCacheObjType.Points:
                        if (subdObject != null)
                        {
                            return subdObject.SubDExec.ControlMesh.IDMappersGetPolyVertex(this.subCacheIndex);
                        }
                        if (brepObject != null)
                        {
                            return brepObject.BrepExec.Brep.GetVertexFromID(this.subCacheIndex);
                        }
                        // Points is the only general case that also accepts mesh objects.
                        if (meshObject != null)
                        {
                            return meshObject.Mesh.GetVertexFromID(this.subCacheIndex);
                        }
                        break;
                    #endregion Vertices for Edges

                    #region Subd and Brep Faces
                    case GraphicsCacheObjType.Faces:
                        if (subdObject != null)
                        {
                            return subdObject.SubDExec.ControlMesh.IDMappersGetPolyFace(this.subCacheIndex);
                        }
                        // Faces also requires the brep executive and its brep to be present;
                        // otherwise the case breaks and null is returned.
                        if (brepObject?.BrepExec != null && brepObject.BrepExec.Brep != null)
                        {
                            return brepObject.BrepExec.Brep.GetFaceFromID(this.subCacheIndex);
                        }
                        break;
                   #endregion Subd and Brep Faces
                }
            }
            catch
            {
                IwAssert.Fails("Exception");
                return null;
            }
            // Reached when no case matched cacheType or the object kind a case needs was absent.
            return null;
        }



        /// <summary>
        /// Returns closestHitSubObject only when it is IIdentifiable, else null; unlike
        /// GetHitSubObject it never converts anything.
        /// </summary>
        public IIdentifiable GetClosestHitSubObject()
        {
            return closestHitSubObject as IIdentifiable;
        }

        /// <summary>
        /// When hitSubObject is not yet an IIdentifiable, it is converted in place first, so later
        /// calls on the same copy skip the conversion. If no match is found, the field keeps its
        /// old value and the cast yields null.
        /// </summary>
        public IIdentifiable GetHitSubObject()
        {
            if (hitSubObject is not IIdentifiable)
            {
                ConvertCacheToIIdentifiable();
            }
            return hitSubObject as IIdentifiable;
        }

        /// <summary>
        /// Only a cache primitive is converted; any other value, including null, is left as it is.
        /// The primitive's UniqueID is looked up on the hit object, with a reference resolved to
        /// its target. Owner kinds are tried in the order SubD, brep, sketch, mesh, construction
        /// plane, and a plane hit stores the plane itself.
        /// </summary>
        private void ConvertCacheToIIdentifiable()
        {
            switch (hitSubObject)
            {
                case SolidsSharp.Performance.CachePrimitive cachePrim:
                    {
                        var reference = hitNode as VPGAReferenceObject;
                        AbsGeometricObject expectedObject = reference != null
                            ? reference.ObjectBeingReferenced
                            : hitNode;

                        var subdObject = expectedObject as VPGASubDObject;
                        var brepObject = expectedObject as VPGABrepObject;
                        var sketchObject = expectedObject as VPGASketchObject;
                        var meshObject = expectedObject as VPGAMeshObject;
                        var planeObject = expectedObject as VPGAConstructionPlane;
                        switch (cachePrim)
                        {
                            case SolidsSharp.Performance.CacheVertexPrimitive cacheVert:
                                {
                                    if (subdObject != null)
                                    {
                                        hitSubObject = subdObject.SubDExec.ControlMesh.IDMappersGetPolyVertex(cacheVert.UniqueID);
                                    }
                                    else if (brepObject != null)
                                    {
                                        hitSubObject = brepObject.BrepExec.Brep.GetVertexFromID(cacheVert.UniqueID);
                                    }
                                    else if (sketchObject != null)
                                    {
                                        hitSubObject = sketchObject.SketchExec.Sketch.GetVertexFromID(cacheVert.UniqueID);
                                    }
                                    else if (meshObject != null)
                                    {
                                        hitSubObject = meshObject.Mesh.GetVertexFromID(cacheVert.UniqueID);
                                    }
                                    else if( planeObject != null)
                                    {
                                        hitSubObject = planeObject;
                                    }
                                    else
                                    {
                                        // No recognised owner kind: the assert fires and
                                        // hitSubObject keeps the cache primitive.
                                        IwAssert.Fails();
                                    }
                                    break;
                                }
                            // The guard keeps edge primitives on mesh objects out of this case,
                            // and no other case handles edges, so those stay as the raw cache
                            // primitive.
                            case SolidsSharp.Performance.CacheEdgePrimitive cacheEdge when meshObject is null:
                                {
                                    if (subdObject != null)
                                    {
                                        hitSubObject = subdObject.SubDExec.ControlMesh.IDMappersGetPolyEdge(cacheEdge.UniqueID);
                                    }
                                    else if (brepObject != null)
                                    {
                                        hitSubObject = brepObject.BrepExec.Brep.GetEdgeFromID(cacheEdge.UniqueID);
                                    }
                                    else if (sketchObject != null)
                                    {
                                        // For sketches, cacheType decides whether the edge ID
                                        // names an edge, a constraint or a dimension; with any
                                        // other cacheType, hitSubObject stays the cache primitive.
                                        if (cacheType == GraphicsCacheObjType.SketchEdges)
                                        {
                                            hitSubObject = sketchObject.SketchExec.Sketch.GetEdgeFromID(cacheEdge.UniqueID);
                                        }
                                        if (cacheType == GraphicsCacheObjType.SketchConstraints)
                                        {
                                            hitSubObject = sketchObject.SketchExec.Sketch.GetConstraintFromID(cacheEdge.UniqueID);
                                        }
                                        if (cacheType == GraphicsCacheObjType.SketchDimensions)
                                        {
                                            hitSubObject = sketchObject.SketchExec.Sketch.GetDimensionFromID(cacheEdge.UniqueID);
                                        }
                                    }
                                    else if (planeObject != null)
                                    {
                                        hitSubObject = planeObject;
                                    }
                                    else
                                    {
                                        IwAssert.Fails();
                                    }
                                    break;
                                }
                            case SolidsSharp.Performance.CacheFacePrimitive cacheFace:
                                {
                                    if (subdObject != null)
                                    {
                                        hitSubObject = subdObject.SubDExec.ControlMesh.IDMappersGetPolyFace(cacheFace.UniqueID);
                                    }
                                    else if (brepObject != null && brepObject.BrepExec != null)
                                    {
                                        hitSubObject = brepObject.BrepExec.Brep.GetFaceFromID(cacheFace.UniqueID);
                                    }
                                    else if (sketchObject != null)
                                    {
                                        hitSubObject = sketchObject.SketchExec.Sketch.GetFaceFromID(cacheFace.UniqueID);
                                    }
                                    else if (meshObject != null)
                                    {
                                        hitSubObject = meshObject.Mesh.GetFaceFromID(cacheFace.UniqueID);
                                    }
                                    else if (planeObject != null)
                                    {
                                        hitSubObject = planeObject;
                                    }
                                    else
                                    {
                                        IwAssert.Fails();
                                    }
                                    break;
                                }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns the stored point, which includes changes from
        /// MoveClosestPointBackToOriginalObject or a sketch-vertex ConvertUniqueID only if those
        /// ran on this same copy.
        /// </summary>
        public IwVector3d GetHitPoint()
        {
            return closestPointOnObject;
        }


        /// <summary>
        /// The edge, vertex, face that was encountered along the ray.  Only used for sub-selections of SubD objects.
        /// </summary>
        public object hitSubObject;

        /// <summary>
        /// Every constructor starts this as new IwAxis2Placement(false);
        /// MoveClosestPointBackToOriginalObject works on a local placement, not this field.
        /// </summary>
        public IwAxis2Placement placement;

        /// <summary>
        /// Selects the lookup branch in ConvertUniqueID and the sketch edge mapping in
        /// ConvertCacheToIIdentifiable; the default Unknown matches no case in ConvertUniqueID.
        /// </summary>
        public GraphicsCacheObjType cacheType;

        #region Constructors
        /// <summary>
        /// Resets every field, with instanceUsed set to -1 for no virtual instance.
        /// default(SelectionHit) and new array elements bypass this constructor, leaving
        /// instanceUsed at 0 and the reference fields null.
        /// </summary>
        public SelectionHit()
        {
            closestPointOnObject = new IwVector3d();
            screenX = 0;
            screenY = 0;
            rayStart = new IwVector3d();
            rayVector = new IwVector3d();
            rayHitParameter = 0.0;
            curveHitParameter = 0.0;
            closestHitSubObject = null;
            hitType = SelectionHitType.MeshHit;
            cacheIndex = 0;
            subCacheIndex = 0;
            instanceUsed = -1;
            hitNode = null;
            m_screenSpaceDistance = 0.0;
            hitSubObject = null;
            placement = new IwAxis2Placement(false);
            cacheType = GraphicsCacheObjType.Unknown;
        }

        /// <summary>
        /// Index form for cache hits: meshIndex goes to cacheIndex and polygonIndex to
        /// subCacheIndex, which ConvertUniqueID later resolves together with cacheTypeIn.
        /// </summary>
        public SelectionHit(int meshIndex, int polygonIndex, double screenSpaceDistance, AbsGeometricObject hitNode,
            GraphicsCacheObjType cacheTypeIn)
        {
            closestPointOnObject = new IwVector3d();
            screenX = 0;
            screenY = 0;
            rayStart = new IwVector3d();
            rayVector = new IwVector3d();
            rayHitParameter = 0.0;
            curveHitParameter = 0.0;
            closestHitSubObject = null;
            hitType = SelectionHitType.MeshHit;
            cacheIndex = meshIndex;
            subCacheIndex = polygonIndex;
            instanceUsed = -1;
            this.hitNode = hitNode;
            m_screenSpaceDistance = screenSpaceDistance;
            hitSubObject = null;
            placement = new IwAxis2Placement(false);
            cacheType = cacheTypeIn;
        }

        /// <summary>
        /// Ray form: the sub-object is kept raw for GetHitSubObject to resolve later. The ray
        /// parameter goes into m_screenSpaceDistance, while rayHitParameter stays 0.0 and
        /// subCacheIndex 0.
        /// </summary>
        public SelectionHit(IwVector3d rayStart, IwVector3d rayVector, double rayParameterAtHit, AbsGeometricObject hitNode, object hitSubObject,
            GraphicsCacheObjType cacheTypeIn = GraphicsCacheObjType.Unknown )
        {
            closestPointOnObject = new IwVector3d();
            screenX = 0;
            screenY = 0;
            rayHitParameter = 0.0;
            curveHitParameter = 0.0;
            closestHitSubObject = null;
            hitType = SelectionHitType.BrepHit;
            this.rayStart = rayStart;
            this.rayVector = rayVector;
            m_screenSpaceDistance = rayParameterAtHit;
            cacheIndex = 0;
            instanceUsed = -1;
            subCacheIndex = 0;
            this.hitNode = hitNode;
            this.hitSubObject = hitSubObject;
            placement = new IwAxis2Placement(false);
            cacheType = cacheTypeIn;
        }
        #endregion Constructors

        #region ToString
        public override string ToString()
        {
            // The end point is rayStart plus the stored distance times rayVector. For example,
            // start (0,0,0), vector (0,0,1) and distance 5 give (0,0,5).
            IwVector3d endPoint = (rayStart + (m_screenSpaceDistance * rayVector));
            // With no hit node, hitNode?.Name is null and the concatenation appends nothing for
            // it.
            string retStr = cacheType.ToString() + " " + m_screenSpaceDistance.ToString() + " St " + rayStart.ToString() + " Pnt " + endPoint.ToString() + " " + hitNode?.Name;
            return retStr;
        }

        #endregion ToString
    };

}
