using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using System;
namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Summary description for IwPointClass.
	/// </summary>
	public struct IwPointClass 
	{
		#region Notes


		/**
		   @brief Information about the position of a point.  Keeps track of the object the point is on and the parameterization for it
				such as a parameter for edges, or UV parameterization for surfaces.
		*/

		public IwAObject TemporaryObject
		{
			get { return m_pTemporaryObject; }
			set { m_pTemporaryObject = value; }
		}	

		public IwPointClassType PointClass
		{
			get { return m_ePointClass; }
			set { m_ePointClass = value; }
		}
		public object ObjectUsed
		{
			get { return m_pObjectUsed; }
			set { m_pObjectUsed = value; }
		}
		public double CrvParameter
		{
			get { return m_dCrvParameter; }
			set { m_dCrvParameter = value; }
		}
		public IwVector2d SurfUVParameter
		{
			get { return m_vSurfUVParameter; }
			set { m_vSurfUVParameter = value; }
		}
		public double Deviation
		{
			get { return m_dDeviation; }
			set { m_dDeviation = value; }
		}

		/// <summary>
		/// Keeps the more specific classification, ranked Vertex, then Edge, then Face, then
		/// Region, then Unknown. For example, Face combined with Edge gives Edge, while Edge
		/// combined with Face keeps Edge.
		/// </summary>
		public IwPointClass Combine(IwPointClass crPointClass)
		{
			IwPointClass sRetVal;
			switch (m_ePointClass)
			{
				// Any type without its own case, such as Vertexuse or Curve, raises an assertion
				// message and returns this classification unchanged.
				default:
					IwAssert.Message(A.ac.ij(1922));
					return this;
				case IwPointClassType.Unknown:
					sRetVal = crPointClass;
					break;
				case IwPointClassType.Vertex:
					sRetVal = this;
					// When both points are on different vertices, the one with the smaller
					// deviation is kept. A tie keeps this one.
					if (crPointClass.m_ePointClass == IwPointClassType.Vertex && crPointClass.m_pObjectUsed != m_pObjectUsed)
					{
						if (crPointClass.m_dDeviation < m_dDeviation)
						{
							sRetVal = crPointClass;
						}
						else
						{
							sRetVal = this;
						}
					}
					break;
				case IwPointClassType.Edge:
					if (crPointClass.m_ePointClass == IwPointClassType.Vertex)
					{
						sRetVal = crPointClass;
					}
					else
					{
						sRetVal = this;
					}
					break;
				case IwPointClassType.Face:
					if (crPointClass.m_ePointClass == IwPointClassType.Vertex || crPointClass.m_ePointClass == IwPointClassType.Edge)
					{
						sRetVal = crPointClass;
					}
					else
					{
						sRetVal = this;
					}
					break;
				case IwPointClassType.Region:
					if (crPointClass.m_ePointClass == IwPointClassType.Vertex || crPointClass.m_ePointClass == IwPointClassType.Edge || crPointClass.m_ePointClass == IwPointClassType.Face)
					{
						sRetVal = crPointClass;
					}
					else
					{
						sRetVal = this;
					}
					break;
			}
			return sRetVal;
		}

		/// <summary>
		/// Only Edge and Face classifications are updated. Any other type leaves the parameters and
		/// deviation unchanged.
		/// </summary>
		public void ComputePointParameters(IwVector3d crPoint)
		{

			if (m_ePointClass == IwPointClassType.Edge)
			{
				IwEdge pEdge = (IwEdge)m_pObjectUsed;
				IwCurve pCurve = pEdge.Curve;

				Boolean bDropped;
				double dCurveParam, dDeviation;
				// The search tolerance is 100 times the edge tolerance, so points somewhat off the
				// edge can still be dropped onto it.
				pCurve.DropPoint(pEdge.Interval, crPoint, null, pEdge.Tolerance * 100.0, null, out bDropped, out dCurveParam, out dDeviation );
				if (!bDropped)
				{
					IwAssert.Fails();
				}

				this.m_dDeviation = dDeviation;
				this.m_dCrvParameter = dCurveParam;
			}

			if (m_ePointClass == IwPointClassType.Face)
			{
				IwFace pFace = (IwFace)m_pObjectUsed;
				var pSurface = pFace.Surface;
				// The array is taken from the per-thread pool, and the finally block always
				// returns it, including when the solve throws.
				IwSolutionArray pSolutions = IwSolutionArray.RecycleSolution();

				try
				{
					pSurface.GlobalPointSolve(pFace.UVDomain, IwSolverOperationType.Intersect, crPoint, pFace.Tolerance, null, IwSolutionRequestedType.Single, pSolutions);
					if (pSolutions.Size != 1)
					{
						// Try again with new tolerance
						pSurface.GlobalPointSolve(pFace.UVDomain, IwSolverOperationType.Intersect, crPoint, 100.0 * pFace.Tolerance, null, IwSolutionRequestedType.Single, pSolutions);
						if (pSolutions.Size != 1)
						{
							IwAssert.Fails();
						}
					}
					// Index 0 is read even when the retry did not give exactly one solution, so
					// this line depends on the assertion above stopping execution.
					this.m_vSurfUVParameter = new IwVector2d(pSolutions[0].m_vStart[0], pSolutions[0].m_vStart[1]);
					this.m_dDeviation = pSolutions[0].m_vStart.m_dSolutionValue;
				}
				finally
				{
					IwSolutionArray.RecycleSolution(pSolutions);
				}
			}
		}

		public double GetTolerance()
		{
			if (m_ePointClass == IwPointClassType.Vertex)
			{
				return ((IwVertex)m_pObjectUsed).Tolerance;
			}  
			else if (m_ePointClass == IwPointClassType.Edge)
			{
				return ((IwEdge)m_pObjectUsed).Tolerance;
			}  
			else if (m_ePointClass == IwPointClassType.Face)
			{
				return ((IwFace)m_pObjectUsed).Tolerance;
			}  
			else
			{
				// Region, Unknown and every other type report a tolerance of zero.
				return 0.0;
			}
		}


		/**
		 * @brief Load the point classification from an intersection solution.
		 * 
		 * cpObject			The object on which the point lies.
		 * crSolutionEnd	The solution end the point is on.
		 * lOffset			The offset within the solution end's array to the
		 *					parameterization.
		 */
		public void LoadFromIntersection(object cpObject, IwSolutionEnd crSolutionEnd, int lOffset)
		{
			// These are separate if statements, not else-if, so an object that matches none of the
			// three types leaves the classification untouched.
			if (cpObject is IwVertex)
			{
				this.PointClass = IwPointClassType.Vertex;
				this.ObjectUsed = cpObject;
				this.Deviation = crSolutionEnd.m_dSolutionValue;
			}
			if (cpObject is IwEdge)
			{
				this.PointClass = IwPointClassType.Edge;
				this.ObjectUsed = cpObject;
				this.Deviation = crSolutionEnd.m_dSolutionValue;
				this.CrvParameter = crSolutionEnd[lOffset];
			}
			if(cpObject is IwFace)
			{
				this.PointClass = IwPointClassType.Face;
				this.ObjectUsed = cpObject;
				this.Deviation = crSolutionEnd.m_dSolutionValue;
				// The UV pair is read from two consecutive entries, starting at lOffset.
				this.SurfUVParameter = new IwVector2d(crSolutionEnd[lOffset],crSolutionEnd[1+lOffset]);
			}
		}

		/**
		 * @brief Merge the point classification to a classification based on merging.
		 * 
		 * sVertexPoint		The point to merge to.
		 * dTolerance		The tolerance to use in merging operations.
		 * pOptNewEdges		Optional IwTArray that is populated with all the
		 *					new edges created when performing mergings. If null, don't record
		 *					the edges.
		 * pOptNewVertices	Optional IwTArray that is populated with all the new
		 *					vertices created when performing mergings. If null, don't record the
		 *					vertices.
		 */
		public void Merge(IwVector3d sVertexPoint, double dTolerance, IwTArray<IwEdge> pOptNewEdges, IwTArray<IwVertex> pOptNewVertices)
		{
			if (PointClass == IwPointClassType.Vertex)
			{
				IwVertex pVertex = (IwVertex)ObjectUsed;
				double dLength = sVertexPoint.DistanceBetween(pVertex.Point);
				// The tolerance is raised so that it is at least twice the distance to the target.
				// For example, a distance of 0.3 with a tolerance of 0.4 gives 0.6.
				if (dLength > dTolerance / 2.0)
				{
					dTolerance = 2.0 * dLength;
				}
				if (pVertex.Tolerance < dTolerance)
				{
					pVertex.Tolerance = dTolerance;
				}
				return;
			}
			
			// This behaves like the Vertex branch but reaches the vertex through its use.
			if (PointClass == IwPointClassType.Vertexuse)
			{
				IwVertexuse pVertexuse = (IwVertexuse)ObjectUsed;
				double dLength = sVertexPoint.DistanceBetween(pVertexuse.Vertex.Point);
				if (dLength > dTolerance / 2.0)
				{
					dTolerance = 2.0 * dLength;
				}

				// Increase the vertex tolerance to imply the desired tolerance.
				if (pVertexuse.Vertex.Tolerance < dTolerance)
				{
					pVertexuse.Vertex.Tolerance = dTolerance;
				}

				return;
			}
			
			if (PointClass == IwPointClassType.Edgeuse)
			{
				IwEdge pEdge = (this.ObjectUsed as IwEdgeuse).Edge;
				IwBrep pBrep = pEdge.Brep;
				double dParam = CrvParameter;

				IwEdge pNewEdgeOne, pNewEdgeTwo;
				IwVertex pNewVertex = null;

				IwStatus sts = pBrep.MakeVertexSplitEdge(pEdge, dParam, out pNewEdgeOne, out pNewEdgeTwo, out pNewVertex);

				// When the split fails but still returns a vertex, that vertex's use is adopted.
				// With no vertex, the failure is asserted.
				if (sts != IwStatus.Success && (pNewVertex != null))
				{
					this.m_ePointClass = IwPointClassType.Vertexuse;
					this.m_pObjectUsed = pNewVertex.PrimaryVertexuse;
				} 
				else if (sts != IwStatus.Success)
				{
					IwAssert.Fails();
				}

				// Record the newly created edges.
				if (pOptNewEdges != null && sts == IwStatus.Success)
				{
					pOptNewEdges.Add(pNewEdgeOne);
					pOptNewEdges.Add(pNewEdgeTwo);
				}
				
				// Record the newly created vertex.
				if (pOptNewVertices != null && pNewVertex != null)
				{	
					pOptNewVertices.Add(pNewVertex);
				}
				
				// Update the point classification to use the vertex use and increase the tolerance
				// if necessary.
				this.PointClass = IwPointClassType.Vertexuse;
				// This dereferences the new vertex without a null check, so a failed split that
				// returns no vertex still depends on the assertion above stopping execution.
				this.ObjectUsed = pNewVertex.PrimaryVertexuse;

				double dLength = sVertexPoint.DistanceBetween(pNewVertex.Point);
				if (dLength > dTolerance / 2.0)
				{
					dTolerance = 2.0 * dLength;
				}


				// The new vertex is given at least the tolerance of the edge it split.
				pNewVertex.Tolerance = Math.Max(dTolerance, pEdge.Tolerance);
				pNewVertex.UpdateTolerance();

				return;
			}
			
			if (PointClass == IwPointClassType.Edge)
			{
				IwEdge pEdge = (IwEdge)ObjectUsed;
				IwBrep pBrep = pEdge.Brep;
				double dParam = CrvParameter;

				IwEdge pNewEdgeOne, pNewEdgeTwo;
				IwVertex pNewVertex = null;

				// The edge is split at the stored curve parameter, so that parameter must be
				// current, for example after ComputePointParameters.
				IwStatus sts = pBrep.MakeVertexSplitEdge(pEdge, dParam, out pNewEdgeOne, out pNewEdgeTwo, out pNewVertex);
				

				if (sts != IwStatus.Success && (pNewVertex != null))
				{
					this.m_ePointClass = IwPointClassType.Vertex;
					this.m_pObjectUsed = pNewVertex;
				} else if (sts != IwStatus.Success)
				{
					IwAssert.Fails();
				}

				// Record newly created edges.
				if (pOptNewEdges != null && sts == IwStatus.Success)
				{
					pOptNewEdges.Add(pNewEdgeOne);
					pOptNewEdges.Add(pNewEdgeTwo);
				}
				
				// Record newly created vertex.
				if (pOptNewVertices != null && pNewVertex != null)
				{
					pOptNewVertices.Add(pNewVertex);
				}
				
				// Update the point classificaiton to use the new vertex and increase the
				// tolerance if necessary.
				this.PointClass = IwPointClassType.Vertex;
				this.ObjectUsed = pNewVertex;

				double dLength = sVertexPoint.DistanceBetween(pNewVertex.Point);
				if (dLength > dTolerance / 2.0)
				{
					dTolerance = 2.0 * dLength;
				}


				pNewVertex.Tolerance = Math.Max(dTolerance, pEdge.Tolerance);
				pNewVertex.UpdateTolerance();

				return;
			}
			
			if (PointClass == IwPointClassType.Face)
			{
				IwFace pFace = (IwFace)ObjectUsed;

				IwLoop pLoop;
				IwVertex pVertex;

				// Inserts a new vertex into the face at the target point. This is the only Merge
				// branch that creates topology without checking a returned status.
				pFace.Brep.MakeVertexLoop(pFace, sVertexPoint, out pLoop, out pVertex);

				// Record newly created vertex.
				if (pOptNewVertices != null)
				{
					pOptNewVertices.Add(pVertex);
				}
				
				// Update point classification to use the new vertex and increase the tolerance
				// if necessary.
				this.PointClass = IwPointClassType.Vertex;
				this.ObjectUsed = pVertex;

				// Unlike the edge branches, there is no distance-based widening here, because the
				// vertex is created at the target point itself.
				pVertex.Tolerance = Math.Max(dTolerance, pFace.Tolerance);

				return;
			}
			
			if (PointClass == IwPointClassType.Region)
			{
				IwRegion pRegion = (IwRegion)ObjectUsed;

				IwShell pShell;
				IwVertex pVertex;

				// Inserts a new vertex into the region at the target point. The tolerance then
				// becomes at least the tolerance of the whole Brep.
				pRegion.Brep.MakeShellVertex(pRegion, sVertexPoint, out pShell, out pVertex);

				// Record newly created vertex.
				if (pOptNewVertices != null)
				{
					pOptNewVertices.Add(pVertex);
				}

				// Update point classification to use the new vertex and increase the tolerance
				// if necessary.
				this.PointClass = IwPointClassType.Vertex;
				this.ObjectUsed = pVertex;

				pVertex.Tolerance = Math.Max(dTolerance, pRegion.Brep.Tolerance);

				return;
			}
			// Unknown, Curve, and any other type not handled above reach this point.
			IwAssert.Message(A.ac.ij(1922));
			IwAssert.Fails();
		}

		public void SetIsOnClosedSeam(bool bIsOnClosedSeam)
		{
			m_bIsOnClosedSeam = bIsOnClosedSeam;
		}

		public bool IsOnClosedSeam()
		{
			return m_bIsOnClosedSeam;
		}

		public void Dump()
		{
		}

		public void Draw()
		{
			switch (m_ePointClass) {
				case IwPointClassType.Curve:
					IwCurve pCurve = this.m_pObjectUsed as IwCurve;
					pCurve.DrawWDeriv(pCurve.NaturalInterval, 0);
					pCurve.DrawAt(this.m_dCrvParameter, 0);
					break;
				case IwPointClassType.Vertex:
					((IwVertex)this.m_pObjectUsed).Draw();
					break;
				case IwPointClassType.Edge:
					IwEdge pEdge = (IwEdge)this.m_pObjectUsed;
					pEdge.Draw();
					pEdge.Curve.DrawAt(this.m_dCrvParameter, 0);
					break;
				default:
					break;
			}
		}

		#endregion

		#region Data

		private IwAObject m_pTemporaryObject;
		private IwPointClassType m_ePointClass;
		private object m_pObjectUsed;
		private double m_dDeviation;
		private double m_dCrvParameter;
		private IwVector2d m_vSurfUVParameter;
		private bool m_bIsOnClosedSeam;
		#endregion
  
	}
}
