namespace Teltazo.CommandModes;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

///<summary>
///A class that represents polynurbs mapped to vertices and a cross referenced sketch polygon,
///used to map 2D values in parametric space to 3D space.
///</summary>
public class NurbsToVertexMap{

	//---------------------------------------
	#region Members
	//---------------------------------------
	//Fundamental nurbs members for points
	public IwTArray<double> CurveParameters = new();
	/// <summary>
	/// Each entry pairs with the curve parameter at the same index, giving the vector from that
	/// curve point to a polygon corner.
	/// </summary>
	public IwTArray<IwVector3d> VectorsToVertex = new();
	/// <summary>
	/// Marks whether the curve closes on itself.
	/// </summary>
	public bool IsPeriodic;

	//Added for cross referencing a polygon with vertices
	public IwTArray<IwPolyVertex> Vertices = new();

	//---------------------------------------
	#endregion
}
