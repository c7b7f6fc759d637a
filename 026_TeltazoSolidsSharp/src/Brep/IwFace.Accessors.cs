using System;

using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
	public partial class IwFace : IwTopology, IIdentifiable
	{
		public void GetFaceuses(out IwFaceuse rpFaceuse1, out IwFaceuse rpFaceuse2)
		{
			IwAssert.IsTrue(m_pFU != null);
			rpFaceuse1 = m_pFU;
			// A face always has two faceuses: the stored one and its opposite. Both are asserted
			// non-null.
			rpFaceuse2 = m_pFU.OtherFaceuse;
			IwAssert.IsTrue(rpFaceuse2 != null);	
		}

		public override IwBrep Brep
		{
			get
			{
				return UpwardFaceuse.Shell.Brep;
			}
		}

		/// <summary>
		/// The base untrimmed surface of the face
		/// </summary>
		public virtual IwSurface Surface
		{
			get
			{
				IwAssert.IsTrue(m_pSurface !=null);
				return m_pSurface;
			}
			set { m_pSurface = value; }
		}

		/// <summary>
		/// Silhouette curves of the face's surface over the face's UV domain, seen from the eye
		/// point (perspective) or along the view vector in pointOrVector[0]: the 3D curves, made
		/// to dTolerance, go to silhouetteCurves and their UV curves to uvCurves.
		/// </summary>
		public void ComputeSilhouettesOfFace(IwVector3d[] pointOrVector, bool bPerspective, double dTolerance,
			IwTArray<IwCurve> silhouetteCurves, IwTArray<IwCurve> uvCurves)
		{
			Surface.CreateSilhouetteCurves(UVDomain, pointOrVector[0], bPerspective, dTolerance, null, silhouetteCurves, uvCurves);
		}

		/// <summary>
		/// The natural parameterization of the untrimmed surface
		/// </summary>

		public IwExtent2d UVDomain
		{
			get { return m_vUVDomain; }
			set { m_vUVDomain = value; }
		}

		/// <summary>
		/// Gets the upwards oriented faceuse
		/// </summary>
		public IwFaceuse UpwardFaceuse
		{
			get
			{
				IwFaceuse pFU = m_pFU;
				IwAssert.IsTrue(pFU != null);
				// The stored faceuse must have the same orientation as the face; the "upward" side
				// is the one whose loops are traversed.
				IwAssert.IsTrue(pFU.Orientation == IwOrientationType.SameOrientation);
				return pFU;
			}
		}

		/// <summary>
		/// Get the loops for the useful faceuse/s on this face
		/// 
		/// Enumerates trimming curves for all loopuses, so for manifold faces, may iterate faceuse and reverse, depending on component and enumeration order
		/// 
		/// </summary>
		/// <returns></returns>
		public IwTArray<IwLoop> GetLoops()
		{
			IwTArray<IwLoop> loops = new IwTArray<IwLoop>();
			GetLoops(loops);
			return loops;
		}

		/// <summary>
		/// Reverses every loop of the face (outer and inner), so the trimming runs the other way
		/// round on the surface.
		/// </summary>
		public void FlipFaceOrientation()
		{
			foreach (IwLoop pLoop in GetLoops())
			{
				pLoop.FlipLoopOrientation();
			}
		}

		public void GetLoops(IwTArray<IwLoop> rLoops)
		{
			// Clears the output array first, so its old contents are lost. The pooled scratch
			// array is returned in the finally block even when an exception is thrown.
			rLoops.ReSet();
			var loopuses = IwLoopuse.Bin.RecycleArray();
			try
			{
				m_pFU.GetLoopuses(loopuses);
				for (int i = 0; i < loopuses.Size; i++)
				{
					IwLoopuse pLoopuse = loopuses[i];
					IwAssert.IsTrue(pLoopuse != null);
					rLoops.Add(pLoopuse.Loop);
				}
			}
			finally
			{
				IwLoopuse.Bin.RecycleArray(loopuses);
			}
		}

		/// <summary>
		/// The higher level specification of the uncertainty of this component set
		/// </summary>
		public double Tolerance
		{
			get { return m_dTol; }
			set { m_dTol = value; }
		}


		/// <summary>
		/// Gets the upward and inner edgeuses
		/// 
		/// For manifold faces will return all edge uses ordered from upwards loopuses followed by upward inner loopuse
		/// </summary>
		/// <returns></returns>
		public IwTArray<IwEdgeuse> GetUpwardEdgesuses()
		{
			IwTArray<IwEdgeuse> edgeUses = new IwTArray<IwEdgeuse>();
			IwTArray<IwLoopuse> loopUses = GetUpwardLoopuses();

			if (loopUses.Size == 1)
			{
				//only one loop on face, just retrieve its edgeuses
				loopUses[0].GetEdgeuses(edgeUses);
				return edgeUses;
			}

			foreach (IwLoopuse loopUse in loopUses)
			{
				IwTArray<IwEdgeuse> tempEdgeUse = loopUse.GetEdgeuses();
				int sizeCheck = edgeUses.Append(tempEdgeUse);
			}
			return edgeUses;
		}

		/// <summary>
		/// Gets the upward and inner loopuses
		/// </summary>
		public IwTArray<IwLoopuse> GetUpwardLoopuses() 
		{
			IwTArray<IwLoopuse> outerLoopuses = new IwTArray<IwLoopuse>();
			GetUpwardLoopuses(outerLoopuses);
			return outerLoopuses;
		}

		public virtual void GetUpwardLoopuses(IwTArray<IwLoopuse> rLoopuses) 
		{
			UpwardFaceuse.GetLoopuses(rLoopuses);
		}

		/// <summary>
		/// This is the normal as determined by evaluation of the underlying surface
		/// </summary>
		/// <returns></returns>
		public IwVector3d GetNormal()
		{
			IwVector3d vNormal = new IwVector3d();
			// Evaluated at the centre of the UV domain (0.5, 0.5 fractions). On a curved surface
			// this is only the normal at that one point.
			this.Surface.EvaluateNormal(UVDomain.Evaluate(0.5, 0.5), true, true, out vNormal);

			return vNormal;
		}

		public IwTArray<IwVertex> GetVertices()
		{
			IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();
			GetVertices(vertices);
			return vertices;
		}

		public virtual void GetVertices(IwTArray<IwVertex> rVertices)
		{
			rVertices.ReSet();
			IwFaceuse pFaceUse = UpwardFaceuse;
			var loopUses = IwLoopuse.Bin.RecycleArray();
			var vertices = IwVertex.Bin.RecycleArray();
			try
			{
				pFaceUse.GetLoopuses(loopUses);

				for (int i = 0; i < loopUses.Size; i++)
				{
					loopUses[i].GetVertices(vertices);
					int check = rVertices.Append(vertices);
				}
			}
			finally
			{
				IwLoopuse.Bin.RecycleArray(loopUses);
				IwVertex.Bin.RecycleArray(vertices);
			}
		}

		public IwTArray<IwEdge> GetEdges()
		{
			IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
			GetEdges(edges);
			return edges;
		}

		/// <summary>
		/// Scratch arrays of GetEdges, one pair per thread.
		/// </summary>
		[ThreadStatic]
		static IwTArray<IwLoopuse> bti;
		[ThreadStatic]
		static IwTArray<IwEdge> btj;

		public virtual void GetEdges(IwTArray<IwEdge> rEdges)
		{
			rEdges.ReSet();
			IwFaceuse pFaceUse = UpwardFaceuse;
			// The scratch arrays are reused between calls, which makes this method non-reentrant;
			// each GetEdges call on the loopuses overwrites edges before it is appended.
			if (bti == null) { bti = new IwTArray<IwLoopuse>(); }
			if (btj == null) { btj = new IwTArray<IwEdge>(); }

			var loopUses = bti;
			var edges    = btj;

			//ensure we are using the oriented face here
			//this is due to the morph algorithm sorting oriented faces, which may have previously
			//had their edges traversed in opposite directions
			pFaceUse.GetLoopuses(loopUses);

			for (int i = 0; i < loopUses.Size; i++)
			{
				loopUses[i].GetEdges(edges);
				int check = rEdges.Append(edges);
			}
		}

		/// <summary>
		/// Inserts the loop within the face
		/// </summary>
		/// <param name="pLoopToInsert"></param>
		/// <param name="insertAtBeginning"></param>
		public void InsertLoop(IwLoop pLoopToInsert, bool insertAtBeginning = false)
		{
			// Notifying before the edit clears the natural-trim state, the cached trim boundary
			// and the trimmed-surface cache.
			Notify(IwNotifyOperation.PreEditNotification, null, null);			

			IwLoopuse pLoopUse1, pLoopUse2;
			pLoopToInsert.GetLoopuses(out pLoopUse1, out pLoopUse2);

			IwFaceuse pFaceUse1, pFaceUse2;
			GetFaceuses(out pFaceUse1, out pFaceUse2);

			// Both faceuses get the matching loopuse at the same end, so the two sides keep
			// parallel loop order.
			if(!insertAtBeginning)
			{
				pFaceUse1.PostInsert(pLoopUse1);
				pFaceUse2.PostInsert(pLoopUse2);
			}
			else
			{
				pFaceUse1.PreInsert(pLoopUse1);
				pFaceUse2.PreInsert(pLoopUse2);
			}		
		}

		public bool IsNaturallyTrimmed() { return m_bNaturalTrimming; }

		public void FaceIntersect(IwFace pOtherFace, double d3DApproximationTolerance, double pdAngleToleranceDeg, IwTArray<IwCurve> r3DCurves, IwTArray<IwCurve> pOptThisUVCurves, IwTArray<IwCurve> pOptOtherUVCurves, IwTArray<IwVector3d> pOpt3DPoints, IwTArray<IwCurveClass> pOptThisCrvClasses, IwTArray<IwCurveClass> pOptOtherCrvClasses)
		{
			r3DCurves.ReSet();
			if (pOptThisUVCurves != null) { pOptThisUVCurves.ReSet(); }
			if (pOptOtherUVCurves != null) { pOptOtherUVCurves.ReSet(); }
			if (pOptThisCrvClasses != null) { pOptThisCrvClasses.ReSet(); }
			if (pOptOtherCrvClasses != null) { pOptOtherCrvClasses.ReSet(); }

			IwTArray<IwCurve> trace3dCurves = new IwTArray<IwCurve>();
			IwTArray<IwCurve> trace1UvCurves = new IwTArray<IwCurve>();
			IwTArray<IwCurve> trace2UvCurves = new IwTArray<IwCurve>();
			IwTArray<double> tolerances = new IwTArray<double>();
			IwTArray<IwTsectCurveType> curveTypes = new IwTArray<IwTsectCurveType>();
			bool[] closed = new bool[] { true, true };

			IwSurface pThisSurface = Surface;
			IwSurface pOtherSurface = pOtherFace.Surface;
			// Degrees are converted to radians; for example, 1 degree becomes about 0.01745.
			double lAngleTolerance = pdAngleToleranceDeg * Math.PI / 180;

			pThisSurface.GlobalSurfaceIntersect(UVDomain, pOtherSurface, pOtherFace.UVDomain, closed, d3DApproximationTolerance, lAngleTolerance, trace3dCurves, trace1UvCurves, trace2UvCurves, curveTypes, tolerances);

			for (int i = 0; i < trace3dCurves.Size; i++)
			{
				IwCurve p3DCurve = trace3dCurves[i];
				IwCurve pThisUVCurve = trace1UvCurves[i];
				IwCurve pOtherUVCurve = trace2UvCurves[i];

				IwCurve untrimmedCurve = p3DCurve;
				// Each intersection trace is classified against both faces over its full natural
				// interval, and only the portion inside both faces is extracted.
				IwCurveClass pThisCrvClass = new IwCurveClass(untrimmedCurve, untrimmedCurve.NaturalInterval, pThisUVCurve, d3DApproximationTolerance);
				IwAssert.NotNull(pThisCrvClass);
				this.CurveOnClassify(true, pThisCrvClass);

				IwCurveClass pOtherCrvClass = new IwCurveClass(p3DCurve, p3DCurve.NaturalInterval, pOtherUVCurve, d3DApproximationTolerance);
				IwAssert.NotNull(pOtherCrvClass);
				pOtherFace.CurveOnClassify(true, pOtherCrvClass);

				var old3DCurves = new IwTArray<IwCurve>(16);
				var oldThisUVCurves = new IwTArray<IwCurve>(16);
				var oldOtherUVCurves = new IwTArray<IwCurve>(16);
				var old3DPoints = new IwTArray<IwVector3d>(16);
				pThisCrvClass.ExtractGeometry(pOtherCrvClass, old3DCurves, oldThisUVCurves, oldOtherUVCurves, old3DPoints);

				int check = r3DCurves.Append(old3DCurves);
				if (pOptThisUVCurves != null) { check = pOptThisUVCurves.Append(oldThisUVCurves); }
				if (pOptOtherUVCurves != null) { check = pOptOtherUVCurves.Append(oldOtherUVCurves); }
				if (pOpt3DPoints != null) { check = pOpt3DPoints.Append(old3DPoints); }
				if (pOptThisCrvClasses != null) { pOptThisCrvClasses.Add(pThisCrvClass); }
				if (pOptOtherCrvClasses != null) { pOptOtherCrvClasses.Add(pOtherCrvClass); }
			}
		}

		public void FindIfNaturallyTrimmed(out IwExtent2d rUVDomain, out bool rbIsNaturallyTrimmed)
		{
			rbIsNaturallyTrimmed = false;
			rUVDomain = new IwExtent2d(new IwVector2d(0, 0), new IwVector2d(1, 1));
			IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
			IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
			IwTArray<int> consistOccurs = new IwTArray<int>();

			try
			{
				GetEdges(edges);
				// More than five edges cannot bound a single four-sided trim, so the search stops
				// early and the outputs keep their defaults: not trimmed, unit domain.
				if (edges.Size > 5) { return; };

				CreateOrientedTrimBoundary(true, true, consistOccurs, curves);

				// Requires exactly one boundary made of exactly four curves.
				if (consistOccurs.Size != 1 || curves.Size != 4) { return; };

				IwExtent3d bboxFace = new IwExtent3d();
				IwExtent3d bbox = new IwExtent3d();
				for (int i = 0; i < curves.Size; i++)
				{
					IwCurve curve = curves[i];
					curve.CalculateBoundingBox(curve.NaturalInterval, ref bbox);
					if (i == 0)
					{
						bboxFace = bbox;
					}
					else
					{
						bboxFace.Union(bbox, ref bboxFace);
					}
					IwVector3d diag = bbox.DiagonalVector;

					// A trim curve whose box has both an X and a Y extent above 1e-12 is diagonal
					// or curved, so the face is not rectangularly trimmed. The curves are taken to
					// lie in UV space, with X as U and Y as V.
					if (diag.x > 1e-12 && diag.y > 1e-12) { return; } // if both diagonal components are non-zero the curve is not axis aligned
				}

				IwVector2d newMin = new IwVector2d(bboxFace.Min.x, bboxFace.Min.y);
				IwVector2d newMax = new IwVector2d(bboxFace.Max.x, bboxFace.Max.y);
				IwExtent2d uvDom = Surface.NaturalUVDomain;

				// The union box is clamped to the surface's natural domain, so the reported domain
				// never extends past the surface.
				newMin = uvDom.ClampPoint2d(newMin);
				newMax = uvDom.ClampPoint2d(newMax);

				//set the output
				rUVDomain.SetMinMax(newMin, newMax);
				rbIsNaturallyTrimmed = true;
			}
			finally
			{
				edges.Dispose();
				curves.Dispose();
				consistOccurs.Dispose();
			}
		}

		public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1 = null, IwAObject pData2 = null)
		{
			if (eNotifyOperation == IwNotifyOperation.PreEditNotification)
			{
				SetFlag(ListNodeBitFlags.WasModifiedBitFlag);

				// Any edit invalidates the rectangular-trim shortcut; FindIfNaturallyTrimmed must
				// run again to restore it.
				m_bNaturalTrimming = false;

				//we need to set faceWasModified flag on the trimmed surface cache object
				//in order to reset this face when trimming
				IwSurfaceCacheRef cacheRef = (IwSurfaceCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, Surface);
				if (cacheRef != null) 
				{
					cacheRef.FaceWasModified = true;
				}
				
				TrimBoundary = null;		
			}
			base.Notify(eNotifyOperation, pData1, pData2);
		}

		public void OutputGraphics(int lMode, bool bDoShading, bool bReverseNormals, 
			double dChordHeightTolerance, double dAngleTolerance, int lCrossHatchUCount, 
			int lCrossHatchVCount, double dCrossHatchLineWidth, double dCrossHatchKnotLineWidth)
		{
		}

		public void OutputPolygons(double dSurfaceChordHeightTolerance, double dCurveChordHeightTolerance,
			bool bReverseNormals, IwPolygonOutputCallback rPolygonOutput)
		{
		}

		public void RemoveLoop(IwLoop pLoopToRemove)
		{
			// Sends the pre-edit notification before unlinking the loopuses, so caches never
			// describe the old loops.
			Notify(IwNotifyOperation.PreEditNotification, null, null);

			IwLoopuse pLoopUse1, pLoopUse2;
			pLoopToRemove.GetLoopuses(out pLoopUse1, out pLoopUse2);

			IwFaceuse pFaceUse1 = pLoopUse1.Faceuse;
			IwAssert.NotNull(pFaceUse1);

			IwFaceuse pFaceUse2 = pLoopUse2.Faceuse;
			IwAssert.NotNull(pFaceUse2);

			pFaceUse1.Remove(pLoopUse1);
			pFaceUse2.Remove(pLoopUse2);
		}

		/// <summary>
		/// Given a periodic face that is separated (via facelist/ removeloop) into two faces (see above / below), checks a curve along one
		/// of the edges'uses of the sharedFace, intersects the curve with the face's uv curves, and assigns the loop appropriately
		/// such that when tesselated this face will be outer
		/// </summary>
		/// <param name="newFaceOfPeriodicLoop">The newly created face from the periodic loop, containing the non-hole loop </param>
		/// <param name="loopOfOldFace">The current loop in the sharedFace - will be parented to the new face after the operation</param>
		/// <param name="loopOfNewFace">The loop that is on the newly created face </param>
		/// <param name="swapLoop">Whether or not the loopOfNewFace and loopOfOldFace must be swapped</param>
		/// <param name="loopsToMoveToNewFace">The loops to move to the new face.</param>
		public void PeriodicLoopClassify(IwFace newFaceOfPeriodicLoop, IwLoop loopOfOldFace, IwLoop loopOfNewFace, out bool swapLoop, IwTArray<IwLoop> loopsToMoveToNewFace)
		{
			swapLoop = false;
			loopsToMoveToNewFace.ReSet();

			IwSurface pThisSurface = Surface;
			IwPeriodicUVDomain pUvDomain = pThisSurface.PeriodicUVDomain;

			IwTArray<IwEdgeuse> edgeuses = IwEdgeuse.Bin.RecycleArray();
			IwTArray<IwEdgeuse> otherEdgeuses = IwEdgeuse.Bin.RecycleArray();
			var loops = IwLoop.Bin.RecycleArray();

			try
			{
				IwLoopuse upperNewLoopUse, lowerNewLoopUse;
				loopOfNewFace.GetLoopuses(out upperNewLoopUse, out lowerNewLoopUse);
				upperNewLoopUse.GetEdgeuses(edgeuses);

				IwEdge pTestEdge = null;

				//loop around until we find an edge that resides
				//on the old loop. Skipping really small edges
				//just to try to attain better tolerance.

				foreach (IwEdgeuse pEdgeuse in edgeuses)
				{
					pEdgeuse.Edge.GetEdgeuses(otherEdgeuses);

					foreach(IwEdgeuse pOtherEdgeuse in otherEdgeuses)
					{
						//Found edge on the other loop.
						if (pOtherEdgeuse.Loopuse.Loop == loopOfOldFace)
						{
							//Make sure the trim curve isn't very small, if so, try to loop untill we find a better one.
							IwExtent3d bbox = IwExtent3d.Empty;
							pEdgeuse.UVTrimCurve.CalculateBoundingBox(ref bbox);
							IwVector3d bboxDiag = bbox.DiagonalVector;
							double minDist = 0;
							if (pUvDomain.IsPeriodicU)
							{
								IwVector2d uvDiag = pUvDomain.DiagonalVector;
								minDist = uvDiag.x / 100;
								if (bboxDiag.x < minDist)
								{
									continue;
								}
							}
							if (pUvDomain.IsPeriodicV)
							{
								IwVector2d uvDiag = pUvDomain.DiagonalVector;
								minDist = uvDiag.y / 100;
								if (bboxDiag.y < minDist)
								{
									continue;
								}
							}

							//Found a good edge.
							pTestEdge = pEdgeuse.Edge;
							break;
						}
					}

					if (pTestEdge != null)
					{
						break;
					}
				}
				
				// If every shared edge was too small, no test edge is found and this assertion
				// fails.
				IwAssert.NotNull(pTestEdge);
				
				IwVector3d testPt;
				pTestEdge.EvaluatePoint(0.5, out testPt);
				IwVector2d testUv;
				pThisSurface.DropPoint(testPt, out testUv);

				// The isoparametric curve runs across the periodic direction through the test
				// point, so it crosses the loop boundaries the face was split along. U takes
				// priority when both directions are periodic.
				IwCurve pPeriodicCurve = null;
				if (pUvDomain.IsPeriodicU)
				{
					pThisSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, testUv.x, Tolerance, out pPeriodicCurve);
				}
				else if (pUvDomain.IsPeriodicV)
				{
					pThisSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, testUv.y, Tolerance, out pPeriodicCurve);
				}
				else
				{
					IwAssert.Fails();
				}

				double tolerance = Tolerance;

				IwCurveClass pCrvClass = new IwCurveClass(pPeriodicCurve, pPeriodicCurve.NaturalInterval, null, tolerance);
				CurveOnClassify(false, pCrvClass, true, null);

				for (int i = 0; i < pCrvClass.Size; i++)
				{
					IwCurveInterval pInterval = pCrvClass[i];
					
					IwVertexuse pVertexUse;
					IwEdgeuse pEdgeUse;
					bool bHasPoint;
					bool bDefined;
					bool bHasUv;
					//At the GetFaceIntervalEndData it was simpler to merely get the Loop rather than the Loopuse
					pCrvClass.ClassifyFaceIntervalEnd(this, pInterval, true, out bHasPoint, out pVertexUse, out pEdgeUse, out bHasUv, out bDefined);

					// An end with a point and a UV resolves to a loop through its vertexuse or
					// edgeuse; when both are present the edgeuse's loop wins. Anything else adds
					// null so the pairing of entries stays aligned.
					if (bHasPoint && bHasUv)
					{
						IwLoop pLoop = null;
						if (pVertexUse != null)
						{
							pLoop = pVertexUse.Loopuse.Loop;
						}
						if (pEdgeUse != null)
						{
							pLoop = pEdgeUse.Loopuse.Loop;
						}
						loops.Add(pLoop);
					}
					else
					{
						loops.Add(null);
					}

					pCrvClass.ClassifyFaceIntervalEnd(this, pInterval, false, out bHasPoint, out pVertexUse, out pEdgeUse, out bHasUv, out bDefined);

					if (bHasPoint && bHasUv)
					{
						IwLoop pLoop = null;
						if (pVertexUse != null)
						{
							pLoop = pVertexUse.Loopuse.Loop;
						}
						if (pEdgeUse != null)
						{
							pLoop = pEdgeUse.Loopuse.Loop;
						}
						loops.Add(pLoop);
					}
					else
					{
						loops.Add(null);
					}
				}

				//This sequence removes the invalid results from the class operation
				while(loops[0] == null)
				{
					loops.RemoveAt(0);
				}
				IwLoop pFirstLoop = loops[0];

				while(loops.LastElement == null)
				{
					loops.RemoveLast();
				}
				IwLoop pSecondLoop = loops.LastElement;

				// After trimming, index 0 and the last index hold non-null loops. Entries are read
				// in pairs (i, i+1) starting at 1, pairing the end of one interval with the start
				// of the next, so each pair spans one boundary crossing between consecutive
				// intervals.
				for (int i = 1; i + 1 < loops.Size; i+=2)
				{
					IwLoop test1 = loops[i];
					IwLoop test2 = loops[i+1];

					// The old loop followed by an unresolved end marks the first crossing;
					// whichever of the first and last loops is outer decides the swap, and the
					// other one is moved to the new face.
					if (test1 == loopOfOldFace && test2 == null) //found first entry
					{
						if(pFirstLoop.IsOuterLoop())
						{
							swapLoop = false;
							loopsToMoveToNewFace.Add(pSecondLoop);
							return;
						}
						else if(pSecondLoop.IsOuterLoop())
						{
							swapLoop = true;
							loopsToMoveToNewFace.Add(pFirstLoop);
							return;
						}
						else
						{
							IwAssert.Fails();
							break;
						}
					}
					else if (test2 == loopOfOldFace && test1 == null) //found second entry
					{
						if(pFirstLoop.IsOuterLoop())
						{
							swapLoop = true;
							loopsToMoveToNewFace.Add(pSecondLoop);
							return;
						}
						else if(pSecondLoop.IsOuterLoop())
						{
							swapLoop = false;
							loopsToMoveToNewFace.Add(pFirstLoop);
							return;
						}
						else
						{
							IwAssert.Fails();
							break;
						}
					}
				}
			}
			finally
			{
				IwEdgeuse.Bin.RecycleArray(edgeuses);
				IwEdgeuse.Bin.RecycleArray(otherEdgeuses);
				IwLoop.Bin.RecycleArray(loops);
			}
			
			// Reached only when no pair matched the old loop; the out value then stays false and
			// no loops are added for moving.
			swapLoop = false; //If we didn't find, set to default.
		}
	}
}
