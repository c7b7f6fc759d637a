/*******************************************************************************
 **
 ** File: IwMeshLocalSolver.cs
 ** 
 ** Abstract:  Classes used for mesh solving with GCSolver.
 **
 ******************************************************************************/



using System;

using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Mesh
{
/// This class, IwMeshLocalSolver, is the base class for a number of classes
/// which directly solve mesh problems, such as intersecting meshes with rays or
/// planes, or finding the solution of the minimum or maximum distance between meshes.
public abstract class IwMeshLocalSolver
{
public IwMeshSolver       m_rGCSolver;
public Boolean            m_bSwapOrder;
/// <summary>
/// m_bSwapOrder is stored for derived solvers, which decide how it applies to the two objects
/// passed to SolveObjects; this base class never reads it.
/// </summary>
public IwMeshLocalSolver(IwMeshSolver rGCSolver, Boolean bSwapOrder)
{
    m_rGCSolver                     = rGCSolver;
	m_bSwapOrder					= bSwapOrder;
}
/// <summary>
/// Called once for every pair of objects held by the two tree nodes being solved, with the first
/// tree's object first.
/// </summary>
internal abstract void SolveObjects(Object object1, Object object2);
}

}
