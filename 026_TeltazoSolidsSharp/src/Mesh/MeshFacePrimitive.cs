/*******************************************************************************
 ** File: MeshFacePrimitive.cs
 ** 
 ** Abstract:  Definition for structures and a class used in mesh solving.
 **
 ******************************************************************************/

using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
/// <summary>
/// This structure is used to define intersection segments against mesh faces.
/// Use the point functions to get the endpoints in 3D space.
/// </summary>
public struct FaceIntersectionSegment
{
// This represents the face of a mesh object that intersection occurred.

public MeshFacePrimitive face;

// This represents the starting point of the segment.
 
public IwVector3d  startPoint;

// This represents the ending point of the segment.

public IwVector3d  endPoint;

// This is a utility function that will reverse the two endpoints (start and end)
// of the segment.
public void SwapPoints()
{
    // Only the endpoints change places; the face stays the same.
    IwVector3d tmp = startPoint;
    startPoint = endPoint;
    endPoint = tmp;
}
}

/// <summary>
/// This class is a primitive associated with mesh solving that 
/// simply bundles the mesh, its face index, and the radius squared
/// distance from the first point in the solution.
/// </summary>
public class MeshFacePrimitive
{
/// <summary>
/// The index of the face in the mesh array of faces
/// </summary>
public Int32 m_faceIndex;

/// <summary>
/// The mesh associated with the face primitive.
/// </summary>
public IwMesh m_mesh;

/// <summary>
/// The distance squared from the first point in the solution.
/// </summary>
public Double m_radiusFromFirstPointSquared;

/// <summary>
/// No values are checked here, so the face index must be valid for the mesh.
/// </summary>
public MeshFacePrimitive(Int32 faceIndex, IwMesh mesh, Double radiusFromFirstPointSquared)
{
    m_faceIndex = faceIndex;
    m_mesh = mesh;
    m_radiusFromFirstPointSquared = radiusFromFirstPointSquared;
}
}
}
