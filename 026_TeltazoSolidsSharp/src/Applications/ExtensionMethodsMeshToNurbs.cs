/*
 * Extension helpers for mesh-to-NURBS conversion over polygon faces, edges and vertices.
 * Per-vertex and per-edge attributes live in arrays on the IwMeshToNurbs singleton, indexed by
 * each element's UserIndex1, so those indices must be assigned before any Attr call. The other
 * helpers read those attributes for curvature radius, valence, smoothness and tangency, and
 * IsTangentEdge caches its answer in them.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SolidsSharp.Applications
{
	static class ExtensionMethodsMeshToNurbs
	{
		/// <summary>
		/// Returns 0 for a face with no edges.
		/// </summary>
		internal static double MaxEdgeLength(this IwPolyFace face)
		{
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>  (  );
			face.GetPolyEdges(polyEdges);
			double max = 0.0;
			foreach(IwPolyEdge edge in polyEdges)
			{
				double edgeLength = edge.Length (  );
				max = Math.Max ( edgeLength, max );
			}
			return max;
		}
		internal static IwPolyVertexMTNAttributes Attr(this IwPolyVertex polyVertex)
		{
			return IwMeshToNurbs.Instance.m_polyVertexAttributes[polyVertex.UserIndex1];
		}
		internal static double GetOrigEdgeRadiusOfCurvature(this IwPolyEdge origEdge)
		{
			return origEdge.Attr(  ).radiusOfCurvature;
		}
		internal static int GetStartVertexValence (this IwPolyEdge origEdge)
		{
			// A null edge fails the assertion and falls back to valence 1.
			if ( origEdge is not { } edge )
			{
				Teltazo.SolidsSharp.Core.IwAssert.Fails();
				return 1;
			}

			// SubD corner vertices report a fixed valence of 6 instead of the stored one.
			if ( edge.StartVertex.IsSubDCorner is true )
				return 6;

			return edge.StartVertex.Attr (  ).valence;
		}
		internal static bool IsCornerVertex (
			this IwPolyVertex polyVertex, IwTArray<IwPolyEdge> edgesOfCorner )
		{
			// The list is cleared and then filled with every non-smooth starting edge, even when
			// the result is false.
			edgesOfCorner.ReSet (  );

			IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge> (  );
			polyVertex.GetStartingPolyEdges ( startingPolyEdges );

			int cornerEdgeCount = 0;

			foreach(IwPolyEdge edge in startingPolyEdges)
			{
				if(edge.Attr().IsSmooth is false)
				{
					cornerEdgeCount++;
					edgesOfCorner.Add ( edge );
				}
			}

			// At least three sharp edges make a corner; two sharp edges meeting form a crease and
			// return false.
			if ( cornerEdgeCount >= 3 )
				return true;

			return false;
		}
		internal static IwMTNCompositeEdge GetMTNCompositeEdge(this IwPolyEdge polyEdge)
		{
			// Null when the attribute is missing or is not a composite edge.
			return polyEdge.FindAttribute(10002)
				as IwMTNCompositeEdge;
		}
		internal static bool IsTangentEdge(this IwPolyEdge polyEdge, double angleTolDeg)
		{
			if(polyEdge.Attr().isTangentEdgeComputed)
			{
				return polyEdge.Attr().isTangentEdge;
			}

			// Both flags are set before the early returns, so false results are cached too, and
			// later calls return the cached value whatever angleTolDeg they pass.
			polyEdge.Attr().isTangentEdge = false;
			polyEdge.Attr().isTangentEdgeComputed = true;
			
			if(polyEdge.IsManifold() is false)
			{
				return false;
			}

			IwPolyEdge radialCCWEdge = polyEdge.Radial.CCWPolyEdge;

			IwVector3d edgeStartVertexNormal = polyEdge.Attr().startVertexNormal;
			if(edgeStartVertexNormal.AngleBetweenInDegrees (
				radialCCWEdge.Attr().startVertexNormal) > angleTolDeg)
			{
				return false; // faceted mesh not blendable edge
			}

			// Both normal pairs must be within tolerance for the edge to count as tangent.
			double cornerAngleBetween = polyEdge.CCWPolyEdge.Attr().startVertexNormal.
					AngleBetweenInDegrees ( polyEdge.Radial.Attr().startVertexNormal );
			if ( cornerAngleBetween < angleTolDeg )
			{
				polyEdge.Attr().isTangentEdge = true;
				return true;
			}

			return false;
		}
		internal static bool IsTVertex(this IwPolyVertex polyVertex)
		{
			return polyVertex.Attr().isTVertex;
		}
		internal static IwPolyEdgeMTNAttributes Attr(this IwPolyEdge polyEdge)
		{
			return IwMeshToNurbs.Instance.m_polyEdgeAttributes[polyEdge.UserIndex1];
		}
		internal static void GetMinMaxRadiusOfCurvature(
			this IwPolyFace shadowPolyFace, out double minRadiusOfCurvature,
			out double maxRadiusOfCurvature)
		{
			// Starts near the largest double so the first radius replaces it; a face with no edges
			// keeps this value and a maximum of 0.
			minRadiusOfCurvature = 1.7976931348623158E+307;
			maxRadiusOfCurvature = 0.0;

			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(  );
			shadowPolyFace.GetPolyEdges ( polyEdges );
			foreach ( IwPolyEdge edge in polyEdges )
			{
				minRadiusOfCurvature = Math.Min(minRadiusOfCurvature,
					edge.GetOrigEdgeRadiusOfCurvature (  ) );
				maxRadiusOfCurvature = Math.Max ( maxRadiusOfCurvature,
					edge.GetOrigEdgeRadiusOfCurvature (  ) );
			}
		}
	}
}
