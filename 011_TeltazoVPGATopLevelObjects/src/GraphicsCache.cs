/*
 * Holds the drawable caches for one geometric node, a list of primitive lists and a list of
 * meshes, and draws, ray-casts, picks and box-tests them using that node's visibility and hide
 * flags. The display type, set at construction, filters which kinds of cache get drawn. Meshes are
 * drawn shaded first, then the rest. When the node uses symmetry, every visible mesh is given
 * mirror instance matrices while the node's cull mode is temporarily swapped. Alongside, a locked
 * dictionary tracks per-slot subset geometry states, each numbered from one counter for the whole
 * cache, and Dispose empties and releases all of it.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects
{
    [System.CLSCompliant(false)]
    public class GraphicsCache : IDisposable
    {
        /// <summary>
        /// Guards both subsetGeometryStates and nextSubsetGeometryPartNumber, so looking up,
        /// creating and numbering a state happen as one step across threads.
        /// </summary>
        private readonly object subsetGeometryStateLock = new object();
        /// <summary>
        /// Ordinal comparison means slot keys match only on exact characters, with no culture or
        /// case folding.
        /// </summary>
        private readonly Dictionary<string, GraphicsSubsetGeometryState> subsetGeometryStates =
            new Dictionary<string, GraphicsSubsetGeometryState>(StringComparer.Ordinal);

        /// <summary>
        /// Starts at 1 and only ever increases. Dispose clears the dictionary but not this counter,
        /// so no two states created by one cache share a part number.
        /// </summary>
        private int nextSubsetGeometryPartNumber = 1;

        /// <summary>
        /// Returns the state for slotKey, creating it on first sight with the next part number,
        /// then records namePrefix and geometryFingerprint on it. For example, slots "A", "B", then
        /// "A" again yield part numbers 1, 2 and the same state numbered 1.
        /// </summary>
        public GraphicsSubsetGeometryState ObserveSubsetGeometry(
            string slotKey,
            string namePrefix,
            ulong geometryFingerprint)
        {
            // A null, empty or whitespace key throws here rather than creating a state under a
            // blank key.
            if (string.IsNullOrWhiteSpace(slotKey))
            {
                throw new ArgumentException(
                    "A tessellation subset slot key is required.",
                    nameof(slotKey));
            }

            lock (subsetGeometryStateLock)
            {
                // Create-and-add happens inside the lock, so two callers with the same new key
                // cannot both create a state or consume two part numbers.
                if (!subsetGeometryStates.TryGetValue(slotKey, out GraphicsSubsetGeometryState state))
                {
                    state = new GraphicsSubsetGeometryState(
                        slotKey,
                        nextSubsetGeometryPartNumber++);

                    subsetGeometryStates.Add(
                        slotKey,
                        state);
                }

                // Runs on both new and existing states and still under the lock, so concurrent
                // observations of one slot do not interleave.
                state.Observe(
                    namePrefix,
                    geometryFingerprint);

                return state;
            }
        }

        /// <summary>
        /// Read-only counterpart of ObserveSubsetGeometry: it never creates a state, and it returns
        /// null for a blank key or a key not yet observed.
        /// </summary>
        public GraphicsSubsetGeometryState GetSubsetGeometryState(string slotKey)
        {
            if (string.IsNullOrWhiteSpace(slotKey))
            {
                return null;
            }

            lock (subsetGeometryStateLock)
            {
                subsetGeometryStates.TryGetValue(
                    slotKey,
                    out GraphicsSubsetGeometryState state);

                return state;
            }
        }

        /// <summary>
        /// Defaults to drawing both curves and meshes; Draw reads it to skip primitive lists under
        /// MeshOnly and to filter meshes by kind.
        /// </summary>
        private GraphicsCacheDisplayType displayType = GraphicsCacheDisplayType.BothCurveAndMesh;
        public GraphicsCacheDisplayType DisplayType
        {
            get => displayType;
            set => displayType = value;
        }

        private GraphicsCachePickingType pickingType = GraphicsCachePickingType.BothCurveAndMesh;
        public GraphicsCachePickingType PickingType 
        {
            get => pickingType;
            set => pickingType = value;
        }

        /// <summary>
        /// Created lazily by AddPrimitiveList or GetPrimitiveList, so it stays null until a list is
        /// needed; every reader checks for null first.
        /// </summary>
        private IwTArray<GraphicsCachePrimitiveList> PrimitiveListCaches;
        /// <summary>
        /// Created in the constructor and set to null only by Dispose.
        /// </summary>
        public IwTArray<AbsGraphicsCacheMesh> MeshCaches { get; private set;}

        /// <summary>
        /// Delegates with BothCurveAndMesh for both display and picking, the same values as the
        /// field initialisers.
        /// </summary>
        public GraphicsCache() : this(GraphicsCacheDisplayType.BothCurveAndMesh,
            GraphicsCachePickingType.BothCurveAndMesh) { }

        public GraphicsCache(GraphicsCacheDisplayType displayType,
            GraphicsCachePickingType pickingType)
        {
            MeshCaches = new IwTArray<AbsGraphicsCacheMesh>();
            this.displayType = displayType;
            this.pickingType = pickingType;
        }

        private int currentIndex = 0;
        public int CurrentIndex
        {
            get => currentIndex;
            set => currentIndex = value;
        }
        /// <summary>
        /// Disposes every mesh and then empties the array, leaving the array itself in place for
        /// new meshes.
        /// </summary>
        public void ClearMeshes()
        {
            if (MeshCaches != null)
            {
                MeshCaches.DisposeContents();
                MeshCaches.ReSet();
            }
        }

        public int GetNumberPrimitiveLists()
        {
            // Reports 0 while the list array has not been created yet.
            return (PrimitiveListCaches != null) ? PrimitiveListCaches.Size : 0;
        }

        public void AddPrimitiveList(GraphicsCachePrimitiveList list)
        {
            if (PrimitiveListCaches == null)
                PrimitiveListCaches = new IwTArray<GraphicsCachePrimitiveList>();
            PrimitiveListCaches.Add(list);
        }

        /// <summary>
        /// With dispose false, the lists are only removed from the array and not disposed, so a
        /// caller still holding them can keep using them.
        /// </summary>
        public void ClearPrimitives(bool dispose = true)
        {
            if (PrimitiveListCaches != null)
            {
                if (dispose)
                    PrimitiveListCaches.DisposeContents();
                PrimitiveListCaches.ReSet();
            }
        }

        private bool disposed = false;
        /// <summary>
        /// The disposed flag makes a second call do nothing. Contents are disposed before their
        /// arrays, then the arrays are released and nulled, which makes Draw, RayFire and Pick skip
        /// those caches afterwards.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    ClearMeshes();
                    ClearPrimitives();
                    if (PrimitiveListCaches != null)
                    {
                        PrimitiveListCaches.Dispose();
                        PrimitiveListCaches = null;
                    }
                    if (MeshCaches != null)
                    {
                        MeshCaches.Dispose();
                        MeshCaches = null;
                    }

                    // Taken here because ObserveSubsetGeometry and GetSubsetGeometryState use the
                    // same dictionary under this lock.
                    lock (subsetGeometryStateLock)
                    {
                        subsetGeometryStates.Clear();
                    }
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Tells the runtime it need not run a finaliser for this object, since cleanup is
            // already done.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Draws with the node's world transform and returns early unless the node is both
        /// node-visible and animation-visible. Primitive lists are drawn first unless the display
        /// type is MeshOnly, then meshes in two passes, and then symmetry instances are set up.
        /// </summary>
        public void Draw(AbsGeometricObject graphicNode)
        {
            if (!graphicNode.IsNodeVisible) return;
            if (!graphicNode.IsAnimationVisible) return;

            if (PrimitiveListCaches != null &&
                displayType != 
                GraphicsCacheDisplayType.MeshOnly)
            {
                // Hidden lists are skipped. A Gizmo supplies its own WorldTransformMatrix through
                // a cast, and other nodes use the base one.
                foreach(GraphicsCachePrimitiveList list in PrimitiveListCaches)
                {
                    if (!list.Hidden)
                    {
                        if (graphicNode is Gizmo)
                        {
                            list.Draw((graphicNode as Gizmo).WorldTransformMatrix,graphicNode);
                        }
                        else
                        {
                            list.Draw(graphicNode.WorldTransformMatrix,graphicNode);
                        }
                    }
                }
            }

            // Meshes are walked twice so that every shaded mesh is drawn before any edge, point or
            // other non-shaded mesh.
            if (MeshCaches != null && MeshCaches.Size > 0)
            {
                foreach (AbsGraphicsCacheMesh mesh in MeshCaches)
                {
                    if (mesh is ShadedGraphicsCacheMesh && mesh.Visible)
                    {
                        // A mesh is drawn only if it passes every filter. CurveOnly drops shaded
                        // meshes and MeshOnly drops non-shaded ones. HideEdges drops screen-space
                        // edge meshes of type Edges or SketchEdges, HideVertices drops
                        // screen-space point meshes, and HideFaces drops shaded meshes.
                        if (!(displayType == GraphicsCacheDisplayType.CurveOnly && mesh is ShadedGraphicsCacheMesh) &&
                            !(displayType == GraphicsCacheDisplayType.MeshOnly && !(mesh is ShadedGraphicsCacheMesh)) &&
                        !(graphicNode.HideEdges && (mesh is ScreenSpaceEdgeGCM &&
                        (mesh.CacheType == GraphicsCacheObjType.Edges ||
                        mesh.CacheType == GraphicsCacheObjType.SketchEdges)))
                            && !(graphicNode.HideVertices && mesh is ScreenSpacePointGCM) && !(graphicNode.HideFaces && mesh is ShadedGraphicsCacheMesh))
                        {
                            if (graphicNode is Gizmo)
                            {
                                mesh.Draw((graphicNode as Gizmo).WorldTransformMatrix,
                                    graphicNode);
                            }
                            else
                            {
                                mesh.Draw(graphicNode.WorldTransformMatrix,
                                    graphicNode);
                            }
                        }
                    }
                }

                // This second pass over the same array takes the non-shaded meshes, with the same
                // filter as the first pass.
                foreach (AbsGraphicsCacheMesh mesh in MeshCaches)
                {
                    if (!(mesh is ShadedGraphicsCacheMesh) && mesh.Visible)
                    {
                        if (!(displayType == GraphicsCacheDisplayType.CurveOnly && mesh is ShadedGraphicsCacheMesh) &&
                            !(displayType == GraphicsCacheDisplayType.MeshOnly && !(mesh is ShadedGraphicsCacheMesh)) &&
                        !(graphicNode.HideEdges && (mesh is ScreenSpaceEdgeGCM &&
                        (mesh.CacheType == GraphicsCacheObjType.Edges ||
                        mesh.CacheType == GraphicsCacheObjType.SketchEdges)))
                            && !(graphicNode.HideVertices && mesh is ScreenSpacePointGCM) && !(graphicNode.HideFaces && mesh is ShadedGraphicsCacheMesh))
                        {
                            if (graphicNode is Gizmo)
                            {
                                mesh.Draw((graphicNode as Gizmo).WorldTransformMatrix,
                                    graphicNode);
                            }
                            else
                            {
                                mesh.Draw(graphicNode.WorldTransformMatrix, graphicNode);
                            }
                        }
                    }
                }

                // Symmetry instances are prepared only when the node uses symmetry and every
                // symmetric part is visible, and only inside this block that requires at least one
                // mesh.
                SymmetryDescription sd = graphicNode.GetSymmetryDescription();
                if (sd.UsingSymmetry && sd.AllPartsOfSymmetryAreVisible)
                {
                    // Counterclockwise and Clockwise are swapped for the duration of this block
                    // and restored from the saved value at its end; any other mode is left as it
                    // is.
                    CullDirectionMode cullDirectionMode = graphicNode.CullMode;
                    if (cullDirectionMode == CullDirectionMode.Counterclockwise)
                    {
                        graphicNode.CullMode = CullDirectionMode.Clockwise;
                    }
                    else if (cullDirectionMode == CullDirectionMode.Clockwise)
                    {
                        graphicNode.CullMode = CullDirectionMode.Counterclockwise;
                    }

                    foreach (AbsGraphicsCacheMesh mesh in MeshCaches)
                    {
                        if (mesh.Visible)
                        {
                        // Same filters as the draw passes, except that HideEdges here drops only
                        // edge meshes of type Edges.
                        if (!(displayType == GraphicsCacheDisplayType.CurveOnly && mesh is ShadedGraphicsCacheMesh) &&
                            !(displayType == GraphicsCacheDisplayType.MeshOnly && !(mesh is ShadedGraphicsCacheMesh)) &&
                            !(graphicNode.HideEdges && (mesh is ScreenSpaceEdgeGCM &&
                            mesh.CacheType == GraphicsCacheObjType.Edges))
                            && !(graphicNode.HideVertices && mesh is ScreenSpacePointGCM) && !(graphicNode.HideFaces && mesh is ShadedGraphicsCacheMesh))
                            {
                                // Each qualifying mesh has its instance list cleared and refilled,
                                // so instance matrices do not pile up across calls; the mirror
                                // transform becomes the first instance.
                                IwMatrix mirrorTransform = graphicNode.GetMirrorTransform(2);

                                if (mesh is ShadedGraphicsCacheMesh)
                                {
                                    (mesh as ShadedGraphicsCacheMesh).Mesh.ClearInstanceMatrices();
                                    (mesh as ShadedGraphicsCacheMesh).Mesh.AddInstanceMatrixDouble(mirrorTransform.ToArray());
                                }
                                else if (mesh is CompositeShadedGraphicsCacheMesh)
                                {
                                    // A composite mesh is handled through its shaded sub-caches,
                                    // each of which receives the same instances.
                                    foreach (ShadedGraphicsCacheMesh gcm in (mesh as CompositeShadedGraphicsCacheMesh).ShadedCaches)
                                    {
                                        gcm.Mesh.ClearInstanceMatrices();
                                        gcm.Mesh.AddInstanceMatrixDouble(mirrorTransform.ToArray());                                        
                                    }
                                }
                                else if (mesh is ScreenSpaceEdgeGCM)
                                {
                                    (mesh as ScreenSpaceEdgeGCM).Mesh.ClearInstanceMatrices();
                                    (mesh as ScreenSpaceEdgeGCM).Mesh.AddInstanceMatrixDouble(mirrorTransform.ToArray());
                                }
                                else if (mesh is ScreenSpacePointGCM)
                                {
                                    (mesh as ScreenSpacePointGCM).Mesh.ClearInstanceMatrices();
                                    (mesh as ScreenSpacePointGCM).Mesh.AddInstanceMatrixDouble(mirrorTransform.ToArray());
                                }

                                // Z symmetry adds two more instances after the mirror: the
                                // transform from GetMirrorTransform(0), and the product of the two
                                // that Multiply writes into a new 4 by 4 matrix. That gives three
                                // instances in all.
                                if (sd.SymmetryType == IwSymmetryType.ZSymmetry)
                                {
                                    IwMatrix rotationMatrix = graphicNode.GetMirrorTransform(0);

                                    IwMatrix mirrorTransform2 = new IwMatrix(4, 4);
                                    mirrorTransform.Multiply(rotationMatrix, mirrorTransform2);
                                    if (mesh is ShadedGraphicsCacheMesh)
                                    {
                                        (mesh as ShadedGraphicsCacheMesh).Mesh.AddInstanceMatrixDouble(rotationMatrix.ToArray());
                                        (mesh as ShadedGraphicsCacheMesh).Mesh.AddInstanceMatrixDouble(mirrorTransform2.ToArray());
                                    }
                                    else if (mesh is CompositeShadedGraphicsCacheMesh)
                                    {
                                        foreach (ShadedGraphicsCacheMesh gcm in (mesh as CompositeShadedGraphicsCacheMesh).ShadedCaches)
                                        {
                                            gcm.Mesh.AddInstanceMatrixDouble(rotationMatrix.ToArray());
                                            gcm.Mesh.AddInstanceMatrixDouble(mirrorTransform2.ToArray());
                                        }
                                    }
                                    else if (mesh is ScreenSpaceEdgeGCM)
                                    {
                                        (mesh as ScreenSpaceEdgeGCM).Mesh.AddInstanceMatrixDouble(rotationMatrix.ToArray());
                                        (mesh as ScreenSpaceEdgeGCM).Mesh.AddInstanceMatrixDouble(mirrorTransform2.ToArray());
                                    }
                                    else if (mesh is ScreenSpacePointGCM)
                                    {
                                        (mesh as ScreenSpacePointGCM).Mesh.AddInstanceMatrixDouble(rotationMatrix.ToArray());
                                        (mesh as ScreenSpacePointGCM).Mesh.AddInstanceMatrixDouble(mirrorTransform2.ToArray());
                                    }
                                }
                            }
                        }
                    }
                    // Restores the saved cull mode, whether or not it was swapped.
                    graphicNode.CullMode = cullDirectionMode;
                }
            }
        }

        /// <summary>
        /// Checks only animation visibility and draws primitive lists with the node alone. It draws
        /// all meshes in a single pass, in array order, with the current global world transform
        /// rather than the node's.
        /// </summary>
        public void Draw(Viewport viewport, AbsGeometricObject graphicNode)
        {
            if (!graphicNode.IsAnimationVisible) return;

            if (PrimitiveListCaches != null && displayType != GraphicsCacheDisplayType.MeshOnly)
            {
                foreach (GraphicsCachePrimitiveList list in PrimitiveListCaches)
                {
                    if (!list.Hidden)
                    {
                        list.Draw(graphicNode);
                    }
                }
            }

            if (MeshCaches != null && MeshCaches.Size > 0)
            {
                IwMatrix myMatrix = Global.GetCurrentWorldTransform64();
                foreach (AbsGraphicsCacheMesh mesh in MeshCaches)
                {
                    if (mesh.Visible)
                    {
                        // Unlike the other Draw, HideVertices and HideFaces here also require the
                        // cache type to be Points or Faces respectively, and HideEdges drops only
                        // Edges.
                        if (!(displayType == GraphicsCacheDisplayType.CurveOnly && mesh is ShadedGraphicsCacheMesh) &&
                            !(displayType == GraphicsCacheDisplayType.MeshOnly && !(mesh is ShadedGraphicsCacheMesh)) &&
                        !(graphicNode.HideEdges && (mesh is ScreenSpaceEdgeGCM &&
                        mesh.CacheType == GraphicsCacheObjType.Edges))
                            && !(graphicNode.HideVertices && mesh is ScreenSpacePointGCM && mesh.CacheType == GraphicsCacheObjType.Points) && !(graphicNode.HideFaces && mesh is ShadedGraphicsCacheMesh && mesh.CacheType == GraphicsCacheObjType.Faces))
                        {
                            mesh.Draw(myMatrix, graphicNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Casts the ray only against shaded meshes, each with a pick tolerance computed at the
        /// centre of the hit object's world bounding box. It keeps the hit with the smallest
        /// screen-space distance and returns false with the initial hit when nothing is struck.
        /// </summary>
        public bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, AbsGeometricObject hitObject, out SelectionHit rayHit)
        {
            rayHit = new SelectionHit();
            // A very large starting distance, so the first real hit is always closer and replaces
            // it.
            rayHit.ScreenSpaceDistance = 1.7976931348623158e+307;
            bool wasHit = false;
            if (MeshCaches != null)
            {
                for (int i = 0; i < MeshCaches.Size; i++)
                {
                    AbsGraphicsCacheMesh mesh = MeshCaches[i];
                    if (mesh is ShadedGraphicsCacheMesh)
                    {
                        double meshPickTolerance = mesh.ComputePickTolerance(hitObject.WorldSpaceBoundingBox.Center());
                        if (mesh.RayFire(rayPoint, rayVector, meshPickTolerance, i, hitObject, out SelectionHit sh))
                        {
                            wasHit = true;
                            if (sh.ScreenSpaceDistance < rayHit.ScreenSpaceDistance)
                                rayHit = sh;
                        }
                    }
                }
            }
            if (wasHit) return true;

            return wasHit;
        }

        /// <summary>
        /// Picks at a screen position in three passes: vertices first, then edges and
        /// cross-hatching, then faces. It returns true if any mesh reported a hit. Every matching
        /// mesh is tried, and a hit does not stop later passes.
        /// </summary>
        public bool Pick(int screenX, int screenY, AbsGeometricObject hitObject, IwMatrix worldTransformMatrix, IwSubObjectFilterType filter)
        {
            // Sets the global world transform before any mesh is picked.
            Global.SetCurrentWorldTransform(worldTransformMatrix);
            // A None filter is widened to all sub-object types, so passing None picks everything.
            if (filter == IwSubObjectFilterType.None) filter = IwSubObjectFilterType.AllSubObjectTypes;
            bool wasHit = false;
            // Receives each mesh's pick distance, which is overwritten by every call and never
            // compared.
            double sd = 0.0;
            if (MeshCaches != null)
            {
                for (int i = 0; i < MeshCaches.Size; i++)
                {
                    AbsGraphicsCacheMesh mesh = MeshCaches[i];
                    // Point meshes are tried only when the node shows vertices and the filter
                    // includes Vertex.
                    if (mesh.CacheType == GraphicsCacheObjType.Points && !hitObject.HideVertices && (filter & IwSubObjectFilterType.Vertex) != IwSubObjectFilterType.None)
                    {
                        if (mesh.Pick(screenX, screenY, i, hitObject,
                            out sd))
                            wasHit = true;
                    }
                }
                for (int i = 0; i < MeshCaches.Size; i++)
                {
                    AbsGraphicsCacheMesh mesh = MeshCaches[i];
                    // Cross-hatch meshes stay pickable even when the node hides edges, because
                    // HideEdges removes only meshes of type Edges.
                    if ((mesh.CacheType == GraphicsCacheObjType.Edges ||
                        mesh.CacheType == GraphicsCacheObjType.CrossHatch)
                        && !(hitObject.HideEdges && mesh.CacheType == GraphicsCacheObjType.Edges)
                        && (filter & IwSubObjectFilterType.Edge) != IwSubObjectFilterType.None)
                    {
                        if (mesh.Pick(screenX, screenY, i, hitObject,
                            out sd))
                            wasHit = true;
                    }
                }
                for (int i = 0; i < MeshCaches.Size; i++)
                {
                    AbsGraphicsCacheMesh mesh = MeshCaches[i];
                    // Faces and reference faces are tried only when the node shows faces and the
                    // filter includes Face.
                    if ((mesh.CacheType == GraphicsCacheObjType.Faces ||
                        mesh.CacheType == GraphicsCacheObjType.ReferenceFaces)
                        && !hitObject.HideFaces && (filter & IwSubObjectFilterType.Face) != IwSubObjectFilterType.None)
                    {
                        if (mesh.Pick(screenX, screenY, i, hitObject,
                            out sd))
                            wasHit = true;
                    }
                }
            }
            return wasHit;
        }

        /// <summary>
        /// With fullyInside true, returns false as soon as one mesh does not report fully inside.
        /// With it false, returns true as soon as one mesh returns true. If no mesh decides,
        /// including when there are no meshes, the result is fullyInside. MeshCaches must not be
        /// null, so this is not for use after Dispose.
        /// </summary>
        public bool IsInsideOf(IwPseudoBox box, bool fullyInside,
            IwMatrix world)
        {
            foreach (AbsGraphicsCacheMesh m in this.MeshCaches)
            {
                if (m.IsInsideOf(box, fullyInside, world) != fullyInside)
                    return !fullyInside;
            }
            return fullyInside;
        }

        /// <summary>
        /// Same rule as the other overload, using the node's placement and scale instead of a world
        /// matrix; flipping the starting value and breaking gives the same result as the early
        /// return.
        /// </summary>
        public bool IsInsideOf(IwPseudoBox box, bool fullyInside,
            IwAxis2Placement placementOfNode, IwVector3d scaleOfNode)
        {
            bool inside = fullyInside;

            foreach (var m in this.MeshCaches)
            {
                if (m.IsInsideOf(box, fullyInside, placementOfNode, scaleOfNode) != fullyInside)
                {
                    inside = !inside;
                    break;
                }
            }
            return inside;
        }

        /// <summary>
        /// Returns the list at index, growing the array with new empty lists as needed. For
        /// example, with 1 list and index 3, lists 1, 2 and 3 are created and the one at 3 is
        /// returned.
        /// </summary>
        public GraphicsCachePrimitiveList GetPrimitiveList(int index)
        {
            if (PrimitiveListCaches == null)
                PrimitiveListCaches = new IwTArray<GraphicsCachePrimitiveList>();
            if (index >= PrimitiveListCaches.Size)
            {
                for (int i = PrimitiveListCaches.Size; i <= index; i++)
                {
                    PrimitiveListCaches.Add(new GraphicsCachePrimitiveList());
                }
            }
            return PrimitiveListCaches[index];
        }
    }
}
