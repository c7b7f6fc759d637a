/*
 * Holds a mesh vertex with its position, sharpness and cached subdivision masks, and walks the
 * half-edge links around it. It keeps one owner edge that starts here. The edge gatherers step
 * from edge to edge through the mate and then the next edge, and at a boundary they go back from
 * the owner through the previous and mate edges. Most other methods, such as the normal, lamina,
 * radius and connection queries, start from that list. Radius and peak queries read vertex normals
 * from the mesh by LongValue.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon {
	public class IwSSVertex
	{
		#region CLASS Variables
		public long				m_history;
		protected internal IwSSVertexAttr	m_pAttr;
		/// <summary>
		/// The owner is an edge starting at this vertex; a null owner yields empty edge lists.
		/// </summary>
		protected internal IwSSEdge			m_pOwner;
		int								m_longValue;

		public IwVector3d	  	m_point;
		private IIdentifiable   m_controlMeshParent;
		public object			m_subDParent;
		public double			sharpness;
		/// <summary>
		/// mask0 and mask1 hold GetMask's counts for the two sharpness levels (&gt; 0 and &gt;= 1),
		/// in the range 0 to 3. They are reused while validmask is true.
		/// </summary>
		public byte				mask0 = 3;
		public byte				mask1 = 3;
		public bool				validmask;
		public bool				extraordinary = true;
		public bool				volatil = true;
		public bool				neighborsguaranteed = true;
		#endregion


		public IwSSVertex() 
		{
		}
		public IIdentifiable ControlMeshParent
		{
			get
			{
				return m_controlMeshParent;
			}
			protected internal set
			{
				m_controlMeshParent = value;
			}
		}

		public bool IsSharp(bool next = false) 
		{
			if (!next) 
			{
				return (sharpness>0);
			} 

			return (sharpness>=1);
		}
		/// <summary>
		/// Averages the sharpness values strictly between 0 and 1 over this vertex and the first
		/// numEdges edges. Example: a vertex at 0.5 with edges at 0.2 and 1.0 gives (0.5 + 0.2) / 2
		/// = 0.35. It returns 0 when none are fractional.
		/// </summary>
		public double GetFractionalMask(IwSSEdge[] edges, int numEdges)
		{
			double	accum = 0;
			float	numFractional = 0;

			if (sharpness > 0)
			{
				if (sharpness < 1)
				{
					accum += sharpness;
					numFractional++;
				}
			}

			for (int i=0; i<numEdges; i++)
			{
				double s = edges[i].sharpness;

				if (s > 0 && s < 1)
				{
					accum += s;
					numFractional++;
				}
			}

			if (numFractional == 0)
				return 0;

			return accum/numFractional;
		}
		public byte GetMask(bool next, IwSSEdge[] edgesAr, int numEdges, bool onSymmetry)
		{
			// While validmask is set, the cached value is returned without looking at the edges.
			if (validmask)
			{
				if (!next)
					return mask0;
				return mask1;
			}
			// A sharp vertex sets a mask straight to 3. Otherwise each boundary edge whose
			// attribute is not on the symmetry plane, and each mated edge over the level's
			// threshold, adds one, up to 3. Example: a smooth vertex with mated edges of sharpness
			// 0.5 and 1.0 ends with mask0 = 2 and mask1 = 1.
			mask0 = mask1 = 0;

			// Any sharpness in (0, 10), on the vertex or on one of the edges, sets volatil.
			if (sharpness > 0 && sharpness < 10)
				volatil = true;

			if (IsSharp(false)) 
				mask0 += 3;
			if (IsSharp(true)) 
				mask1 += 3;

			for (int i=0; i<numEdges; i++)
			{
				IwSSEdge edge = edgesAr[i];

				// Boundary edges without an attribute add nothing to either mask.
				if (edge.m_mateEdge == null && edge.Attribute != null)
				{ 
					if (!edge.Attribute.IsOnSymmetryPlane())
					{
						if (mask0 < 3)
							mask0++;
						if (mask1 < 3)
							mask1++;
					}
				}

				double sharp = edge.sharpness;

				if (sharp > 0 && edge.m_mateEdge != null && mask0 < 3)
					mask0++;
				if (sharp >= 1 && edge.m_mateEdge != null && mask1 < 3)
					mask1++;

				if (sharp > 0 && sharp < 10)
					volatil = true;
			}
			validmask = true;

			if (!next)
				return mask0;

			return mask1;
		}

		public IwSSBrep SSBrep
		{
			get
			{
				// Climbs from the owner edge's face through its shell and two list owners; the
				// cast yields null if the top owner is not an IwSSBrep.
				return m_pOwner.m_pFace.m_SSShell.ListOwner.ListOwner as IwSSBrep;
			}
		}
		/// <summary>Index of this vertex's normal in IwSSBrep.m_vertexNormals (its LongValue, set by CalculateVertexNormals).</summary>
		public int NormIndex { get => m_longValue; set => m_longValue = value; }

		public double Sharpness { get => sharpness; set => sharpness = value; }

		public int LongValue
		{
			get
			{
				return m_longValue;
			}
			set
			{
				m_longValue = value;
			} 
		}
		/// <summary>
		/// Fills a caller's array and returns true as soon as maxCount is reached, leaving
		/// edgeCount at 0. Edges with m_long == -999 are left out of the array but still walked
		/// through.
		/// </summary>
		public bool GetSmoothingEdgesStartingHereFast(int maxCount, IwSSEdge[] edgesArray, out int edgeCount)
		{
			edgeCount = 0;
			int count = 0;

			IwSSEdge pEdge = m_pOwner;
			if (pEdge == null) return false;

			bool	hitBoundary = false;
			do
			{
				if (count >= maxCount) return true;

				if (pEdge.m_long != -999)
					edgesArray[count++] = pEdge;

				// The mate runs back into this vertex, so its next edge starts here again. A
				// missing mate means the fan is open at a boundary.
				if (pEdge.m_mateEdge != null)
				    pEdge = pEdge.m_mateEdge.m_CCWE;
				else
				{
					hitBoundary = true;
					break;
				}
			} while (pEdge != m_pOwner);

			if (hitBoundary)
			{
				// At a boundary the walk restarts on the other side: the owner's previous edge
				// ends here and its mate starts here. This repeats until a second boundary is
				// reached.
				pEdge = m_pOwner.m_CWE.m_mateEdge;
				while (pEdge != null)
				{
					if (count >= maxCount) return true;

					if (pEdge.m_long != -999)
						edgesArray[count++] = pEdge;
				
					pEdge = pEdge.m_CWE.m_mateEdge;
				}
			}

			edgeCount = count;

			return false;
		}

		public void GetSmoothingEdgesStartingHere(IwTArray<IwSSEdge> ssEdges)
		{
			ssEdges.ReSet();

			IwSSEdge pEdge = m_pOwner;
			if (pEdge == null) return;

			bool	hitBoundary = false;
			do
			{
				if (pEdge.m_long != -999)
					ssEdges.Add(pEdge);

				// The 1000-edge cap stops a walk that never returns to the owner.
				if (ssEdges.Size > 1000)
				{
					IwAssert.Fails();
					break;
				}
				if (pEdge.m_mateEdge != null)
				{
				    pEdge = pEdge.m_mateEdge.m_CCWE;
					if (pEdge == null) break;
				}
				else
				{
					hitBoundary = true;
					break;
				}
			} while (pEdge != m_pOwner);

			if (hitBoundary)
			{
				pEdge = m_pOwner.m_CWE.m_mateEdge;
				while (pEdge != null)
				{
					if (pEdge.m_long != -999)
						ssEdges.Add(pEdge);
				
					pEdge = pEdge.m_CWE.m_mateEdge;
				}
			}
		}

		public bool GetEdgesStartingHereFast(int maxCount, IwSSEdge[] edgesArray, out int edgeCount)
		{
			edgeCount = 0;
			int count = 0;

			IwSSEdge pEdge = m_pOwner;
			if (pEdge == null) return false;

			bool	hitBoundary = false;
			do
			{
				if (count >= maxCount) return true;

				edgesArray[count++] = pEdge;

				if (pEdge.m_mateEdge != null)
				    pEdge = pEdge.m_mateEdge.m_CCWE;
				else
				{
					hitBoundary = true;
					break;
				}
			} while (pEdge != m_pOwner);

			if (hitBoundary)
			{
				pEdge = m_pOwner.m_CWE.m_mateEdge;
				while (pEdge != null)
				{
					if (count >= maxCount) return true;

					edgesArray[count++] = pEdge;
				
					pEdge = pEdge.m_CWE.m_mateEdge;
				}
			}

			edgeCount = count;

			return false;
		}
		public void GetEdgesStartingHere(IwTArray<IwSSEdge> ssEdges)
		{
			ssEdges.ReSet();

			IwSSEdge pEdge = m_pOwner;
			if (pEdge == null) return;

			bool	hitBoundary = false;
			do
			{
				ssEdges.Add(pEdge);

				if (ssEdges.Size > 1000)
				{
					IwAssert.Fails();
					break;
				}
				if (pEdge.m_mateEdge != null)
				{
				    pEdge = pEdge.m_mateEdge.m_CCWE;
					if (pEdge == null) break;
				}
				else
				{
					hitBoundary = true;
					break;
				}
			} while (pEdge != m_pOwner);

			if (hitBoundary)
			{
				pEdge = m_pOwner.m_CWE.m_mateEdge;
				while (pEdge != null)
				{
					ssEdges.Add(pEdge);
				
					pEdge = pEdge.m_CWE.m_mateEdge;
				}
			}
		}
		/// <summary>
		/// Appends each outgoing edge's previous edge, which ends at this vertex, so the list holds
		/// the outgoing edges first and then the incoming ones. n is fixed before the loop so that
		/// appended edges are not revisited.
		/// </summary>
		public void GetEdges(IwTArray<IwSSEdge> ssEdges)
		{
			GetEdgesStartingHere(ssEdges);

			int n = ssEdges.Size;
			for (int j = 0; j < n; j++)
			{
				IwSSEdge pEdge = ssEdges[j].CWE;

				if (pEdge != null)
					ssEdges.Add(pEdge);
				else
					IwAssert.Throw(IwThrowExceptions.InvalidData);
			}
		}

		/// <summary>
		/// Averages the normals of the faces around the vertex, one per outgoing edge, then
		/// unitizes unless the result is near zero length.
		/// </summary>
		public IwVector3d GetNormal() 
		{
			IwVector3d	normal = new IwVector3d(0.0, 0.0, 0.0);

			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
			GetEdgesStartingHere(edges);

			foreach (IwSSEdge edge in edges)
			{
				normal += edge.m_pFace.CalculateNormal();
			}
			normal /= edges.Size;

			if (normal.LengthSquared() > 1e-24)
				normal.Unitize();

			return normal;
		}

		public bool IsLamina() 
		{
			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
			GetEdgesStartingHere(edges);

			foreach (IwSSEdge edge in edges)
			{
				if (edge.m_mateEdge == null)
					return true;
			}

			return false;
		}

		/// <summary>
		/// For each neighbour, the angle θ between the two vertex normals gives the estimate (edge
		/// length / 4) / max(1e-6, sin(θ/2)). Example: edge length 4 and θ = 60° give 1 / 0.5 = 2.
		/// </summary>
		public double GetRadius(IwSSBrep pMeshData, CurvatureDisplayType style, out double averageEdgeLength, out double maxAngle) 
		{
			IwTArray<IwVector3d> normals = pMeshData.m_sVertexNormals;

			double accum = 0;
			double largest = -1.7976931348623158e+307;
			double smallest = 1.7976931348623158e+307;
			double aveMaxMin = 0;

			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();

			GetEdgesStartingHere(edges);
				
			int n = edges.Size;

			IwVector3d	normal = normals[LongValue];

			averageEdgeLength = 0;
			maxAngle = 0;

			for (int i = 0; i < n; i++)
			{
				IwSSVertex vertex = edges[i].EndVertex;
				IwVector3d	normal2 = normals[vertex.LongValue];

				// Skipped neighbours add no edge length, yet averageEdgeLength is still divided by
				// the full count n. If every neighbour is skipped, largest and smallest keep their
				// ±1.8e307 starting values.
				if (normal.Length() < 1e-12) continue;
				if (normal2.Length() < 1e-12) continue;

				double angleBetween = normal.AngleBetweenInDegrees(normal2);
				maxAngle = System.Math.Max(angleBetween, maxAngle);

				double radius = Math.Max(0.000001, Math.Sin(IwMath.DegreesToRadians(angleBetween / 2)));

				double edgeLength = vertex.m_point.DistanceBetween(m_point);

				averageEdgeLength += edgeLength;

				edgeLength /= 2;

				aveMaxMin += (edgeLength/2) / radius;

				accum = (edgeLength / 2.0) / radius;

				if (accum > largest)
				   largest = accum;
				if (accum < smallest)
				   smallest = accum;
			}
			averageEdgeLength /= n;
			aveMaxMin /= n;

			   if (style == CurvatureDisplayType.Minimum)
				  return smallest;

			   if (style == CurvatureDisplayType.Gaussian)
				  return (largest * smallest);

			   if (style == CurvatureDisplayType.Maximum)
				  return largest;

			   if (style == CurvatureDisplayType.Average)
				  return (largest + smallest) / 2;

			   // Any other style falls back to the minimum.
			   return (smallest);
		}

		/// <summary>
		/// The minimum radius from GetRadius, signed by the side the neighbours lie on: positive
		/// at a peak (neighbours below the tangent plane of the vertex normal), negative at a
		/// valley, and 0 when they lie in the plane or the vertex has no edges.
		/// </summary>
		public double GetPeaksAndValleys(IwSSBrep pMeshData)
		{
			double radius = GetRadius(pMeshData, CurvatureDisplayType.Minimum, out _, out _);
			IwVector3d normal = pMeshData.m_sVertexNormals[LongValue];
			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
			GetEdgesStartingHere(edges);
			double side = 0;
			foreach (IwSSEdge edge in edges)
				side += (edge.EndVertex.m_point - m_point).Dot(normal);
			if (side == 0 || double.IsNaN(radius))
				return 0;
			return side < 0 ? radius : -radius;
		}

		public bool IsTVertex() 
		{
			if (m_pAttr != null)
			{
			   if (m_pAttr.VertexType == IwSSVertexType.TVertex) 
				   return true;

			}

			return false;
		}
		/************************************************************************
		 * Determines if 2 vertices are connected or not
		 *
		 * returns   true if the vertices are connected
		 *           also returns edgeStartingAtThis and edgeStartingAtOther
		 *
		 *			 false if there is not an edge between the 2 vertices
		 ***********************************************************************/
		public bool IsConnectedToVertex(IwSSVertex otherVertex, out IwSSEdge edgeStartingAtThis, out IwSSEdge edgeStartingAtOther)
		{
			edgeStartingAtThis = null;
			edgeStartingAtOther = null;

			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();

			GetEdgesStartingHere(edges);

			for (int e = 0; e < edges.Size; e++)
			{
				IwSSEdge edge = edges[e];

				// Only edges leaving this vertex are checked. On a boundary the found edge may
				// have no mate, so edgeStartingAtOther can come back null.
				if (edge.EndVertex == otherVertex) 
				{
 				   edgeStartingAtThis = edge;
				   edgeStartingAtOther = edge.Mate;
				   return true;
				}
			}
			return false;
		}
		public IwSSVertexAttr Attribute
		{
			set
			{
				m_pAttr = value;
			}

			get
			{
				return m_pAttr;
			}
		}

	}
}
