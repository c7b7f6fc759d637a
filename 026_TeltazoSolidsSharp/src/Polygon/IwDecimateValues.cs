namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// Attribute ids of the private attributes IwPolyDecimate hangs on vertices, edges and faces.
	/// </summary>
	static class IwDecimateValues
	{
		internal const int IW_DA_VERTEX = 2001;
		internal const int IW_DA_VERTEX_EDGE = 2002;
		internal const int IW_DA_VERTEX_QUADRIC = 2003;
		internal const int IW_DA_FACE_ERROR = 2004;
	}
}
