/*
 * Recognises and finds the three standard construction planes that sit directly under the root
 * part history. StandardName returns a plane's name only when the plane is at the root, fixed,
 * undeletable and has one of the three names. Resolve searches the whole model for exactly one
 * such plane and otherwise throws InvalidDataException.
 */
using System.IO;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.VPGATopLevelObjects.Diagnostics;

internal static class DiagnosticConstructionPlanes
{
    internal static string? StandardName(AbsGeometricObject node)
        => node is VPGAConstructionPlane plane && IsRootPlane(plane) && !plane.IsMoveable && !plane.IsDeletable && IsStandardName(plane.Name)
            ? plane.Name : null;

    static bool IsStandardName(string name) => name is "Top - XY Plane" or "Right - XZ Plane" or "Front - YZ Plane";

    /// <summary>
    /// Root means the parent chain ConstructionPlaneContainerCmd, then PartHistoryContainer, then
    /// GraphicObjContainer.
    /// </summary>
    static bool IsRootPlane(VPGAConstructionPlane plane) => plane.Parent is ConstructionPlaneContainerCmd
        && plane.Parent.Parent is PartHistoryContainer && plane.Parent.Parent.Parent is GraphicObjContainer;

    internal static VPGAConstructionPlane Resolve(PlatformContext document,string name)
    {
        if(!IsStandardName(name)) throw new InvalidDataException("Unknown built-in sketch plane: " + name);
        var planes=document.GraphicObjContainer.GetChildrenRecursive<VPGAConstructionPlane>()
            .Where(p=>IsRootPlane(p) && string.Equals(p.Name,name,StringComparison.Ordinal)).ToArray();
        // Fails on zero or duplicate matches. It also fails on a single match that has become
        // movable or deletable, since StandardName then returns null.
        if(planes.Length!=1 || StandardName(planes[0])!=name)
            throw new InvalidDataException("Cannot uniquely resolve the built-in sketch plane '" + name + "' in the current model.");
        return planes[0];
    }
}
