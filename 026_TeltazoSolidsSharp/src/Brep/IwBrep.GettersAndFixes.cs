/*
 * Repairs and queries the topology of a boundary representation. The fix methods each change the
 * model. One flips faces whose loops run the wrong way, found by classifying an isoparametric
 * curve against the face. One splits faces at C0 breaks. One re-adds the faces around non-manifold
 * edges as fresh copies. One merges a lamina edge into another edge. Most getters for edges,
 * faces, CEdges, CFaces and vertices return the cached linked list when its head is set. Otherwise
 * they rebuild the list by walking surface owners, loopuses and their edgeuses or vertexuses, with
 * an IwHashArray around the output array to drop duplicates. Curve and surface getters join the
 * geometry owned by edges or faces with that of CEdges or CFaces.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.BrepOperations;
using System.Linq;


namespace Teltazo.SolidsSharp.Brep
{
	public partial class IwBrep : IwTopology, ISerializable
	{
		/// <summary>
		/// Returns Success on every path and flips the face only when a test finds it reversed. A
		/// surface closed in both U and V is judged by the loop orientation alone: several loops
		/// are accepted as they are, and a single loop is flipped unless it is counterclockwise or
		/// unknown. Any other surface is tested through the edges of the first loop only. The first
		/// edge that runs along the processing direction decides the result, and edges that do not
		/// run that way are passed over.
		/// </summary>
		public IwStatus FixBadFaceOrientations(IwFace pFace, IwSurface pTmpSurface = null)
		{
			IwSolutionArray solutions = new IwSolutionArray(4);
			double dTol = pFace.Tolerance;
			IwSurface pSurface = pFace.Surface;

			IwTArray<IwLoop> pLoops = new IwTArray<IwLoop>();
			pFace.GetLoops(pLoops);

			bool bFlipOrientation = false;
			bool bIsProcU = true;

			var natualUVDomain = pSurface.NaturalUVDomain;
			// bIsProcU becomes false only when the surface is closed in V but not in U, so the
			// later isoparametric curve runs in V instead of U.
			if (pSurface.IsClosed(natualUVDomain, IwSrfParamType.VDirection, dTol))
			{
				if (pSurface.IsClosed(natualUVDomain, IwSrfParamType.UDirection, dTol))
				{
					// the loops will go in CCW direction, and that's OK. Skip.
					if (pLoops.Size > 1)
						return IwStatus.Success;

					pFace.GetLoops(pLoops);
					pFace.ComputeLoopOrientation(pLoops[0], out IwOrientationType eLoopOrientation, null, true, out _);
					if (eLoopOrientation == IwOrientationType.CounterClockwiseOrientation || eLoopOrientation == IwOrientationType.UnknownOrientation)
						return IwStatus.Success;

					bFlipOrientation = true;
				}
				else
					bIsProcU = false;
			}
			if (!bFlipOrientation)
			{
				IwLoop pLoop = pLoops[0];

				IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
				pLoop.GetEdges(pEdges);

				// The point solve and the classification run on pTmpSurface. A caller can pass in
				// its own surface; otherwise a copy of the face's surface is made once and reused
				// for every edge.
				if (pTmpSurface == null)
				{
					pSurface.Copy(out pTmpSurface);
				}

				for (int e = 0; e < pEdges.Size; e++)
				{
					IwCurve pCurve = pEdges[e].Curve;

					double dParam = pEdges[e].Interval.Evaluate(0.4895);
					pCurve.Evaluate1st(dParam, true, out IwVector3d v3TestPoint, out IwVector3d v3Derivative1st);

					// Find a surface parameter that matches the 3D test point picked off the edge curve
					pTmpSurface.GlobalPointSolve(natualUVDomain, IwSolverOperationType.Minimize, v3TestPoint, dTol * 10, null, IwSolutionRequestedType.Single, solutions);

					// An edge whose sample point cannot be solved is skipped. If this happens for
					// every edge, no flip takes place.
					if (solutions.Size == 0)
					{
						IwAssert.Message("Failed to solve UV point on surface for 3d point");
						continue;
					}
					IwSolution solution = solutions[0];
					IwVector2d v2Parameters = new IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);

					pSurface.Evaluate1stDerivatives(v2Parameters, true, true, out _, out IwVector3d vU, out IwVector3d vV);

					// Note a potential issue here.
					// As it gets closer to the pole (isoparm is small) it is computationally difficult to tell if the normal is pointing in or out.
					// So two things are done to attempt to alleviate this.
					// 1. the point it picks is about 50% along the curve
					// 2. we make sure that the face does not touch the edge of the surface, (no holes), because at the edge, that causes a singularity, and cannot do a u or v isoparam curve

					// See if we should iso the u or v direction based on the natural boundary direction that needs to close
					if (Math.Abs(v3Derivative1st.Dot(vU)) > Math.Abs(v3Derivative1st.Dot(vV)) == bIsProcU)
					{
						IwCurve pIsoparamCurve = null;
						bool bHasSurfaceSingularity = false;
						if (bIsProcU)
						{
							// The singularity is checked where this isoparametric line meets the
							// minimum boundary of the natural domain, which is the start of the
							// curve built next.
							bHasSurfaceSingularity = pSurface.IsSingularity(new IwVector2d(v2Parameters.x, natualUVDomain.Min.y), out _);
							pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, v2Parameters.x, dTol, out pIsoparamCurve);
						}
						else
						{
							bHasSurfaceSingularity = pSurface.IsSingularity(new IwVector2d(natualUVDomain.Min.x, v2Parameters.y), out _);
							pSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, v2Parameters.y, dTol, out pIsoparamCurve);
						}
						// The curve is classified over its whole natural interval, and the result
						// is split into intervals labelled by how the face contains them.
						IwCurveClass pIsoCurveClass = new IwCurveClass(pIsoparamCurve, pIsoparamCurve.NaturalInterval, null, dTol);

						pFace.CurveOnClassify(false, pIsoCurveClass, true, pTmpSurface);

						IwCurveInterval interval = pIsoCurveClass[0];

						// The condition holds exactly when the start point and the midpoint of the
						// first interval are both on the face, or both off it. In that case the
						// face is kept as it is; when the two differ, the code goes on to flip.
						if ((interval.StartPointClass.PointClass == IwPointClassType.Face || interval.MidPointClass.PointClass != IwPointClassType.Face) &&
							(interval.StartPointClass.PointClass != IwPointClassType.Face || interval.MidPointClass.PointClass == IwPointClassType.Face))
						{
							break;
						}
						// When the start of the curve sits on a singular point and there are
						// several intervals, the decision uses the last interval, comparing its
						// end point with its midpoint by the same rule.
						if (bHasSurfaceSingularity && pIsoCurveClass.Size > 1)
						{
							IwCurveInterval interval2 = pIsoCurveClass[pIsoCurveClass.Size - 1];
							if ((interval2.EndPointClass.PointClass == IwPointClassType.Face || interval2.MidPointClass.PointClass != IwPointClassType.Face) &&
								(interval2.EndPointClass.PointClass != IwPointClassType.Face || interval2.MidPointClass.PointClass == IwPointClassType.Face))
							{
								break;
							}
							bFlipOrientation = true;
							break;
						}
						bFlipOrientation = true;
						break;
					}
				}
			}

			if (bFlipOrientation)
			{
				// After the flip, the parameter-space curves are removed and the UV domain is
				// rebuilt from the trim curves, so that the face's UVDomain matches its new
				// orientation.
				pFace.FlipFaceOrientation();

				pFace.RemoveParameterSpaceCurves();

				IwExtent2d domain = new IwExtent2d();
				pFace.CalculateUVDomainFromTrimCurves(ref domain);
				pFace.UVDomain = domain;
			}

			return IwStatus.Success;
		}

		/// <summary>
		/// Splits every face at C0 discontinuities. The face list is taken once before splitting,
		/// so faces created by a split are not visited again. The split faces are gathered in
		/// pSplitFaceList, which is not returned.
		/// </summary>
		public void FixAllFaceDiscontinuties()
		{
			IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
			IwTArray<IwFace> pSplitFaceList = new IwTArray<IwFace>();

			GetFaces(pFaces);

			for (int pFaceIndex = 0; pFaceIndex < pFaces.Size; pFaceIndex++)
			{
				SubdivideFaceAtDiscontinuities(pFaces[pFaceIndex], pSplitFaceList, IwContinuityType.MathContinuity0);
			}
		}

		/// <summary>
		/// Gathers, without duplicates, every face touching an edge that is neither manifold,
		/// lamina nor wire. These faces are copied into a scratch brep with the same tolerance,
		/// deleted here, and then copied back, so they return with new topology.
		/// </summary>
		public void FixNonManifoldEdges()
		{
			var pBadFaceSet = new IwTArray<IwFace>(64);
			var pTmpFaceList = new IwTArray<IwFace>(64);
			var pEdges = new IwTArray<IwEdge>(256);

			GetEdges(pEdges);

			for (int eIndex = 0; eIndex < pEdges.Size; eIndex++)
			{
				IwEdge e = pEdges[eIndex];
				//continue if manifiold, laminia, or wire edge
				if (e.IsManifold() || e.IsLamina() || e.IsWire()) continue;

				e.GetFaces(pTmpFaceList);
				for (int pTmpFaceIndex = 0; pTmpFaceIndex < pTmpFaceList.Size; pTmpFaceIndex++)
				{
					pBadFaceSet.AddUnique(pTmpFaceList[pTmpFaceIndex]);
				}
			}

			IwBrep pBadFaceBrep = new IwBrep();
			pBadFaceBrep.SetTolerance(Tolerance);
			// The copy has to come before the deletion, because the deletion removes these faces
			// from this brep.
			CopyFaces(pBadFaceSet, pBadFaceBrep);
			EditingEnabled = true;
			DeleteFacesAndSurroundingWireEdgesVertices(pBadFaceSet);

			pBadFaceBrep.GetFaces(pTmpFaceList);
			pBadFaceBrep.CopyFaces(pTmpFaceList, this);
		}

		/// <summary>
		/// Fills rDeformPoints in a fixed order: vertex points, then curve control points, then
		/// surface control points with U as the outer loop. For example, 8 vertices, one curve with
		/// 4 control points and one 3x3 surface give 8 + 4 + 9 = 21 points. The direct casts
		/// require every curve and surface to be a B-spline; any other type throws.
		/// </summary>
		public void GetDeformPoints(
		   IwTArray<IwVector3d> rDeformPoints)
		{
			rDeformPoints.ReSet();

			IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>(64);
			GetVertices(pVertices);

			IwTArray<IwCurve> pCurves;
			IwTArray<IwSurface> pSurfaces;

			// get all the vertices than can be moved
			for (int i = 0; i < pVertices.Size; ++i)
				rDeformPoints.Add(pVertices[i].Point);

			pCurves = new IwTArray<IwCurve>(256);
			pSurfaces = new IwTArray<IwSurface>(256);

			GetCurves(pCurves);

			for (int j = 0; j < pCurves.Size; j++)
			{
				// get all the bs curve control points
				IwBSplineCurve pCurve = (IwBSplineCurve)pCurves[j];

				IwAssert.NotNull(pCurve);

				for (int i = 0; i < pCurve.NumberControlPoints; ++i)
				{
					IwVector3d v3ControlPoint = new IwVector3d();

					IwControlPointFormType eForm =
					   IwControlPointFormType.EuclidianRational;
					// Rational geometry is read in the Euclidean rational form and non-rational
					// geometry in the NonRational form, so the form requested always matches the
					// curve's kind.
					if (!pCurve.IsRational)
						eForm = IwControlPointFormType.NonRational;
					pCurve.GetControlPoint(eForm,
					   i, ref v3ControlPoint, out _);

					rDeformPoints.Add(v3ControlPoint);
				}

			}

			GetSurfaces(pSurfaces);

			for (int j = 0; j < pSurfaces.Size; j++)
			{
				// get all the bs surface control points
				IwBSplineSurface pSurface =
				   (IwBSplineSurface)pSurfaces[j];

				IwAssert.NotNull(pSurface);

				for (int u = 0; u < pSurface.GetNumberControlPoints(IwSrfParamType.UDirection); ++u)
				{
					for (int v = 0; v < pSurface.GetNumberControlPoints(IwSrfParamType.VDirection); ++v)
					{
						IwVector3d v3ControlPoint = new IwVector3d();
						double dWeight;

						IwControlPointFormType eForm =
						   IwControlPointFormType.EuclidianRational;
						if (!pSurface.IsRational())
							eForm = IwControlPointFormType.NonRational;

						pSurface.GetControlPoint(eForm, u, v, out v3ControlPoint, out dWeight);
						rDeformPoints.Add(v3ControlPoint);
					}
				}
			}
		}

		public double Tolerance
		{
			get { return m_dTol; }
		}

		/// <summary>
		/// Returns null when there is no mapper, when the ID is at or beyond the size of the
		/// mapper's array, or when the mapped edge has been disposed. A slot that was never filled
		/// returns null as well.
		/// </summary>
		public IwEdge GetEdgeFromID(int edgeUniqueID)
		{
			if (EdgeIdMapper != null)
			{
				if (edgeUniqueID < EdgeIdMapper.ObjectArray.Size)
				{
					IwEdge edge = EdgeIdMapper[edgeUniqueID];
					if (edge != null)
					{
						if (edge.IsDisposed)
						{
							IwAssert.Message(
									"An Edge is disposed from the brep, but still have Id tag");
							return null;
						}
					}
					return EdgeIdMapper[edgeUniqueID];
				}
			}
			return null;
		}

		/// <summary>
		/// Same lookup rules as GetEdgeFromID, applied to the face mapper.
		/// </summary>
		public IwFace GetFaceFromID(int faceUniqueID)
		{
			if (FaceIdMapper != null)
			{
				if (faceUniqueID < FaceIdMapper.ObjectArray.Size)
				{
					IwFace pFace = FaceIdMapper[faceUniqueID];

					if (pFace != null)
					{
						if (pFace.IsDisposed)
						{
							IwAssert.Message(
								"A Face is disposed from the brep, but still have Id tag");
							return null;
						}
					}
					return pFace;
				}
			}
			return null;
		}

		/// <summary>
		/// Same lookup rules as GetEdgeFromID, applied to the vertex mapper.
		/// </summary>
		public IwVertex GetVertexFromID(int vertexUniqueID)
		{
			if (VertexIdMapper != null)
			{
				if (vertexUniqueID < VertexIdMapper.ObjectArray.Size)
				{
					IwVertex vertex = VertexIdMapper[vertexUniqueID];
					if (vertex != null)
					{
						if (vertex.IsDisposed)
						{
							IwAssert.Message(
									"An Edge is disposed from the brep, but still have Id tag");
							return null;
						}
					}
					return VertexIdMapper[vertexUniqueID];
				}
			}
			return null;

		}

		public IwTArray<IwEdge> GetEdges()
		{
			IwTArray<IwEdge> edgeArray = new IwTArray<IwEdge>();
			GetEdges(edgeArray);
			return edgeArray;
		}


		/// <summary>
		/// Uses the cached edge list when it exists. Otherwise the hash array wraps rEdges, so
		/// AddUnique appends straight into it and an edge shared by two faces is added once.
		/// </summary>
		public void GetEdges(IwTArray<IwEdge> rEdges)
		{
			if (m_pEdgeListHead != null)
			{
				m_pEdgeListHead.GetListObjects(rEdges);
				return;
			}
			rEdges.ReSet();
			IwTArray<IwEdgeuse> pEdgeUses = new IwTArray<IwEdgeuse>();


			IwHashArray<IwEdge> pEdgeHash = new IwHashArray<IwEdge>(rEdges, 20);

			// Without a surface list, the faces come from GetFaces, which can still read the
			// cached face list.
			if (m_allSurfaces == null)
			{
				foreach (var item in GetFaces())
				{
					foreach (IwLoopuse loopuse in item.GetUpwardLoopuses())
					{
						loopuse.GetEdgeuses(pEdgeUses);

						foreach (IwEdgeuse pEdgeUse in pEdgeUses)
						{
							IwEdge pEdge = pEdgeUse.Edge;
							pEdgeHash.AddUnique(pEdge);
						}
					}
				}
			}
			else
			{
				foreach (IwSurface srf in m_allSurfaces)
				{
					if (!(srf.SurfaceOwner is IwFace pFace)) continue;

					foreach (IwLoopuse loopuse in pFace.GetUpwardLoopuses())
					{
						loopuse.GetEdgeuses(pEdgeUses);

						foreach (IwEdgeuse pEdgeUse in pEdgeUses)
						{
							IwEdge pEdge = pEdgeUse.Edge;
							pEdgeHash.AddUnique(pEdge);
						}
					}
				}
			}
		}

		/// <summary>
		/// Casts the curve's owner to IwEdge, so the owner must be an edge or null. A null owner
		/// leaves rEdges empty, and a CEdge owner contributes all of its edges.
		/// </summary>
		public static void GetEdgesOfCurve(IwCurve pCurve, IwTArray<IwEdge> rEdges)
		{
			rEdges.ReSet();

			IwEdge pEdge = (IwEdge)pCurve.Owner;
			if (pEdge == null)
				return;

			switch (pEdge)
			{
				case IwCEdge cEdge:
					cEdge.GetEdges(rEdges);
					break;

				default:
					rEdges.Add(pEdge);
					break;
			}
		}

		/// <summary>
		/// Casts the surface's owner to IwFace. A null owner leaves rFaces empty, and a CFace owner
		/// expands to its faces.
		/// </summary>
		public static void GetFacesOfSurface(IwSurface pSurface, IwTArray<IwFace> rFaces)
		{
			rFaces.ReSet();

			IwFace pFace = (IwFace)pSurface.SurfaceOwner;
			if (pFace == null)
				return;

			switch (pFace)
			{
				case IwCFace cFace:
					cFace.GetFaces(rFaces);
					break;

				default:
					rFaces.Add(pFace);
					break;
			}

		}

		/// <summary>
		/// Get all the faces
		/// </summary>
		/// <param name="rFaces"></param>
		public void GetFaces(IwTArray<IwFace> rFaces)
		{
			if (m_pFaceListHead != null)
			{
				m_pFaceListHead.GetListObjects(rFaces);
				return;
			}
			rFaces.ReSet();
			if (m_allSurfaces == null)
				return;

			// Each face is reached through the faceuse of its loopuses and added once. Without a
			// cached list or any surfaces, the result is empty.
			IwHashArray<IwFace> pFaceHash = new IwHashArray<IwFace>(rFaces, 20);
			foreach (IwSurface srf in m_allSurfaces)
			{
				if (!(srf.SurfaceOwner is IwFace pFace)) continue;

				foreach (IwLoopuse loopuse in pFace.GetUpwardLoopuses())
				{
					IwFaceuse faceUse = loopuse.Faceuse;
					pFaceHash.AddUnique(faceUse.Face);
				}
			}
		}

		public IwTArray<IwFace> GetFaces()
		{
			IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
			GetFaces(faceArray);
			return faceArray;
		}

		/// <summary>
		/// True if the brep has at least one face.
		/// </summary>
		public bool HasFaces => m_pFaceListHead != null || GetFaces().Size > 0;

		/// <summary>
		/// Retrieves the list of all CEdges containted in the brep.
		/// </summary>
		/// <param name="rCEdges">List of CEdges.</param>
		public void GetCEdges(IwTArray<IwCEdge> rCEdges)
		{
			if (m_pCEdgeListHead != null)
			{
				m_pCEdgeListHead.GetListObjects(rCEdges);
				return;
			}
			rCEdges.ReSet();

			IwHashArray<IwCEdge> pCEdgeHash = new IwHashArray<IwCEdge>(rCEdges, 20);

			// CEdges are found as the owners of the edges' curves, so a CEdge is listed only when
			// at least one of its edges is in the brep.
			foreach (IwEdge item in GetEdges())
			{
				switch (item.Curve.Owner)
				{
					case IwCEdge cEdge:
						pCEdgeHash.AddUnique(cEdge);
						break;

					default:
						continue;
				}
			}
		}

		/// <summary>
		/// Retrieves the list of all CFaces containted in the brep.
		/// </summary>
		/// <param name="rCFaces">List of CFaces.</param>
		public void GetCFaces(IwTArray<IwCFace> rCFaces)
		{
			if (m_pCFaceListHead != null)
			{
				m_pCFaceListHead.GetListObjects(rCFaces);
				return;
			}
			rCFaces.ReSet();

			IwHashArray<IwCFace> pCFaceHash = new IwHashArray<IwCFace>(rCFaces, 20);
			if (m_allSurfaces == null)
				return;

			foreach (IwSurface pSurface in m_allSurfaces)
			{
				// Disposed surfaces are skipped, so a CFace whose surface has been disposed is not
				// listed.
				if (pSurface.IsDisposed) continue;

				switch (pSurface.SurfaceOwner)
				{
					case IwCFace cFace:
						pCFaceHash.AddUnique(cFace);
						break;

					default:
						continue;
				}
			}
		}

		public IwTArray<IwCEdge> GetCEdges()
		{
			IwTArray<IwCEdge> cedgeArray = new IwTArray<IwCEdge>();
			GetCEdges(cedgeArray);
			return cedgeArray;
		}

		public IwTArray<IwCFace> GetCFaces()
		{
			IwTArray<IwCFace> cfaceArray = new IwTArray<IwCFace>();
			GetCFaces(cfaceArray);
			return cfaceArray;
		}

		public void GetCurves(IwTArray<IwCurve> rCurves)
		{
			rCurves.ReSet();
			IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>(256);
			GetEdges(pEdges);

			for (int i = 0; i < pEdges.Size; ++i)
			{
				IwEdge pEdge = pEdges[i];
				IwCurve pCurve = pEdge.Curve;

				// An edge's curve is added only when that edge owns it. Curves owned by a CEdge
				// are added once, from the CEdge loop below, and are not repeated for each edge
				// that shares them.
				if (pCurve.Owner == pEdge)
					rCurves.Add(pCurve);
			}

			IwTArray<IwCEdge> pCEdges = new IwTArray<IwCEdge>(256);

			GetCEdges(pCEdges);

			for (int i = 0; i < pCEdges.Size; ++i)
			{
				IwCurve pCurve = pCEdges[i].Curve;

				rCurves.Add(pCurve);
			}
		}

		public void GetLaminaEdges(IwTArray<IwEdge> rLaminaEdges)
		{
			rLaminaEdges.ReSet();

			IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
			GetEdges(pEdges);

			for (int e = 0; e < pEdges.Size; ++e)
			{
				if (pEdges[e].IsLamina())
					rLaminaEdges.Add(pEdges[e]);
			}
		}

		public IwTArray<IwRegion> GetRegions()
		{
			var regionArray = new IwTArray<IwRegion>();
			GetRegions(regionArray);
			return regionArray;
		}


		public void GetRegions(IwTArray<IwRegion> rRegions)
		{
			GetListObjects(rRegions);
		}


		public IwTArray<IwShell> GetShells()
		{
			IwTArray<IwShell> shellArray = new IwTArray<IwShell>();
			GetShells(shellArray);
			return shellArray;
		}


		public void GetShells(IwTArray<IwShell> rShells)
		{
			rShells.ReSet();
			IwTArray<IwRegion> pRegions = new IwTArray<IwRegion>(64);
			IwTArray<IwShell> pTempShells = new IwTArray<IwShell>(64);
			GetRegions(pRegions);

			// HashSet is used for the method Contains()
			// This is for used to check if current shell has been already added or not.
			HashSet<IwShell> resultedShells = new HashSet<IwShell>();
			for (int i = 0; i < pRegions.Size; ++i)
			{
				pRegions[i].GetShells(pTempShells);

				for (int j = 0; j < pTempShells.Size; j++)
				{
					IwShell pCurShell = pTempShells[j];
					if (!resultedShells.Contains(pCurShell))
					{
						resultedShells.Add(pCurShell);
						rShells.Add(pCurShell);
					}
				}
			}
		}

		public void GetShellVertices(IwTArray<IwVertex> rShellVertices)
		{
			rShellVertices.ReSet();
			IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>();

			GetVertices(pVertices);

			for (int v = 0; v < pVertices.Size; ++v)
			{
				if (pVertices[v].IsShellVertex())
				{
					rShellVertices.Add(pVertices[v]);
				}
			}
		}

		public void GetSurfaces(IwTArray<IwSurface> rSurfaces)
		{
			rSurfaces.ReSet();
			IwTArray<IwFace> pFaces = new IwTArray<IwFace>(256);
			GetFaces(pFaces);

			for (int i = 0; i < pFaces.Size; ++i)
			{
				IwFace pFace = pFaces[i];
				IwSurface pSrf = pFace.Surface;

				// As in GetCurves, a surface owned by a CFace is added once, through the CFace
				// list, and not for each face that shares it.
				if (pSrf.SurfaceOwner == pFace)
					rSurfaces.Add(pSrf);
			}

			IwTArray<IwCFace> pCFaces = new IwTArray<IwCFace>(256);

			GetCFaces(pCFaces);

			for (int i = 0; i < pCFaces.Size; ++i)
			{
				IwSurface pSurface = pCFaces[i].Surface;

				rSurfaces.Add(pSurface);
			}
		}

		public IwTArray<IwVertex> GetVertices()
		{
			IwTArray<IwVertex> vertexArray = new IwTArray<IwVertex>();
			GetVertices(vertexArray);
			return vertexArray;
		}

		public void GetVertices(IwTArray<IwVertex> rVertices)
		{
			if (m_pVertexListHead != null)
			{
				m_pVertexListHead.GetListObjects(rVertices);
				return;
			}
			rVertices.ReSet();
			IwTArray<IwVertexuse> pVertexUses = new IwTArray<IwVertexuse>();

			// Vertexuses from every loopuse of every owning face are merged, so a vertex shared by
			// many faces appears once.
			IwHashArray<IwVertex> pVertexHash = new IwHashArray<IwVertex>(rVertices, 20);
			if (m_allSurfaces == null)
				return;

			foreach (IwSurface srf in m_allSurfaces)
			{
				if (!(srf.SurfaceOwner is IwFace pFace)) continue;

				foreach (IwLoopuse loopuse in pFace.GetUpwardLoopuses())
				{
					loopuse.GetVertexuses(pVertexUses);

					foreach (IwVertexuse pVertexUse in pVertexUses)
					{
						IwVertex pVertex = pVertexUse.Vertex;

						pVertexHash.AddUnique(pVertex);
					}
				}
			}
		}

		public void GetWireEdges(IwTArray<IwEdge> rWireEdges)
		{
			rWireEdges.ReSet();
			IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();

			GetEdges(pEdges);

			for (int e = 0; e < pEdges.Size; ++e)
			{
				IwEdge pEdge = pEdges[e];
				if (pEdge.IsWire())
				{
					rWireEdges.Add(pEdge);
				}
			}
		}

		/// <summary>
		/// Moves the edgeuses of pEdgeToDelete onto pSurvivingEdge and then disposes pEdgeToDelete.
		/// Both ends of the surviving edge must be vertices of the deleted edge; otherwise the
		/// method reports an assert message and returns before anything is changed.
		/// </summary>
		public void GlueEdges(
		   IwEdge pSurvivingEdge,
		   IwOrientationType eRelativeOrientation,
		   double dEdgeGap,
		   IwEdge pEdgeToDelete)
		{
			IwVertex pSrvStartVertex = pSurvivingEdge.Vertex;
			IwVertex pSrvEndVertex = pSurvivingEdge.GetOtherVertex(pSrvStartVertex);
			IwVertex pDelStartVertex = pEdgeToDelete.Vertex;
			IwVertex pDelEndVertex = pEdgeToDelete.GetOtherVertex(pDelStartVertex);

			if (pSrvStartVertex != pDelStartVertex)
			{
				if (pSrvStartVertex != pDelEndVertex)
				{
					IwAssert.Message(
					   "GlueEdges: Cannot mix start and end vertices");
					return;
				}
			}
			if (pSrvEndVertex != pDelStartVertex &&
			   pSrvEndVertex != pDelEndVertex)
			{
				IwAssert.Message(
				   "GlueEdges: Cannot mix start and end vertices");
				return;
			}

			// A non-lamina edge only raises an assert, and the merge still goes ahead.
			if (!pEdgeToDelete.IsLamina())
				IwAssert.Fails();
			// The pre-edit, merge and destruction notifications are all sent before any edgeuse
			// moves, so listeners see the topology as it was before the change.
			Notify(IwNotifyOperation.PreEditNotification);
			pSurvivingEdge.Notify(IwNotifyOperation.PreEditNotification);
			pEdgeToDelete.Notify(IwNotifyOperation.MergeNotification, pSurvivingEdge, pSurvivingEdge);
			pEdgeToDelete.Notify(IwNotifyOperation.DestructionNotification);

			IwTArray<IwFace> pDelFaces = new IwTArray<IwFace>(16);
			pEdgeToDelete.GetFaces(pDelFaces);

			// Notify the adjoining faces that will be affected.
			for (int iFace = 0; iFace < pDelFaces.Size; ++iFace)
			{
				pDelFaces[iFace].Notify(IwNotifyOperation.PreEditNotification);
			}

			IwAssert.IsTrue(
				pSrvStartVertex == pDelStartVertex ||
				pSrvStartVertex == pDelEndVertex);

			IwAssert.IsTrue(
				pSrvEndVertex == pDelStartVertex ||
				pSrvEndVertex == pDelEndVertex);

			IwEdgeuse pDelPrimaryEdgeuse = pEdgeToDelete.PrimaryEdgeuse;
			IwEdgeuse pDelSecondaryEdgeuse = pDelPrimaryEdgeuse.Mate;

			// The UV trim curves are cleared from the moved edgeuses, so they do not keep
			// parameter curves from the deleted edge.
			if (pDelPrimaryEdgeuse.m_pUVTrimCurve != null)
			{
				pDelPrimaryEdgeuse.m_pUVTrimCurve = null;
			}
			if (pDelSecondaryEdgeuse.m_pUVTrimCurve != null)
			{
				pDelSecondaryEdgeuse.m_pUVTrimCurve = null;
			}

			pEdgeToDelete.Remove(pDelPrimaryEdgeuse);
			pEdgeToDelete.Remove(pDelSecondaryEdgeuse);

			// With opposite relative orientation, the two moved edgeuses swap orientations, so
			// they agree with the surviving edge's direction.
			if (eRelativeOrientation == IwOrientationType.OppositeOrientation)
			{
				IwOrientationType eOrientation = pDelPrimaryEdgeuse.Orientation;
				pDelPrimaryEdgeuse.SetOrientation(pDelSecondaryEdgeuse.Orientation);
				pDelSecondaryEdgeuse.SetOrientation(eOrientation);
			}
			pSurvivingEdge.AddOrientedEUPair(pDelPrimaryEdgeuse, pDelSecondaryEdgeuse, pSurvivingEdge.PrimaryEdgeuse);

			double dDelTol = pEdgeToDelete.Tolerance;
			// The new tolerance is the gap plus the larger of the two tolerances, and never less
			// than twice the gap. For example, a gap of 0.01 with tolerances 0.001 and 0.002 gives
			// 0.012, which is raised to 0.02. This replaces 0.002 only because 0.02 is more than
			// 1.1 × 0.002.
			double dTol = dEdgeGap + Math.Max(dDelTol, pSurvivingEdge.Tolerance);
			if (dTol < dEdgeGap * 2.0)
			{
				dTol = dEdgeGap * 2.0;
			}
			if (dTol > pSurvivingEdge.Tolerance * 1.1)
				pSurvivingEdge.Tolerance = dTol;

			pEdgeToDelete.Dispose();
		}


	}
}
