namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Debug draw modes that IwBrep.Draw(int) compares against its integer mode. Only the names its
	/// callers use are listed; IwBrep.Draw() passes 1.
	/// </summary>
	public enum GfxDrawMode
	{
		IwKnots,
		IwSurfaceLineQuilt,
		IwSurfaceLineMesh,
		IwEdges,
		IwEdgeInfo,
		IwSurfaceKnots,
		IwUVTrim,
		IwEdgeUsage,
		IwEdgeGaps,
		IwSurfaceNormalsAlongEdges,
		IwCurveCurvature
	}
}
