using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public partial class IwPolyBrep
	{
		/// <summary>
		/// True when a new edge from startEdge's start vertex to endEdge's start vertex crosses no
		/// edge of startEdge's face in the XY (parameter) plane. Edges touching either vertex are
		/// not tested, since the new edge meets them at its ends.
		/// </summary>
		public bool CanMakeEdgeWithout2DIntersections(IwPolyEdge startEdge, IwPolyEdge endEdge)
		{
			IwPolyVertex startVertex = startEdge.StartVertex;
			IwPolyVertex endVertex = endEdge.StartVertex;
			IwVector3d start = new IwVector3d(startVertex.Point.x, startVertex.Point.y, 0.0);
			IwVector3d end = new IwVector3d(endVertex.Point.x, endVertex.Point.y, 0.0);
			double tolerance = start.DistanceBetween(end) * 1e-9;
			IwTArray<IwPolyEdge> faceEdges = startEdge.PolyFace.GetPolyEdges();
			IwTArray<IwVector3d> hits = new IwTArray<IwVector3d>();
			foreach (IwPolyEdge edge in faceEdges)
			{
				if (edge.StartVertex == startVertex || edge.EndVertex == startVertex ||
					edge.StartVertex == endVertex || edge.EndVertex == endVertex)
				{
					continue;
				}
				IwVector3d edgeStart = new IwVector3d(edge.StartPoint.x, edge.StartPoint.y, 0.0);
				IwVector3d edgeEnd = new IwVector3d(edge.EndPoint.x, edge.EndPoint.y, 0.0);
				IwGeometryUtilities.SegmentSegmentIntersect(start, end, edgeStart, edgeEnd, tolerance, hits);
				if (hits.Size > 0)
				{
					return false;
				}
			}
			return true;
		}
	}
}
