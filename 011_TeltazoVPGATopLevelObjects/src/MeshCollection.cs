/*
 * Groups the graphics cache meshes of one geometric object and mesh type: a shaded mesh,
 * screen-space point and edge caches, and auxiliary edge and shaded meshes, any of which may be
 * null. Disposing releases each one that is set and clears its property, so a second Dispose does
 * nothing.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;
using Teltazo.SubCommands;

public class MeshCollection : IDisposable
{
    public MeshCollection(AbsGeometricObject owner, MeshTypes meshType)
    {
        Owner = owner;
        MeshType = meshType;
    }
    public MeshTypes MeshType { get ; set; }
    public AbsGeometricObject Owner { get; set; }
    public ShadedGraphicsCacheMesh ShadedMeshGCM { get; set; }
    public ScreenSpacePointGCM ScreenMeshPointGCM { get; set; }
    public ScreenSpaceEdgeGCM ScreenMeshEdgeGCM { get; set; }
    public ScreenSpaceEdgeGCM AuxScreenMeshEdgeGCM { get; set; }
    public ShadedGraphicsCacheMesh AuxShadedMeshGCM { get; set; }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Called with false, it releases nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (ShadedMeshGCM != null) { ShadedMeshGCM.Dispose(); ShadedMeshGCM = null; }
            if (ScreenMeshPointGCM != null) { ScreenMeshPointGCM.Dispose(); ScreenMeshPointGCM = null; }
            if (ScreenMeshEdgeGCM != null) { ScreenMeshEdgeGCM.Dispose(); ScreenMeshEdgeGCM = null; }
            if (AuxScreenMeshEdgeGCM != null) { AuxScreenMeshEdgeGCM.Dispose(); AuxScreenMeshEdgeGCM = null; }
            if (AuxShadedMeshGCM != null) { AuxShadedMeshGCM.Dispose(); AuxShadedMeshGCM = null; }
        }
    }
}
