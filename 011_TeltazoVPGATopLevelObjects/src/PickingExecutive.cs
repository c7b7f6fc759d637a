/*
 * Finds which rendered objects lie under a screen pick and answers queries about them.
 * PerformPickingAt must run first: it discards the previous result, reads the pixels around the
 * pick point, keeps those inside a circular tolerance and groups them by the ShaderIBSubset their
 * object id maps to. FindClosestGizmoMesh and DoesPickContainCache then only read that grouping
 * and PickedPoint, measuring pixel distances from the pick point. Callers share one object through
 * the static Instance.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.OpenGL;
namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Executes the picking of a 3D object in the graphics window.
/// </summary>
public class PickingExecutive
{
    /// <summary>
    /// Pick point in framebuffer coordinates when Vulkan is active, otherwise in the caller's
    /// coordinates.
    /// </summary>
    IwIntVector2d PickedPoint { get; set; }
    PickingPixelData[] PickedPixels { get; set; }

    /// <summary>
    /// Passed to PickingInterface.PerformPickingArea and then used to turn each pixel's ObjectId
    /// into its subset.
    /// </summary>
    Dictionary<uint, ShaderIBSubset> ObjectIdToSubsetMap { get; set; } = new Dictionary<uint, ShaderIBSubset>();
    /// <summary>
    /// Result of the last pick: the accepted pixels for each subset that had at least one.
    /// </summary>
    Dictionary<ShaderIBSubset, IwTArray<PickingPixelData>> SubsetPixels = new Dictionary<ShaderIBSubset, IwTArray<PickingPixelData>>();

    public PickingExecutive()
    {
        
    }

    public AbsGraphicsCacheMesh FindClosestGizmoMesh(Gizmo gizmoToTest, out double minDistance)
    {
        // Very large starting value, so when no pixel of the gizmo was picked, minDistance comes
        // back as this value and the mesh as null.
        double retDistance = 1.7976931348623158e+307;
        AbsGraphicsCacheMesh retMesh = null;

        foreach (var mapEntry in SubsetPixels)
        {
            AbsGraphicsCacheMesh mesh = mapEntry.Key.IBMesh.Owner as AbsGraphicsCacheMesh;
            if (null != mesh)
            {
                if (mesh.CacheType == GraphicsCacheObjType.Gizmo &&
                    mesh.Owner == gizmoToTest)
                {
                    IwTArray<PickingPixelData> pixels = mapEntry.Value;
                    foreach (var test in pixels)
                    {
                        // Looks for the single nearest pixel across all of the gizmo's subsets;
                        // the mesh that owns that pixel is returned.
                        double currDistance = PickedPoint.DistanceBetween(new IwIntVector2d(test.X, test.Y));
                        if (currDistance < retDistance)
                        {
                            retDistance = currDistance;
                            retMesh = mesh;
                        }
                    }
                }
            }
        }
        minDistance = retDistance;
        return retMesh;
    }

    public bool DoesPickContainCache(AbsGraphicsCacheMesh mesh, out int uniqueID, out double pixelDistanceToObject, out int instanceUsed)
    {
        instanceUsed = -1;
        Dictionary < int, double > uniqueIdToMinDist = new Dictionary< int, double>();

        foreach (var mapEntry in SubsetPixels)
        {
            ShaderIBMesh ibmesh = mapEntry.Key.IBMesh;
            AbsGraphicsCacheMesh currMesh = ibmesh.Owner as AbsGraphicsCacheMesh;
            if (null != currMesh)
            {
                if (currMesh == mesh)
                {
                    IwTArray<PickingPixelData> pixels = mapEntry.Value;
                    foreach (var test in pixels)
                    {
                        // A zero unique ID means the mapper found no entity for this face id,
                        // which the code below treats as a face of a later instance.
                        int uniqueId = mesh.Mapper.GetCorrespondingUniqueID((int)test.FaceId);
                        if ( uniqueId == 0 )
                        {
                            uint test1 = test.FaceId;
                            // Primitives per instance: two indices per edge, three per triangle.
                            // For example, 30 triangle indices give 10 faces.
                            uint faceIdCountInMesh = (uint)ibmesh.Indices.Size;
                            if (ibmesh.MeshType == MeshPrimitiveType.MeshEdge)
                                faceIdCountInMesh /= 2;
                            else if (ibmesh.MeshType == MeshPrimitiveType.MeshTriangle)
                                faceIdCountInMesh /= 3;

                            // Each step removes one instance's worth of face ids. For example,
                            // with 10 faces, FaceId 23 becomes 13 and then 3; if only 3 maps,
                            // instanceUsed becomes 1. If nothing maps, uniqueId stays 0 and is
                            // recorded under key 0.
                            for(int i = 0; i < ibmesh.InstanceMatrices.Size; i++)
                            {
                                test1 -= faceIdCountInMesh;
                                // Check to locate instance which is picked.
                                uniqueId = mesh.Mapper.GetCorrespondingUniqueID((int)test1);
                                if ( uniqueId != 0)
                                {
                                    instanceUsed = i;
                                    break;
                                }
                            }
                        }
                        IwIntVector2d testPoint = PickedPoint;

                        double currDist = testPoint.DistanceBetween(new IwIntVector2d(test.X, test.Y));

                        // Keeps the nearest pixel distance for each unique ID, so an entity
                        // covered by many pixels counts once.
                        if (uniqueIdToMinDist.ContainsKey(uniqueId))
                        {
                            double otherDist = uniqueIdToMinDist[uniqueId];
                            if (currDist < otherDist)
                            {
                                uniqueIdToMinDist[uniqueId] = currDist;
                            }
                        }
                        else
                        {
                            uniqueIdToMinDist[uniqueId] = currDist;
                        }
                    }

                    if (uniqueIdToMinDist.Count == 0)
                    {
                        uniqueID = -1;
                        pixelDistanceToObject = 0;
                        return false;
                    }
                    // If two IDs have the same distance, the one met first in the dictionary wins.
                    int retID = 0;
                    double retDist = double.MaxValue;
                    foreach (var entry in uniqueIdToMinDist)
                    {
                        if (entry.Value < retDist)
                        {
                            retDist = entry.Value;
                            retID = entry.Key;
                        }
                    }

                    pixelDistanceToObject = retDist;
                    uniqueID = retID;
                    // Returns after the first subset owned by mesh, so later subsets of the same
                    // mesh are not examined.
                    return true;
                }
            }
        }
        uniqueID = -1;
        pixelDistanceToObject = 0;
        return false;
    }

    public void PerformPickingAt(int x, int y)
    {
        foreach (var mapEntry in SubsetPixels)
        {
            // The pixel arrays are disposed before the map is cleared, because clearing drops the
            // only references to them.
            mapEntry.Value.Dispose();
        }
        SubsetPixels.Clear();

        int tol = Global.PlatformSettings.PickingToleranceInPixels;
        int pickX = x, pickY = y;
        double pickTol = tol;
        // With Vulkan, the point and the tolerance are scaled into framebuffer units, so the
        // distance test below compares like with like.
        if (Graphics.Vulkan is not null)
        {
            Graphics.Vulkan.UiToFramebuffer(x, y, out pickX, out pickY);
            pickTol = Graphics.Vulkan.UiSizeToFramebuffer(tol);
        }
        PickedPoint = new IwIntVector2d(pickX, pickY);
        PickedPixels = PickingInterface.PerformPickingArea(x, y, tol, ObjectIdToSubsetMap);
        if (PickedPixels == null)
            return;
        foreach (var pixel in PickedPixels)
        {
            IwIntVector2d pixelPoint = new IwIntVector2d(pixel.X, pixel.Y);
            // Trims the area the picking call returned to a circle of radius pickTol.
            if (pixelPoint.DistanceBetween(PickedPoint) > pickTol)
                continue;
            // Pixels whose object id has no subset are ignored.
            if (ObjectIdToSubsetMap.ContainsKey(pixel.ObjectId))
            {
                ShaderIBSubset subset = ObjectIdToSubsetMap[pixel.ObjectId];
                if(SubsetPixels.ContainsKey(subset))
                {
                    // AddUnique stops the same pixel from being stored twice for one subset.
                    SubsetPixels[subset].AddUnique(pixel);
                }
                else
                {
                    IwTArray<PickingPixelData> newEntries = new IwTArray<PickingPixelData>();
                    newEntries.Add(pixel);
                    SubsetPixels.Add(subset, newEntries);
                }
            }
        }
    }

    public static PickingExecutive Instance { get; set; } = new PickingExecutive();
}
