using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public class IwSSFace
	{
		public long m_history;
		
		protected internal IwSSFaceAttr m_pAttr = null;
		
		protected internal IwSSShell m_SSShell = null;
		
		protected internal IwSSEdge m_lowerLeftEdge = null;
		
		protected internal IwSSEdge[] m_pInnerLoops = null;

		private IIdentifiable m_controlMeshParent;

		public IwSSFace()
		{
		}

		public IIdentifiable ControlMeshParent
		{
			get { return m_controlMeshParent; }
			protected internal set { m_controlMeshParent = value; }
		}


		/**********************************************************************************/
		/// <summary>	Calculates the normal of this IwSSFace. </summary>
		/// <returns>	The calculated normal. </returns>
		public IwVector3d CalculateNormal()
		{
			IwVector3d normal;
			IwTArray<IwSSEdge> polygonEdges = new IwTArray<IwSSEdge>();

			GetSSEdges(polygonEdges);
			int numberOfPoints = polygonEdges.Size;

			double nx = 0.0;
			double ny = 0.0;
			double nz = 0.0;

			// Newell's method: summing over every edge pair gives a normal whose length is twice
			// the polygon's area, so it stays stable for non-planar loops. For a unit square in
			// the XY plane, listed CCW, this yields (0,0,2), which unitizes to (0,0,1).
			for (int i = 0; i < numberOfPoints; i++)
			{
				var vertex1 = polygonEdges[i].StartPoint;
				// The modulo wraps the last edge back to the first, closing the polygon; inner
				// loops are included in the same sum because GetSSEdges appends them.
				var vertex2 = polygonEdges[(i + 1) % numberOfPoints].StartPoint;
					
				nx += ((vertex1.y - vertex2.y)*(vertex1.z + vertex2.z));
				ny += ((vertex1.z - vertex2.z) * (vertex1.x + vertex2.x));
				nz += ((vertex1.x - vertex2.x) * (vertex1.y + vertex2.y));
			}
			normal = new IwVector3d(nx, ny, nz);

			// A near-zero result means a degenerate or empty loop; it is returned un-normalized
			// after a warning rather than unitized, so callers may receive a zero-length vector.
			if (normal.LengthSquared() < 1.0e-24)
			{
				IwAssert.Warning(A.ac.ij(15698));
				return normal;
			}

			try
			{
				normal.Unitize();
			}
			catch (IwException ex)
			{
				IwAssert.Warning(ex.ToString());
			}
			return normal;
		}

		/**********************************************************************************/
		/// <summary>	Gets SS edges. </summary>
		/// <param name="ssEdges">	[out] The ss edges. </param>
		/// <param name="appendMode">	True to add to ssEdges rather than replace its contents. </param>
		public void GetSSEdges(IwTArray<IwSSEdge> ssEdges, bool appendMode = false)
		{
			int numberOfLoops = NumberOfLoops;
			if (!appendMode)
				ssEdges.ReSet();

			for (int loopIndex = 0; loopIndex < numberOfLoops; loopIndex++)
			{
				GetSSEdgesInLoop(loopIndex, ssEdges, true);
			}
		}

		/**********************************************************************************/
		/// <summary>	Gets the number of loops. </summary>
		/// <value>	The number of loops. </value>
		public int NumberOfLoops
		{
			get
			{
				// The exterior loop always counts, even when m_lowerLeftEdge is null, so a face
				// never reports zero loops.
				int numberOfLoops = 1;
				if (m_pInnerLoops == null) return numberOfLoops;

				numberOfLoops += m_pInnerLoops.GetLength(0);
				return numberOfLoops;
			}
		}

		/**********************************************************************************/
		/// <summary>	Gets SS edges in loop. </summary>
		/// <exception cref="IwException">	Thrown when an IW exception error condition occurs. </exception>
		/// <param name="loopIndex">  	Index of the loop. </param>
		/// <param name="ssEdges">   	[out] The ss edges. </param>
		/// <param name="appendMode">	(Optional) True to append mode. </param>
		public void GetSSEdgesInLoop(int loopIndex, IwTArray<IwSSEdge> ssEdges, bool appendMode = false)
		{
			if (!appendMode)
				ssEdges.ReSet();
			// Valid indices run from 0 (exterior loop) to NumberOfLoops - 1; inner loop i is
			// stored at m_pInnerLoops[i - 1].
			if (loopIndex < 0 || loopIndex >= NumberOfLoops)
				IwAssert.Throw(IwThrowExceptions.InvalidData);

			// if it is the exterior edge
			if (loopIndex == 0)
			{
				if (m_lowerLeftEdge == null)
					return;

				int sz = ssEdges.Size;

				// As the common case, reserve space for 4 edges.
				ssEdges.SetSize(sz + 4);
				var edgeArray = ssEdges.DataArray;
				edgeArray[sz] = m_lowerLeftEdge;
				var edge = m_lowerLeftEdge.m_CCWE;
				// If an edge's CCW successor is itself, the loop has fewer than three edges; this
				// is treated as a computation error, not as an empty loop.
				if (m_lowerLeftEdge == edge)
					IwAssert.Throw(IwThrowExceptions.ComputationError);
				edgeArray[sz + 1] = edge;
				edge = edge.m_CCWE;
				if (m_lowerLeftEdge == edge)
					IwAssert.Throw(IwThrowExceptions.ComputationError);
				edgeArray[sz + 2] = edge;
				edge = edge.m_CCWE;
				if (m_lowerLeftEdge == edge)
				{
					ssEdges.SetSize(sz + 3);
					return;
				}
				edgeArray[sz + 3] = edge;
				edge = edge.m_CCWE;
				if (m_lowerLeftEdge == edge)
					return;

				// The loop has more than four edges, so the four reserved slots are dropped and
				// the whole loop is walked again with Add.
				ssEdges.SetSize(sz);
				ssEdges.Add(m_lowerLeftEdge);
				for (var tmpEdge = m_lowerLeftEdge.m_CCWE;
						m_lowerLeftEdge != tmpEdge; tmpEdge = tmpEdge.m_CCWE)
				{
					ssEdges.Add(tmpEdge);
				}
			}
			else
			{
				int index = loopIndex - 1;
				IwSSEdge lowerLeftEdge = m_pInnerLoops[index];
				if (lowerLeftEdge == null)
					return;
				ssEdges.Add(lowerLeftEdge);
				for (var edge = lowerLeftEdge.m_CCWE;
						lowerLeftEdge != edge; edge = edge.m_CCWE)
				{
					ssEdges.Add(edge);
				}
			}
		}

		/**********************************************************************************/
		/// <summary>	Gets side edges of original edge. </summary>
		/// <param name="origEdge">  	The original edge. </param>
		/// <param name="edge1">	[out] The first edge. </param>
		/// <param name="edge2">	[out] The second edge. </param>
		/// <param name="sideEdges"> 	[in,out] If non-null, the side edges. </param>
		public void GetSideEdgesOfOrigEdge(IwSSEdge origEdge, out IwSSEdge edge1,
			out IwSSEdge edge2, IwTArray<IwSSEdge> sideEdges)
		{
			edge1 = null;
			edge2 = null;
			if (sideEdges != null) sideEdges.ReSet();

			if (m_lowerLeftEdge == null) return;

			// Check the lower left edge.
			if (origEdge.ControlMeshParent ==
				m_lowerLeftEdge.ControlMeshParent)
			{
				edge1 = m_lowerLeftEdge;
			}

			// Check the edges going counter-clockwise.
			IwSSEdge edge = m_lowerLeftEdge.m_CCWE;
			// Once a matching run has started, the first non-matching edge ends the search, so
			// only one contiguous run of matches is collected. The lower-left edge is checked
			// before the walk, so a run that wraps through it may be split.
			bool ready = false;
			while (edge != m_lowerLeftEdge)
			{
				// Look for the original edge in the shell edge.
				if (origEdge.ControlMeshParent == edge.ControlMeshParent)
				{
					if (edge1 == null)
					{
						edge1 = edge;
					}
					else if (edge2 == null)
					{
						edge2 = edge;
					}
					else
					{
						// Matches after the first two go only into sideEdges, and only if the
						// caller passed a list.
						if (sideEdges != null)
						{
							sideEdges.Add(edge);
						}
					}
					ready = true;
				}
				else
				{
					if (ready)
						break;
				}
				edge = edge.m_CCWE;
			}
			// Reaching here with no match means origEdge does not belong to this face's exterior
			// loop.
			if (edge1 == null)
			{
				IwAssert.Fails();
			}
		}

		/**********************************************************************************/
		/// <summary>	Gets side edges of original edge. </summary>
		/// <param name="origEdge">  	The original edge. </param>
		/// <param name="edge1">	[out] The first edge. </param>
		/// <param name="edge2">	[out] The second edge. </param>
		/// <param name="sideEdges"> 	[in,out] If non-null, the side edges. </param>
		public void GetSideEdgesOfOrigEdge2(IwSSEdge origEdge, out IwSSEdge edge1,
			out IwSSEdge edge2, IwTArray<IwSSEdge> sideEdges)
		{
			edge1 = null;
			edge2 = null;
			if (sideEdges != null)
				sideEdges.ReSet();

			if (m_lowerLeftEdge == null) return;

			IwSSEdge cwEdge = origEdge.m_CWE;
			IwVector3d origAngle = origEdge.CCWVector;
			// Edges within one degree of each other are treated as collinear. A collinear
			// predecessor whose shared vertex is not a T-vertex makes this edge a continuation,
			// not the start of a side, so nothing is returned.
			if (origAngle.AngleBetweenInDegrees(cwEdge.CCWVector) < 1.0)
			{
				if (origEdge.StartVertex.m_pAttr.VertexType !=
				IwSSVertexType.TVertex)
				{
					return;
				}
			}
			edge1 = origEdge;
			IwSSEdge ccwEdge = origEdge.m_CCWE;
			origAngle = edge1.CCWVector;
			// edge2 is set only when the next edge continues in the same direction across an
			// ordinary, non-T vertex.
			if (origAngle.AngleBetweenInDegrees(ccwEdge.CCWVector) < 1.0)
			{
				if (ccwEdge.StartVertex.m_pAttr.VertexType !=
				IwSSVertexType.TVertex)
				{
					edge2 = ccwEdge;
				}
			}
		}


		/**********************************************************************************/
		/// <summary>	Gets side edges. </summary>
		/// <param name="sideToGet"> 	The side to get. </param>
		/// <param name="edge1">	[out] The first edge. </param>
		/// <param name="edge2">	[out] The second edge. </param>
		/// <param name="sideEdges"> 	[in,out] If non-null, the side edges. </param>
		public void GetSideEdges(IwSSQuadSideType sideToGet, out IwSSEdge edge1,
			out IwSSEdge edge2, IwTArray<IwSSEdge> sideEdges)
		{
			edge1 = null;
			edge2 = null;
			if (sideEdges != null)
				sideEdges.ReSet();

			if (m_lowerLeftEdge == null) return;

			// Check the lower left edge.
			if (sideToGet == m_lowerLeftEdge.m_side)
			{
				edge1 = m_lowerLeftEdge;
			}

			// Check the edges going counter-clockwise.
			IwSSEdge edge = m_lowerLeftEdge.m_CCWE;
			bool ready = false;
			while (edge != m_lowerLeftEdge)
			{
				IwSSQuadSideType side = edge.m_side;
				if (sideToGet == side)
				{
					if (edge1 == null)
					{
						edge1 = edge;
					}
					else if (edge2 == null)
					{
						edge2 = edge;
					}
					else
					{
						if (sideEdges != null)
						{
							sideEdges.Add(edge);
						}
					}
					ready = true;
				}
				else
				{
					if (ready)
						break;
				}
				edge = edge.m_CCWE;
			}
			if (edge1 == null)
			{
				IwAssert.Fails();
			}

		}

		/**********************************************************************************/
		/// <summary>	Return the Attribute of this IwSSFace. </summary>
		/// <value>	The attribute. </value>
		public IwSSFaceAttr Attribute
		{
			get
			{
				return m_pAttr;
			}

			set
			{
				m_pAttr = value;
			}
		}

		/**********************************************************************************/
		/// <summary>	Query if this IwSSFace is t face. </summary>
		/// <returns>	True if t face, false if not. </returns>
		public bool IsTFace()
		{
			// Throws if the face has no attribute; m_pAttr must be set before this is called.
			if (m_pAttr.m_eFaceType == IwSSFaceType.TVertexFace)
			{
				return true;
			}
			return false;
		}

		/**********************************************************************************/
		/// <summary>	Draw debug. </summary>
		public void DrawDebug()
		{
			var edges = new IwTArray<IwSSEdge>();
			GetSSEdges(edges);
			const double scaleLength = 0.8;
			const double scaleNormal = 0.4;
			int numberOfEdges = edges.Size;
			for (int index = 0; index < numberOfEdges; ++index)
			{
				var edge = edges[index];
				var start = edge.StartVertex.m_point;
				var end = edge.EndVertex.m_point;

				Gfx.Black();
				// Scale to 80% of the edge.
				IwVector3d edgeVector = end - start;
				edgeVector *= scaleLength;
				end = start + edgeVector;

				Gfx.Black();
				Gfx.DrawLine(start, end);
				Gfx.DrawPoint(start);

				// Draw the normals.
				IwVector3d edgeNormal = CalculateNormal();
				// The cross product of the face normal and the edge direction gives an in-plane
				// vector perpendicular to the edge. If it is degenerate, a fixed (1,1,1) direction
				// is used so Unitize does not fail.
				edgeNormal = edgeNormal * edgeVector;
				if (edgeNormal.LengthSquared() < 1.0e-24)
					edgeNormal.Set(1.0, 1.0, 1.0);
				edgeNormal.Unitize();

				// Each tick is 40% of the shortened edge, for example 0.32 for an edge of length
				// 1.
				edgeNormal = edgeNormal * edgeVector.Length() * scaleNormal;

				Gfx.Blue();
				var normalEnd = end + edgeNormal;
				Gfx.DrawLine(end, normalEnd);
			}
		}

		/**********************************************************************************/
		/// <summary>	Draw around. </summary>
		/// <param name="rings"> 	The rings. </param>
		public void DrawAround(int rings)
		{
			// draw this
			var drawnFaces = new HashSet<IwSSFace>();
			bool wasInserted = drawnFaces.Add(this);
			var toExpand = new IwTArray<IwSSFace>();
			var expandedArray = new IwTArray<IwSSFace>();
			expandedArray.Add(this);
			// expand the number of rings.
			var topEdges = new IwTArray<IwSSEdge>();
			for (var expandCount = 0; expandCount < rings; expandCount++)
			{
				toExpand.ReSet();
				// Each pass expands only the faces found in the previous ring. drawnFaces prevents
				// a face from being revisited, so rings = 0 draws just this face.
				int nRet = toExpand.Append(expandedArray);
				expandedArray.ReSet();
				foreach (var face in toExpand)
				{
					face.GetSSEdges(topEdges);
					foreach (var edge in topEdges)
					{
						var mate = edge.Mate;
						if (mate != null)
						{
							IwSSFace mateFace = mate.Face;
							if (mateFace != null)
							{
								if (!drawnFaces.Contains(mateFace))
								{
									var wasInserted2 = drawnFaces.Add(mateFace);
									expandedArray.Add(mateFace);
								};
							}
						}
					}
				}
			}


			foreach (IwSSFace face in drawnFaces)
			{
				// Mode 3 draws edges and vertices in black or white; it has none of the type
				// colouring that mode 2 adds.
				face.Draw(3);
			}
			Gfx.Show(false);
		}

		/**********************************************************************************/
		/// <summary>	Draws this face in cyan. </summary>
		public void Cyan()
		{
			Gfx.Cyan();
			Draw(0);
			Gfx.Show(false);
		}

		/**********************************************************************************/
		/// <summary>	Draws the given mode. </summary>
		/// <param name="mode">	The mode. </param>
		public void Draw(int mode)
		{
			if (mode == 1)
			{
				DrawDebug();
				return;
			}

			var edges = new IwTArray<IwSSEdge>();
			GetSSEdges(edges);
			var center = new IwVector3d();

			for (var index = 0; index < edges.Size; index++)
			{
				center += edges[index].StartPoint;
			}

			// An empty edge list divides by zero here, and edges[0] below would then fail, so the
			// face must have at least one edge.
			center /= edges.Size;

			var points = new IwTArray<IwVector3d>();

			// draw the line
			points.Add(edges[0].StartPoint);

			for (var index = 0; index < edges.Size; index++)
			{
				var edge = edges[index];
				points.Add(edges[index].EndPoint);
				// Draw the lines.
				IwSSVertex vertex = edge.StartVertex;
				IwVector3d startPoint = vertex.m_point;
				IwVector3d endPoint = edge.EndVertex.m_point;
				Gfx.Black();
				// Edges with no mate, that is open boundary edges, are drawn white; in mode 2, a
				// known edge type overrides this colour.
				if (edge.Mate == null)
				{
					Gfx.White();
				}

				if (mode == 2)
				{
					IwSSEdgeAttr attribute = edge.m_attribute;
					if (attribute != null)
					{
						switch (attribute.EdgeType)
						{
							case IwSSEdgeType.Boundary:
								Gfx.Blue(); break;
							case IwSSEdgeType.InteriorOfQuad:
								Gfx.Cyan(); break;
							case IwSSEdgeType.InteriorOfTriangle:
								Gfx.Green(); break;
							case IwSSEdgeType.TriQuadBoundary:
								Gfx.Red(); break;
							case IwSSEdgeType.PlanarSurfaceBoundary:
								Gfx.Yellow(); break;
							case IwSSEdgeType.OnSymmetryPlaneX:
								Gfx.White(); break;
							case IwSSEdgeType.OnSymmetryPlaneY:
								Gfx.White(); break;
							case IwSSEdgeType.OnSymmetryPlaneZ:
								Gfx.White(); break;
						}
					}
				}
				if (mode != 0)
				{
					Gfx.DrawLine(startPoint, endPoint);
					Gfx.Black();
				}

				if (mode == 2)
				{
					IwSSVertexAttr attribute = vertex.m_pAttr;
					if (attribute != null)
					{
						switch (attribute.VertexType)
						{
							case IwSSVertexType.Corner:
								Gfx.Blue(); break;
							case IwSSVertexType.Crease:
								Gfx.Yellow(); break;
							case IwSSVertexType.InteriorOfQuad:
								Gfx.Cyan(); break;
							case IwSSVertexType.InteriorOfTriangle:
								Gfx.Green(); break;
							case IwSSVertexType.Dart:
								Gfx.BlueViolet(); break;
							case IwSSVertexType.TriQuadBoundary:
								Gfx.Red(); break;
							case IwSSVertexType.PlanarSurfaceBoundary:
								Gfx.Crimson(); break;
							case IwSSVertexType.OnSymmetryPlaneX:
								Gfx.White(); break;
							case IwSSVertexType.OnSymmetryPlaneY:
								Gfx.White(); break;
							case IwSSVertexType.OnSymmetryPlaneZ:
								Gfx.White(); break;
						}
					}
				}
				if (mode != 0)
					Gfx.DrawPoint(startPoint);

				// T-vertices are marked red in every mode, including mode 0 where no other points
				// are drawn.
				if (vertex.IsTVertex())
				{
					Gfx.Red();
					Gfx.DrawPoint(startPoint);
				}
			}

			// Mode 0 draws only the closed outline, in the colour the caller set, as Cyan() does.
			if (mode == 0)
			{
				Gfx.DrawPolyLine(points);
			}
		}
	}
}
