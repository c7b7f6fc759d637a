using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Where a point of an <see cref="IwLineSegClass"/> lies on a polygon mesh: its class, the
	/// vertex, edge or face it lies on, the edge parameter (OnEdge) and its distance from that
	/// object. A value: copies handed to neighbouring intervals are written back explicitly.
	/// </summary>
	public struct IwPolyPointClass
	{
		public IwPolyPointClassType PointClass;

		/// <summary>
		/// The IwPolyVertex, IwPolyEdge or IwPolyFace the point lies on, or null.
		/// </summary>
		public object ObjectUsed;

		/// <summary>
		/// The edge parameter of an OnEdge point.
		/// </summary>
		public double TParam;

		/// <summary>
		/// The distance of the point from ObjectUsed.
		/// </summary>
		public double Deviation;

		/// <summary>
		/// The tolerance of the object the point lies on; 0 when it lies on nothing.
		/// </summary>
		public double GetTolerance()
		{
			switch (ObjectUsed)
			{
				case IwPolyVertex v: return v.Tolerance;
				case IwPolyEdge e: return e.Tolerance;
				case IwPolyFace f: return f.Tolerance;
				default: return 0.0;
			}
		}

		/// <summary>
		/// Two classes of one point: the more specific one wins (vertex over edge over face over
		/// region over unknown); on a tie this one is kept. The larger deviation is kept.
		/// </summary>
		public IwPolyPointClass Combine(IwPolyPointClass crOther)
		{
			IwPolyPointClass result = crOther.PointClass > PointClass ? crOther : this;
			result.Deviation = System.Math.Max(Deviation, crOther.Deviation);
			return result;
		}

		/// <summary>
		/// Puts a vertex into the mesh for this point and makes the class OnVertex on it. An edge
		/// point uses an end vertex within dTolerance, or else splits the edge at crPoint (the
		/// edge and its new second half go to rNewEdges); a face point gets a single-vertex loop.
		/// Other classes are left as they are.
		/// </summary>
		public void Merge(IwVector3d crPoint, double dTolerance, IwTArray<IwPolyEdge> rNewEdges)
		{
			IwPolyVertex pVertex = null;
			if (PointClass == IwPolyPointClassType.OnEdge)
			{
				IwPolyEdge pEdge = (IwPolyEdge)ObjectUsed;
				double tol = dTolerance + pEdge.Tolerance;
				if (pEdge.StartPoint.DistanceBetween(crPoint) < tol)
				{
					pVertex = pEdge.StartVertex;
				}
				else if (pEdge.EndPoint.DistanceBetween(crPoint) < tol)
				{
					pVertex = pEdge.EndVertex;
				}
				else
				{
					pEdge.PolyBrep.MakeVertexSplitPolyEdge(pEdge, crPoint, out IwPolyEdge pNewEdge, out pVertex);
					rNewEdges.Add(pEdge);
					rNewEdges.Add(pNewEdge);
				}
			}
			else if (PointClass == IwPolyPointClassType.OnFace)
			{
				IwPolyFace pFace = (IwPolyFace)ObjectUsed;
				pFace.MakeSingleVertexLoop(crPoint, pFace.Tolerance, out pVertex, out IwPolyEdge _, out IwPolyLoop _);
			}
			if (pVertex != null)
			{
				PointClass = IwPolyPointClassType.OnVertex;
				ObjectUsed = pVertex;
				TParam = 0.0;
				Deviation = pVertex.Point.DistanceBetween(crPoint);
			}
		}
	}
}
