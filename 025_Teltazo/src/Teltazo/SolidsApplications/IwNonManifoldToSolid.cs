/*
 * Repairs a non-manifold polygon mesh held by the creator object so it can be closed into a solid.
 * It sorts faces into an exterior set and an interior set made of their mates. It deletes faces
 * around non-manifold edges and vertices, and splits and nudges apart vertices whose edges form
 * separate sectors. It bridges nearby lamina vertices with wire edges that the creator then fills
 * with faces, and removes lamina regions that ray casts find outside the exterior surface.
 * ExteriorFaces and InteriorFaces are shared state: ExteriorInteriorFaceProcessing rebuilds both
 * in a fixed order, and several steps read them, so it must run before those steps.
 * InteriorExteriorCleanup chains the steps into one pass ending in MakeManifoldAgain on the
 * exterior set.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SolidsApplications
{
	internal class IwNonManifoldToSolid
	{
		#region TheMesshRepair
		/// <summary>
		/// Poly, ClearenceDistance and ShellDistance read through this object on every access, so
		/// replacing Creator switches the mesh that every method here works on.
		/// </summary>
		internal IwCreateFacesOnWirePolyBrep Creator { get; set; }
		internal IwPolyBrep Poly { get { return Creator.Poly; } }
		internal double ClearenceDistance { get { return Creator.ClearenceDistance; } }
		internal double ShellDistance { get { return Creator.ShellDistance; } }

		internal IwNonManifoldToSolid(IwCreateFacesOnWirePolyBrep creator, bool notClosedSolid)
		{
			NotClosedSolid = notClosedSolid;
			Creator = creator;
		}

        /// <summary>
        /// Picks shells that are large both in absolute terms and relative to the whole mesh and
        /// that are at least partly exterior. SplitAndAverageNonManifoldEdgesAndVertices prefers
        /// radials on these shells.
        /// </summary>
        internal HashSet<IwPolyShell> FindNonManifoldShellsToKeep()
        {
          IwTArray<IwPolyFace> ongFaces = Poly.GetPolyFaces();
          HashSet<IwPolyShell> goodLamShells = new HashSet<IwPolyShell>();
          IwTArray<IwPolyFace> shellFaces = IwPolyFace.CreateArray();
          foreach (IwPolyShell shell in Poly.GetPolyShells())
          {
            shell.GetPolyFaces(shellFaces);
            // Integer division: with 5000 faces in the mesh a shell needs more than 50 faces, and
            // it always needs more than 20.
            if (shellFaces.Size > ongFaces.Size / 100 && shellFaces.Size > 20)
            {
              int countExterior = 0;
              IwPolyFace someFace = null;
              foreach (var f in shellFaces)
              {
                if (f.IsExteriorFace)
                {
                  countExterior++;
                  if (someFace == null)
                  {
                    someFace = f;
                  }
                }
              }
              // More than a quarter of the shell must be exterior; for example, a 60-face shell
              // needs at least 16 exterior faces.
              if (countExterior > shellFaces.Size / 4)
              {
                goodLamShells.Add(shell);
              }
            }
          }
          return goodLamShells;
        }
        /// <summary>
        /// ExteriorFaces and InteriorFaces stay null until FindExteriorFaces and FindInteriorFaces
        /// first assign them.
        /// </summary>
        internal HashSet<IwPolyFace> ExteriorFaces { get; set; }
        internal HashSet<IwPolyFace> InteriorFaces { get; set; }
		internal bool NotClosedSolid { get; set; }

		/// <summary>
		/// Rebuilds ExteriorFaces from scratch. It flood-fills each connected region of exterior
		/// faces and keeps only regions of at least minAdjacentFaceCount faces.
		/// </summary>
		internal void FindExteriorFaces(int minAdjacentFaceCount)
		{
			ExteriorFaces = new HashSet<IwPolyFace>();
			IwTArray<IwPolyFace> faces = Poly.GetPolyFaces();
			HashSet<IwPolyFace> usedFaces = new HashSet<IwPolyFace>();
			IwTArray<IwPolyFace> connectedFaces = IwPolyFace.CreateArray();
			foreach (IwPolyFace face in faces)
			{
				// A face already reached from an earlier seed is not seeded again, whether or not
				// its region was kept, so each region is collected once.
				if (usedFaces.Contains(face))
				{
					continue;
				}
				if (!face.IsExteriorFace)
				{
					continue;
				}
				FindConnectedExteriorFaces(face, usedFaces, connectedFaces);
				// Regions smaller than the threshold are dropped entirely;
				// ExteriorInteriorFaceProcessing passes 30.
				if (connectedFaces.Size >= minAdjacentFaceCount)
				{
					foreach (IwPolyFace f in connectedFaces)
					{
						ExteriorFaces.Add(f);
					}
				}
			}
		}

		/// <summary>
		/// Scratch arrays are created on the first call of FindConnectedExteriorFaces and reused on
		/// later calls instead of being allocated each time.
		/// </summary>
		[System.ThreadStatic]
		private IwTArray<IwPolyFace> faceStack_FindConnectedExteriorFaces;

		[System.ThreadStatic]
		private IwTArray<IwPolyEdge> faceEdges_FindConnectedExteriorFaces;

		[System.ThreadStatic]
		private IwTArray<IwPolyEdge> faceEdges2_FindConnectedExteriorFaces;

		/// <summary>
		/// Depth-first fill over an explicit stack that moves across non-lamina edges to radial
		/// faces that are exterior. It adds every face it reaches to both usedFaces and
		/// connectedFaces.
		/// </summary>
		internal void FindConnectedExteriorFaces(IwPolyFace startFace, HashSet<IwPolyFace> usedFaces, IwTArray<IwPolyFace> connectedFaces)
		{
			// Clears the caller's output array, so on return it holds only this region.
			connectedFaces.ReSet();
			if (faceStack_FindConnectedExteriorFaces == null)
			{
				faceStack_FindConnectedExteriorFaces = IwPolyFace.CreateArray();
				faceEdges_FindConnectedExteriorFaces = IwPolyEdge.CreateArray();
				faceEdges2_FindConnectedExteriorFaces = IwPolyEdge.CreateArray();
			}
			IwTArray<IwPolyFace> faceStack = faceStack_FindConnectedExteriorFaces;
			IwTArray<IwPolyEdge> faceEdges = faceEdges_FindConnectedExteriorFaces;
			IwTArray<IwPolyEdge> faceEdges2 = faceEdges2_FindConnectedExteriorFaces;
			faceStack.Add(startFace);
			connectedFaces.Add(startFace);
			// Faces are marked when pushed rather than when popped, which keeps a face from being
			// stacked twice.
			usedFaces.Add(startFace);
			while (faceStack.Size > 0)
			{
				IwPolyFace face = faceStack.LastElement;
				faceStack.RemoveLast();
				face.GetPolyEdges(faceEdges);
				IwVector3d normal = face.GetNormal(true);
				foreach (IwPolyEdge edge in faceEdges)
				{
					// A lamina edge has no face across it, so it ends the region there.
					if (edge.IsLamina())
					{
						continue;
					}
					IwPolyFace otherFace = edge.Radial.PolyFace;
					if (usedFaces.Contains(otherFace))
					{
						continue;
					}
					if (!otherFace.IsExteriorFace)
					{
						continue;
					}
					faceStack.Add(otherFace);
					usedFaces.Add(otherFace);
					connectedFaces.Add(otherFace);
				}
			}
		}

		/// <summary>
		/// Splits a vertex whose edges fall into more than one sector. It gives each extra sector
		/// its own vertex at the same point and returns those vertices through newVertices.
		/// </summary>
		internal bool CanSplitNonManifoldVertex(IwPolyVertex vertex, out IwTArray<IwPolyVertex> newVertices)
		{
			newVertices = null;
			IwTArray<IwPolyEdge> vPolyEdges = IwPolyEdge.CreateArray();
			IwTArray<int> counts = new IwTArray<int>();
			IwTArray<IwPolyEdge> nmEdges = new IwTArray<IwPolyEdge>();
			HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
			// Edges come back grouped by sector, and counts[i] is the size of the i-th consecutive
			// block; for example, counts {3,2} means edges 0-2, then edges 3-4.
			vertex.FindConnectedEdgeSectors(vPolyEdges, counts);
			// With a single sector nothing is split, newVertices stays null and the result is
			// false.
			if (counts.Size > 1)
			{
				newVertices = new IwTArray<IwPolyVertex>();
				IwTArray<IwTArray<IwPolyEdge>> segments = new IwTArray<IwTArray<IwPolyEdge>>();
				int currentEdgeIdx = 0;
				for (int i = 0; i < counts.Size; i++)
				{
					bool allCombosCheck = false;
					for (int j = 0; j < counts[i]; j++)
					{
						// A sector holding any edge recorded from an earlier kept sector is
						// treated as already covered and skipped, and the index jumps past its
						// block.
						if (usedEdges.Contains(vPolyEdges[j + currentEdgeIdx]))
						{
							allCombosCheck = true;
						}
					}
					if (!allCombosCheck)
					{
						IwTArray<IwPolyEdge> segment = new IwTArray<IwPolyEdge>();
						segments.Add(segment);
						for (int j = 0; j < counts[i]; j++)
						{
							segment.Add(vPolyEdges[currentEdgeIdx++]);
							// Records the non-manifold radials that share this edge's start
							// vertex, so later sectors containing them are skipped.
							segment.LastElement.GetAllNonManifoldRadialsWithSameStartVertex(nmEdges);
							foreach (var e2 in nmEdges)
							{
								usedEdges.Add(e2);
							}
						}
					}
					else
					{
						currentEdgeIdx += counts[i];
					}
				}
				// The first kept segment stays on the original vertex and each later one moves to
				// a new vertex, so two segments yield one new vertex. The result is true even if
				// skipping left one segment and newVertices empty.
				for (int i = 1; i < segments.Size; i++)
				{
					IwPolyVertex newVertex = new IwPolyVertex(vertex.Point, vertex.Tolerance);
					Poly.VertexListHead.PostInsert(newVertex);
					foreach (IwPolyEdge edge in segments[i])
					{
						vertex.RemovePolyEdge(edge);
						newVertex.AddPolyEdge(edge);
					}
					newVertices.Add(newVertex);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Handles non-manifold edges and vertices in stages. It re-pairs radial links at edges
		/// touching a kept shell, then splits pinched vertices, then rejoins pairs the split left
		/// coincident, and finally splits their vertices again with a stronger pull.
		/// </summary>
		internal void SplitAndAverageNonManifoldEdgesAndVertices()
		{
            HashSet<IwPolyShell> goodLamShells = FindNonManifoldShellsToKeep();
			IwTArray<IwPolyEdge> polyEdges = Poly.GetPolyEdges();
			IwTArray<IwPolyEdge> nonManifoldEdges = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> handledEdgeStartEdge1 = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> handledEdgeEndEdge1 = IwPolyEdge.CreateArray();
			foreach (IwPolyEdge edge in polyEdges)
			{
				if (!edge.IsNonManifold())
				{
					continue;
				}
				edge.GetAllNonManifoldRadials(nonManifoldEdges);
				// Only edges with exactly eight non-manifold radials are handled; any other count
				// is reported through IwAssert and the edge is left alone.
				if (nonManifoldEdges.Size != 8)
				{
					IwAssert.Message("Unhandled case in SplitAndAverageNonManifoldEdgesAndVertices");
					continue;
				}
				IwPolyEdge edgeToUse = null;
                // Takes the first radial whose face lies in a shell chosen by
                // FindNonManifoldShellsToKeep; if there is none, the edge is left unchanged.
                foreach (var e in nonManifoldEdges)
                {
                  if (goodLamShells.Contains(e.PolyFace.PolyShell))
                  {
                    edgeToUse = e;
                    break;
                  }
                }
                if (edgeToUse == null)
                {
                  edgeToUse = edge;
                }
                else {

                  // edgeToUse and its current radial are each re-paired with the edge reached by
                  // stepping Mate, Radial, Mate from themselves. The former pair is recorded so
                  // the rejoin pass below can find it after the vertices are split.
                  IwPolyEdge edgeToSave1 = edgeToUse.Mate.Radial.Mate;
                  IwPolyEdge edgeToSave2 = edgeToUse.Radial;
                  IwPolyEdge edgeToSave3 = edgeToSave2.Mate.Radial.Mate;
                  handledEdgeStartEdge1.Add(edgeToUse);
                  handledEdgeEndEdge1.Add(edgeToSave2);

                  edgeToUse.Radial = edgeToSave1;
                  edgeToSave1.Radial = edgeToUse;
                  edgeToSave2.Radial = edgeToSave3;
                  edgeToSave3.Radial = edgeToSave2;
                }
			}
			// With weight 0.5, each split copy and the original move halfway toward the mean end
			// point of their own edges, which separates copies that had coincided.
			foreach (IwPolyVertex vertex in Poly.GetPolyVertices())
			{
				IwTArray<IwPolyVertex> newVertices;
				if (CanSplitNonManifoldVertex(vertex, out newVertices))
				{
					foreach (var v in newVertices)
					{
						AverageVertex(v, 0.5);
					}
					AverageVertex(vertex, 0.5);
				}
			}
			IwTArray<IwPolyEdge> usedStartEdges = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> usedEndEdges = IwPolyEdge.CreateArray();
			for (int i = 0; i < handledEdgeStartEdge1.Size; i++)
			{
				IwPolyEdge startEdge = handledEdgeStartEdge1[i];
				IwPolyEdge endEdge = handledEdgeEndEdge1[i];
				// Only pairs whose edges still run opposite ways between the same two vertices are
				// rejoined, that is, pairs the vertex split did not separate.
				if (startEdge.StartVertex != endEdge.EndVertex)
				{
					continue;
				}
				if (startEdge.EndVertex != endEdge.StartVertex)
				{
					continue;
				}
				IwPolyEdge oldstartEdgeRadial = startEdge.Radial;
				IwPolyEdge oldEndEdgeRadial = endEdge.Radial;
				// Links the recorded pair back as radials of each other and links their previous
				// radials to each other, so every Radial link stays two-way.
				startEdge.Radial = endEdge;
				endEdge.Radial = startEdge;
				oldstartEdgeRadial.Radial = oldEndEdgeRadial;
				oldEndEdgeRadial.Radial = oldstartEdgeRadial;
				// Then applies the same Mate, Radial, Mate re-pairing on the mate side and records
				// that edge for the second split pass.
				startEdge = startEdge.Mate;
				IwPolyEdge otherStartEdgeRadial = startEdge.Mate.Radial.Mate;
				IwPolyEdge otherEndEdge = startEdge.Radial;
				IwPolyEdge otherEndEdgeRadial = otherEndEdge.Mate.Radial.Mate;
				usedStartEdges.Add(startEdge);
				usedEndEdges.Add(otherEndEdge);
				startEdge.Radial = otherStartEdgeRadial;
				otherStartEdgeRadial.Radial = startEdge;
				otherEndEdge.Radial = otherEndEdgeRadial;
				otherEndEdgeRadial.Radial = otherEndEdge;
			}
			// Second split on both ends of each recorded edge, using weight 0.85 so the copies
			// move further toward their own neighbours than in the first pass.
			foreach (IwPolyEdge oe in usedStartEdges)
			{
				IwTArray<IwPolyVertex> newVertices;
				if (CanSplitNonManifoldVertex(oe.StartVertex, out newVertices))
				{
					foreach (var v in newVertices)
					{
						AverageVertex(v, 0.85);
					}
					AverageVertex(oe.StartVertex, 0.85);
				}
				if (CanSplitNonManifoldVertex(oe.EndVertex, out newVertices))
				{
					foreach (var v in newVertices)
					{
						AverageVertex(v, 0.85);
					}
					AverageVertex(oe.EndVertex, 0.85);
				}
			}
		}

		/// <summary>
		/// Blends the vertex toward the mean end point of its starting edges. For example, a vertex
		/// at (0,0,0) with end points (2,0,0) and (0,2,0) has mean (1,1,0), and weight 0.5 moves it
		/// to (0.5,0.5,0).
		/// </summary>
		internal void AverageVertex(IwPolyVertex vertex, double weightOfAverage)
		{
			IwTArray<IwPolyEdge> startingEdges = IwPolyEdge.CreateArray();
			vertex.GetStartingPolyEdges(startingEdges);
			IwVector3d avgPt = IwVector3d.Zero;
			foreach (var edge in startingEdges)
			{
				avgPt += edge.EndPoint;
			}
			// The vertex needs at least one starting edge, since the sum is divided by their
			// count.
			IwVector3d newLoc = avgPt / (double)startingEdges.Size;
			vertex.Point = (1.0 - weightOfAverage) * vertex.Point + weightOfAverage * newLoc;
		}

		/// <summary>
		/// Debug view that redraws the whole mesh and then the loops of every exterior face.
		/// ExteriorFaces must already be set.
		/// </summary>
		public void DrawExterior()
		{
			Gfx.Erase();
			d();
			foreach (var face in ExteriorFaces)
			{
				ExteriorFaces.Contains(face.Mate);
				face.DrawLoops();
			}
			GfxShortcuts.Show();
		}

		/// <summary>
		/// The order matters: interior faces are the mates of the contracted exterior set, and the
		/// expansion grows both sets outward from their borders.
		/// </summary>
		internal void ExteriorInteriorFaceProcessing()
		{
			FindExteriorFaces(30);
			ContractExteriorFacesFaces(3);
			FindInteriorFaces();
			ExpandInteriorExteriorFaces();
		}

		/// <summary>
		/// Collects the piece of faces reachable from startFace by crossing only manifold edges, so
		/// the piece stops at every other kind of edge.
		/// </summary>
		internal IwTArray<IwPolyFace> CollectFacesToNonManifold(IwPolyFace startFace)
		{
			IwTArray<IwPolyEdge> edges = startFace.GetPolyEdges();
			IwTArray<IwPolyFace> arrayHolder = IwPolyFace.CreateArray();
			IwHashArray<IwPolyFace> faces = new IwHashArray<IwPolyFace>(arrayHolder, 20);
			IwTArray<IwPolyFace> stack = IwPolyFace.CreateArray();
			faces.AddUnique(startFace);
			stack.Add(startFace);
			while (stack.Size > 0)
			{
				var face = stack.PopLastElement();
				face.GetPolyEdges(edges);
				foreach (var edge in edges)
				{
					if (edge.IsManifold())
					{
						var toFace = edge.Radial.PolyFace;
						if (!faces.Contains(toFace))
						{
							faces.AddUnique(toFace);
							stack.Add(toFace);
						}
					}
				}
			}
			// Returns arrayHolder, the array the IwHashArray was built on, rather than the hash
			// array itself.
			return arrayHolder;
		}

		/// <summary>
		/// For each shell of at most 30 faces, splits it into manifold-connected pieces and deletes
		/// the pieces that have no manifold frozen edge, provided some other piece of that shell
		/// has one.
		/// </summary>
		internal void CleanUpSmallShells()
		{
			// Shells are rebuilt first so GetPolyShells reflects the current mesh; shells already
			// disposed by then are skipped.
			Poly.BuildNonManifoldRegionsAndShells();
			var shells = Poly.GetPolyShells();
			IwTArray<IwTArray<IwPolyFace>> splitArraysJT = new IwTArray<IwTArray<IwPolyFace>>();
			IwTArray<int> numNM = new IwTArray<int>();
			// This set is not cleared between shells, so a face placed in a piece is never used as
			// a seed again during this call.
			HashSet<IwPolyFace> usedSplitArrays = new HashSet<IwPolyFace>();
			IwTArray<IwPolyFace> shellFaces = IwPolyFace.CreateArray();
			IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
			HashSet<IwPolyFace> inRDel = new HashSet<IwPolyFace>();
			foreach (IwPolyShell shell in shells)
			{
				if (shell.IsDisposed)
				{
					continue;
				}
				shell.GetPolyFaces(shellFaces);
				if (shellFaces.Size > 30)
				{
					continue;
				}
				foreach (var face in shellFaces)
				{
					if (usedSplitArrays.Contains(face))
					{
						continue;
					}
					IwTArray<IwPolyFace> splitFaces = CollectFacesToNonManifold(face);
					splitArraysJT.Add(splitFaces);
					foreach (var f2 in splitFaces)
					{
						usedSplitArrays.Add(f2);
					}
				}
				// A shell that forms a single manifold piece has nothing to separate.
				if (splitArraysJT.Size < 2)
				{
					splitArraysJT.DisposeContents();
					splitArraysJT.ReSet();
					continue;
				}
				int countNMEdges = 0;
				foreach (var splitArray in splitArraysJT)
				{
					int countNMEdges2 = 0;
					foreach (var face2 in splitArray)
					{
						face2.GetPolyEdges(edges);
						foreach (var edge in edges)
						{
							// Counts manifold edges flagged IsFrozen in each piece; a piece with a
							// count of zero becomes removable.
							if (edge.IsManifold())
							{
								if (edge.IsFrozen)
								{
									countNMEdges2++;
								}
							}
						}
					}
					countNMEdges += countNMEdges2;
					numNM.Add(countNMEdges2);
				}
				// Deletion happens only if some piece has such edges, so a shell whose pieces all
				// lack them is kept whole. For example, counts {4,0,0} remove the last two pieces.
				if (countNMEdges > 0)
				{
					inRDel.Clear();
					for (int i = 0; i < numNM.Size; i++)
					{
						if (numNM[i] != 0)
						{
							continue;
						}
						foreach (var face2 in splitArraysJT[i])
						{
							inRDel.Add(face2);
						}
					}
					Poly.DeletePolyFaces(inRDel, false, true, true);
				}
				splitArraysJT.DisposeContents();
				splitArraysJT.ReSet();
				numNM.ReSet();
			}
		}

		/// <summary>
		/// Cleanup runs in order: small shells, face classification, faces built only from lamina
		/// edges and vertices, non-manifold splitting, faces around whatever stays non-manifold,
		/// and a second lamina sweep. Lamina corners are then filled twice and the face sets
		/// rebuilt so MakeManifoldAgain sees the current exterior.
		/// </summary>
		internal void InteriorExteriorCleanup()
		{
			CleanUpSmallShells();
			ExteriorInteriorFaceProcessing();
			DeleteThreeWireVertexFaces();
			SplitAndAverageNonManifoldEdgesAndVertices();
			DeleteFacesAroundNonManifoldEdgesAndVertices();
			DeleteThreeWireVertexFaces();
			IwTArray<IwPolyFace> nmWireFaces = new IwTArray<IwPolyFace>();
			Creator.FillLaminaCornersWithTriangles(false, nmWireFaces);
			Creator.FillLaminaCornersWithTriangles(false, nmWireFaces);
			ExteriorInteriorFaceProcessing();
			Poly.MakeManifoldAgain(ExteriorFaces);
		}

		/// <summary>
		/// Casts 20 slanted rays from the edge midpoint into the mesh and reports the edge as
		/// outside when most of them find no surface or hit a surface facing the ray.
		/// </summary>
		internal bool IsEdgeOutsideMeshWithRayFire(IwPolyEdge edge, IwMesh mesh)
		{
			IwVector3d n = edge.PolyFace.GetNormal(true);
			IwVector3d b = edge.ComputeBinormal();
			IwVector3d origin = edge.Evaluate(0.5);
			int hit = 0;
			int miss = 0;
			int none = 0;
			for (int i = 1; i < 11; i++)
			{
				// For i from 1 to 10, the two rays point along -n and tilt sideways by ±i/20 of
				// the binormal; i = 10 gives -n ± 0.5b. The origins are offset 10 tolerances along
				// the direction before it is unitized.
				IwVector3d fireDir = -n + i * b / 20;
				IwVector3d fireDirOpp = -n - i * b / 20;
				IwVector3d fireOrigin = origin + fireDir * ((double)Poly.Tolerance * 10);
				IwVector3d fireOriginOpp = origin + fireDirOpp * ((double)Poly.Tolerance * 10);
				fireDir.Unitize();
				fireDirOpp.Unitize();
				bool notParallelHit;
				IwVector3d surfPoint, surfNormal;
				int link;
				mesh.RayFireOnMesh(fireOrigin, fireDir, 1.7976931348623158e+307, Poly.Tolerance, out notParallelHit, out surfPoint, out surfNormal, out link);
				if (!notParallelHit)
				{
					none++;
				}
				else if (surfNormal.Dot(fireDir) > 0)
				{
					hit++;
				}
				else
				{
					miss++;
				}
				IwVector3d surfPoint2, surfNormal2;
				int link2;
				mesh.RayFireOnMesh(fireOriginOpp, fireDirOpp, 1.7976931348623158e+307, Poly.Tolerance, out notParallelHit, out surfPoint2, out surfNormal2, out link2);
				if (!notParallelHit)
				{
					none++;
				}
				else if (surfNormal2.Dot(fireDirOpp) > 0)
				{
					hit++;
				}
				else
				{
					miss++;
				}
			}

			// With 20 rays in total, the edge is outside when at least 16 of them are misses or
			// nones.
			if ((miss + none) > 15)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Deletes exterior faces at lamina edges that ray casting finds outside the exterior
		/// surface, then deletes all wire edges and dangling lamina faces, and finally refreshes
		/// the face sets.
		/// </summary>
		internal void RayFireAndRemoveExteriorLaminas()
		{
			IwTArray<IwPolyEdge> edges1 = Poly.GetPolyEdges();
			bool laminaFound = false;
			foreach (var edge in edges1)
			{
				if (edge.IsLamina())
				{
					laminaFound = true;
					break;
				}
			}
			// Without any lamina edge there is nothing to test.
			if (!laminaFound)
			{
				return;
			}
			HashSet<IwPolyFace> delFaces = new HashSet<IwPolyFace>();
			HashSet<IwPolyEdge> addedEdges = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> polyEdges = Poly.GetPolyEdges();
			IwTArray<IwPolyEdge> laminaEdges = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> edgeSearch = IwPolyEdge.CreateArray();
            for (int i = 0; i < 10; i++)
            {
              delFaces.Clear();
              ExteriorInteriorFaceProcessing();
              // ExteriorFaces is recomputed each round and turned into a mesh that the rays are
              // cast against.
              var extFacesArray = new IwTArray<IwPolyFace>(ExteriorFaces);
              var extFacesMesh = Poly.CreateMeshStructureFromPolyBrep(extFacesArray, false);
              var extFacesTree = extFacesMesh.BVHTree;

                IwTArray<IwPolyEdge> toDo = IwPolyEdge.CreateArray();
                foreach (var edge in polyEdges)
                {
                    if (!ExteriorFaces.Contains(edge.PolyFace))
                    {
                        continue;
                    }
                    if (!edge.IsLamina())
                    {
                        continue;
                    }
                    toDo.Add(edge);
                    // Depth-first walk from a lamina edge. Each edge that tests outside marks its
                    // face and queues the radial edges of neighbouring exterior faces not yet
                    // marked, so an outside flap is removed as one connected patch.
                    while (toDo.Size > 0)
                    {
                        IwPolyEdge todoE = toDo.PopLastElement();
                        if (addedEdges.Contains(todoE))
                        {
                            continue;
                        }
                        // addedEdges persists across rounds, so an edge and its mate are ray
                        // tested at most once in this call.
                        addedEdges.Add(todoE);
                        addedEdges.Add(todoE.Mate);
                        if (IsEdgeOutsideMeshWithRayFire(todoE, extFacesMesh))
                        {
                            lock (delFaces)
                            {
                                delFaces.Add(todoE.PolyFace);
                            }
                            todoE.PolyFace.GetPolyEdges(edgeSearch);
                            foreach (var e2 in edgeSearch)
                            {
                                if (!addedEdges.Contains(e2))
                                {
                                    if (!e2.IsLamina())
                                    {
                                        var toBE = e2.Radial;
                                        if (ExteriorFaces.Contains(toBE.PolyFace))
                                        {
                                            if (!delFaces.Contains(toBE.PolyFace))
                                            {
                                                toDo.Add(toBE);

                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                // Stops early when a round marks nothing; there are at most 10 rounds.
                if (delFaces.Count == 0)
                    break;
                Poly.DeleteNonManifoldPolyFaces(delFaces);
            }
			// Each wire edge and its mate are passed to DeleteWireEdge only once.
			Poly.GetWirePolyEdges(polyEdges);
			HashSet<IwPolyEdge> delWires = new HashSet<IwPolyEdge>();
			foreach (var wireEdge in polyEdges)
			{
				if (delWires.Contains(wireEdge))
				{
					continue;
				}
				delWires.Add(wireEdge);
				delWires.Add(wireEdge.Mate);
				Poly.DeleteWireEdge(wireEdge);
			}
            // Removes exterior faces having a lamina edge whose start vertex has exactly two
            // starting edges, both lamina. It repeats because each deletion can expose new such
            // vertices, capped at 10 rounds.
            for (int i = 0; i < 10; i++)
            {
              delFaces.Clear();
              edges1 = Poly.GetPolyEdges();
                foreach (var edge in edges1)
                {
                    if (!ExteriorFaces.Contains(edge.PolyFace))
                    {
                        continue;
                    }
                    if (!edge.IsLamina())
                    {
                        continue;
                    }
                    edge.StartVertex.GetStartingPolyEdges(laminaEdges);
                    if (laminaEdges.Size == 2)
                    {
                        if (laminaEdges[0].IsLamina() && laminaEdges[1].IsLamina())
                        {
                            delFaces.Add(edge.PolyFace);
                        }
                    }
                }
                if (delFaces.Count == 0)
                    break;

                Poly.DeleteNonManifoldPolyFaces(delFaces);
            }
			ExteriorInteriorFaceProcessing();
		}

		/// <summary>
		/// Smooths the vertex that makes a thin face along a lamina edge.
		/// </summary>
		internal void FixLaminaEdgesWithThinTriangles()
		{
			var edges = Poly.GetPolyEdges();
			foreach (var edge in edges)
			{

				if(edge.IsLamina())
				{
					// The next edge counterclockwise ends at the face's next corner, and its
					// distance from the edge's line is compared with a third of the edge's length.
					// For example, an edge of length 9 with distance 2 is under 3, so that corner
					// is smoothed.
					var otherPoint = edge.CCWPolyEdge.EndPoint;
					IwGeometryUtilities.LinePointDistance(edge.StartPoint, edge.CCWVector, otherPoint, out double d1);
					double len = edge.Length();

					if (d1 < (len/3))
					{
						var vertexToFix = edge.CCWPolyEdge.EndVertex;
						IwTArray<IwPolyVertex> v = new IwTArray<IwPolyVertex>();
						v.Add(vertexToFix);
						Poly.SimpleTriangleSmooth(null, v, 3, 1, 0.5, false, false, 0, null, 0);

					}
				}
			}
		}

		/// <summary>
		/// Tests, from vertex1's side only, whether a new edge from vertex1 to vertex2 is
		/// acceptable.
		/// </summary>
		internal bool IsGoodSingleVertexConnection(IwPolyVertex vertex1, IwPolyVertex vertex2)
		{
			if (vertex1 == vertex2)
			{
				return false;
			}
			var connections = IwPolyEdge.CreateArray();
			vertex1.FindOrientedPolyEdgesBetween(vertex2, connections);
			// An existing edge between the two vertices rules the connection out.
			if (connections.Size > 0)
			{
				return false;
			}
			var edges = IwPolyEdge.CreateArray();
			vertex1.GetStartingPolyEdges(edges);

			var laminaEdges = IwPolyEdge.CreateArray();
			IwVector3d toOtherVertex = vertex2.Point - vertex1.Point;
			foreach (var edge in edges)
			{
				if (edge.IsLamina())
				{
					laminaEdges.Add(edge);
				}
				// Rejects the new edge if it would lie within 30 degrees of any existing edge
				// leaving vertex1.
				if (edge.CCWVector.AngleBetweenInDegrees(toOtherVertex) < 30)
				{
					return false;
				}
			}
			// When vertex1 has exactly two lamina edges, a corner sharper than 60 degrees between
			// them rules it out.
			if (laminaEdges.Size == 2)
			{
				if (laminaEdges[0].CCWVector.AngleBetweenInDegrees(laminaEdges[1].CCWVector) < 60)
				{
					return false;
				}
			}
			// Rejects the pair if any neighbour of vertex1 already has an edge ending at vertex2,
			// since the new edge would then close a triangle with existing edges.
			var wantToMakeCircleEdges = IwPolyEdge.CreateArray();
			foreach (var ed in edges)
			{
				ed.EndVertex.GetPolyEdges(wantToMakeCircleEdges);
				foreach (var e2 in wantToMakeCircleEdges)
				{
					if (e2.EndVertex == vertex2)
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// The single-side test is not symmetric, so both directions must pass.
		/// </summary>
		internal bool IsGoodLaminaVertexConnection(IwPolyVertex vertex1, IwPolyVertex vertex2)
		{
			if (!IsGoodSingleVertexConnection(vertex1, vertex2))
			{
				return false;
			}
			if (!IsGoodSingleVertexConnection(vertex2, vertex1))
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Over three rounds, joins mutually nearest lamina vertices with wire edges and lets the
		/// creator build faces on them. Wires left standalone are deleted at the end.
		/// </summary>
		internal void FindLaminaConnections()
		{

			for (int w = 0; w < 3; w++)
			{
				FixLaminaEdgesWithThinTriangles();
                // The face tree is rebuilt each round because the thin-triangle fix and the
                // previous round's new faces have changed the mesh.
                Creator.FaceTree = Poly.CreatePolyFaceTree();
                var edges = Poly.GetPolyEdges();
				HashSet<IwPolyVertex> vertices = new HashSet<IwPolyVertex>();

				HashSet<IwPolyEdge> edgesWithPossibleConnections = new HashSet<IwPolyEdge>();
				IwExtent3d neighborSearch = new IwExtent3d();
				neighborSearch.Init();

				// Only start vertices of lamina edges become candidates, and the extent around
				// them sizes the spatial tree.
				foreach (IwPolyEdge edge in edges)
				{
					if (edge.IsLamina())
					{
						edgesWithPossibleConnections.Add(edge);
						edgesWithPossibleConnections.Add(edge.Mate);
						vertices.Add(edge.StartVertex);
						neighborSearch.AddPoint3d(edge.StartPoint);
					}
				}
				IwTree<IwPolyVertex> vertexTree = new IwTree<IwPolyVertex>(neighborSearch);
				IwExtent3d box = new IwExtent3d();
				foreach (IwPolyVertex vertex in vertices)
				{
					IwVector3d pt = vertex.Point;
					box.SetMinMax(pt, pt);
					vertexTree.AddToSpatialTree(box, vertex);
				}
				Dictionary<IwPolyVertex, IwTArray<WeightedPossibleEdge>> weightedConnectionsList = new Dictionary<IwPolyVertex, IwTArray<WeightedPossibleEdge>>();
				IwTArray<IwPolyVertex> returnedVertices = new IwTArray<IwPolyVertex>();
				IwTArray<IwPolyEdge> vertexEdges = IwPolyEdge.CreateArray();
				foreach (var vertex in vertices)
				{
					var connList = new IwTArray<WeightedPossibleEdge>();
					weightedConnectionsList.Add(vertex, connList);
					box.SetMinMax(vertex.Point, vertex.Point);

					// The search radius is the larger of 1.5 times the clearance and twice the
					// collapse distance; clearance 1 and collapse 0.4 give 1.5.
					double expandBy = System.Math.Max((ClearenceDistance * 1.5), Creator.CollapseDistance * 2);
					box.ExpandAbsolute(expandBy);
					vertexTree.GetObjectsInBox(box, returnedVertices);
					for (int i = 0; i < returnedVertices.Size; i++)
					{
						var vertexTwo = returnedVertices[i];
						if (vertexTwo == vertex)
						{
							continue;
						}
						double d = vertexTwo.Point.DistanceBetween(vertex.Point);
						if (!IsGoodLaminaVertexConnection(vertex, vertexTwo))
						{
							continue;
						}
						// A candidate is kept only if its segment crosses no face and passes both
						// vertex checks; its weight is the distance between the two vertices.
						if (Creator.DoesAnyFaceIntersectSegment(vertex, vertexTwo))
						{
							continue;
						}
						connList.Add(new WeightedPossibleEdge(vertex, vertexTwo, d));
					}
				}

				IwTArray<IwPolyEdge> addedEdges = IwPolyEdge.CreateArray();
				HashSet<IwPolyVertex> usedVertices = new HashSet<IwPolyVertex>();
				foreach (KeyValuePair<IwPolyVertex, IwTArray<WeightedPossibleEdge>> v1 in weightedConnectionsList)
				{
					var vertex1 = v1.Key;
					if (usedVertices.Contains(vertex1))
					{
						continue;
					}
					var v1Conns = v1.Value;
					WeightedPossibleEdge v1Min = null;
					foreach (var conn in v1Conns)
					{
						if (v1Min == null)
						{
							v1Min = conn;
							continue;
						}
						if (conn.Weight < v1Min.Weight)
						{
							v1Min = conn;
							continue;
						}
					}
					if (v1Min == null)
					{
						continue;
					}

					var vertex2 = v1Min.V2;
					// This lookup cannot miss, because every candidate came from the tree built
					// from the same vertex set that keys the dictionary.
					var v2Conns = weightedConnectionsList[v1Min.V2];
					WeightedPossibleEdge v2Min = null;
					foreach (var conn in v2Conns)
					{
						if (v2Min == null)
						{
							v2Min = conn;
							continue;
						}
						if (conn.Weight < v2Min.Weight)
						{
							v2Min = conn;
							continue;
						}
					}
					if (v2Min == null)
					{
						continue;
					}
					// A wire is made only between mutual nearest candidates. If A's closest is B
					// at 1.0 but B's closest is C at 0.8, A gets no wire this round.
					if (vertex1 != v2Min.V2)
					{
						continue;
					}
					usedVertices.Add(vertex1);
					usedVertices.Add(vertex2);

					IwPolyEdge eOne, eTwo;
					Poly.CreateWireEdge(vertex1.Point, vertex2.Point, vertex1, vertex2, out eOne, out eTwo);

				}
				IwTArray<IwPolyFace> nmWireFaces = IwPolyFace.CreateArray();
				// The creator builds faces on the laminas and the new wires, called with 4, 3, 5
				// and 6 in turn.
				Creator.CreateNonManifoldFacesOnLaminas(4, 0.0, nmWireFaces, true);
				Creator.CreateNonManifoldFacesOnLaminas(3, 0.0, nmWireFaces, true);
				Creator.CreateNonManifoldFacesOnLaminas(5, 0.0, nmWireFaces, true);
				Creator.CreateNonManifoldFacesOnLaminas(6, 0.0, nmWireFaces, true);

			}
			Poly.DeleteStandaloneWireEdges();
		}
		/// <summary>
		/// Returns the edges of the given faces that are lamina or whose radial face lies outside
		/// the set, that is, the border of the set.
		/// </summary>
		private HashSet<IwPolyEdge> FindBoundingEdges(HashSet<IwPolyFace> faces)
		{
			HashSet<IwPolyEdge> boundingEdges = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
			foreach (IwPolyFace extFace in faces)
			{
				extFace.GetPolyEdges(edges);
				foreach (IwPolyEdge edge in edges)
				{
					if (edge.IsLamina())
					{
						boundingEdges.Add(edge);
					}
					else
					{
						var other = edge.Radial;
						if (!faces.Contains(other.PolyFace))
						{
							boundingEdges.Add(edge);
						}
					}
				}
			}
			return boundingEdges;
		}

		/// <summary>
		/// Grows the exterior and interior sets outward from their borders until no unclaimed
		/// neighbour is reachable. It then deletes one face of each mate pair that is doubly
		/// exterior and one of each pair claimed by neither side.
		/// </summary>
		internal void ExpandInteriorExteriorFaces()
		{
			var extBoundingEdges = FindBoundingEdges(ExteriorFaces);
			var intBoundingEdges = FindBoundingEdges(InteriorFaces);
			var edgesToExpand = new IwEdgesToExpandSorter();
			foreach (var edge in extBoundingEdges)
			{
				edgesToExpand.AddEdge(edge);
			}
			foreach (var edge in intBoundingEdges)
			{
				edgesToExpand.AddEdge(edge);
			}

			HashSet<IwPolyEdge> visitedEdges = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgesOnFace = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> edgesOnNextFace = IwPolyEdge.CreateArray();

			// The sorter chooses through First which queued edge expands next, so the two sets
			// grow in its order and each face is claimed by whichever set reaches it first.
			while (edgesToExpand.Count > 0)
			{
				var ivc = edgesToExpand.First();
				edgesToExpand.Remove(ivc);
				var edge = ivc.Edge;
				if (ExteriorFaces.Contains(edge.PolyFace))
				{
					edge.PolyFace.GetPolyEdges(edgesOnFace);
					foreach (var etoe in edgesOnFace)
					{
						if (!etoe.IsLamina())
						{
							var next = etoe.Radial.PolyFace;
							// A neighbour already in either set stays where it is, so a face joins
							// only one set.
							if (!ExteriorFaces.Contains(next) && !InteriorFaces.Contains(next))
							{
								ExteriorFaces.Add(next);
								next.GetPolyEdges(edgesOnNextFace);
								foreach (var e2 in edgesOnNextFace)
								{
									var newExtPE = e2.Radial.PolyFace;
									if (!ExteriorFaces.Contains(newExtPE) && !InteriorFaces.Contains(newExtPE))
									{
										edgesToExpand.AddEdge(e2);
									}
								}
							}
						}
					}
				}
				else if (InteriorFaces.Contains(edge.PolyFace))
				{
					edge.PolyFace.GetPolyEdges(edgesOnFace);
					foreach (var etoe in edgesOnFace)
					{
						if (!etoe.IsLamina())
						{
							var next = etoe.Radial.PolyFace;
							if (!ExteriorFaces.Contains(next) && !InteriorFaces.Contains(next))
							{
								InteriorFaces.Add(next);
								next.GetPolyEdges(edgesOnNextFace);
								foreach (var e2 in edgesOnNextFace)
								{
									var newIntPE = e2.Radial.PolyFace;
									if (!ExteriorFaces.Contains(newIntPE) && !InteriorFaces.Contains(newIntPE))
									{
										edgesToExpand.AddEdge(e2);
									}
								}
							}
						}
					}
				}
				else
				{
					// Queued edges all lie on faces already placed in one of the sets, so this
					// branch is not expected.
					IwAssert.Fails();
				}
			}
			// For exterior faces whose mate is also exterior, the first face met of each pair is
			// deleted and its mate is kept.
			HashSet<IwPolyFace> outerFacesToRemove = new HashSet<IwPolyFace>();
			foreach (var face in ExteriorFaces)
			{
				if (ExteriorFaces.Contains(face.Mate))
				{
					if (!outerFacesToRemove.Contains(face.Mate))
					{
						outerFacesToRemove.Add(face);
					}
				}
			}
			Poly.DeleteNonManifoldPolyFaces(outerFacesToRemove);
			outerFacesToRemove.Clear();
			// Then faces where neither the face nor its mate is exterior are deleted, again one
			// per mate pair.
			foreach (var face in Poly.GetPolyFaces())
			{
				if (!ExteriorFaces.Contains(face) && !ExteriorFaces.Contains(face.Mate))
				{
					if (!outerFacesToRemove.Contains(face.Mate))
					{
						outerFacesToRemove.Add(face);
					}
				}
			}

			Poly.DeleteNonManifoldPolyFaces(outerFacesToRemove);
			outerFacesToRemove.Clear();
		}

		/// <summary>
		/// Deletes the face of every non-manifold edge, and of every edge whose start vertex has
		/// more than one edge sector, together with all faces around that start vertex.
		/// </summary>
		internal void DeleteFacesAroundNonManifoldEdgesAndVertices()
		{
			HashSet<IwPolyFace> delFaces = new HashSet<IwPolyFace>();
			var allEdges = Poly.GetPolyEdges();
			int edgesTotal = allEdges.Size;
			int pCount = System.Environment.ProcessorCount;
			// Splits the edge indices into ranges of about edges/processors, for example 1000
			// edges on 8 processors give ranges of 125, and never less than 1.
			System.Threading.Tasks.Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, edgesTotal, System.Math.Max(edgesTotal / pCount, 1)),
				(tup) =>
				{
					IwTArray<IwPolyEdge> vertexEdges = IwPolyEdge.CreateArray();
					IwTArray<IwPolyEdge> endEdges = IwPolyEdge.CreateArray();
					IwTArray<int> counts = new IwTArray<int>();
					int startRange = tup.Item1;
					int endRange = tup.Item2;
					for (int i = startRange; i < endRange; i++)
					{
						IwPolyEdge edge = allEdges[i];
						bool getNeighbors = false;
						if (edge.IsNonManifold())
						{
							getNeighbors = true;
						}
						edge.StartVertex.FindConnectedEdgeSectors(endEdges, counts);
						if (counts.Size > 1)
						{
							getNeighbors = true;
						}
						if (getNeighbors)
						{
							// delFaces is shared by all ranges, so each add is locked.
							lock (delFaces)
							{
								delFaces.Add(edge.PolyFace);
							}
							edge.StartVertex.GetPolyEdges(vertexEdges);
							foreach (var startEdge in vertexEdges)
							{
								if (!startEdge.IsWire())
								{
									lock (delFaces)
									{
										delFaces.Add(startEdge.PolyFace);
									}
								}
							}
						}
					}
				});
			if (delFaces.Count > 0)
			{
				Poly.DeleteNonManifoldPolyFaces(delFaces);
			}
		}

		/// <summary>
		/// Repeatedly deletes faces whose edges all start at lamina vertices and none of which is
		/// manifold, until a pass finds none.
		/// </summary>
		internal void DeleteThreeWireVertexFaces()
		{
			HashSet<IwPolyFace> delFaces = new HashSet<IwPolyFace>();
			while (true)
			{
				delFaces.Clear();
				var allFaces = Poly.GetPolyFaces();
				int facesTotal5 = allFaces.Size;
				int pCount2 = System.Environment.ProcessorCount;
				System.Threading.Tasks.Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, facesTotal5, System.Math.Max(facesTotal5 / pCount2, 1)),
					(tup) =>
					{
						IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
						int startRange = tup.Item1;
						int endRange = tup.Item2;
						for (int i = startRange; i < endRange; i++)
						{
							IwPolyFace face = allFaces[i];
							face.GetPolyEdges(edges);
							// The flag means keep. It is set as soon as an edge starts at a
							// non-lamina vertex or is manifold.
							bool edgesAreAllLaminasForTwoVertices = false;
							foreach (IwPolyEdge edge in edges)
							{
								if (!edge.StartVertex.IsLaminaVertex())
								{
									edgesAreAllLaminasForTwoVertices = true;
									break;
								}
								if (edge.IsManifold())
								{
									edgesAreAllLaminasForTwoVertices = true;
									break;
								}
							}
							if (!edgesAreAllLaminasForTwoVertices)
							{
								lock (delFaces)
								{
									delFaces.Add(face);
								}
							}
						}
					});
				// It repeats because deleting faces can leave neighbouring faces meeting the same
				// test.
				if (delFaces.Count == 0)
				{
					break;
				}
				Poly.DeleteNonManifoldPolyFaces(delFaces);
			}
		}

		/// <summary>
		/// The interior set is exactly the mates of the exterior set, so it must be rebuilt after
		/// every change to ExteriorFaces.
		/// </summary>
		internal void FindInteriorFaces()
		{
			InteriorFaces = new HashSet<IwPolyFace>();
			foreach (var extFace in ExteriorFaces)
			{
				InteriorFaces.Add(extFace.Mate);
			}
		}

		/// <summary>
		/// Each pass peels one ring off the exterior set: faces with a lamina edge or a neighbour
		/// outside the set are removed.
		/// </summary>
		internal void ContractExteriorFacesFaces(int numberOfContractions)
		{
			for (int i = 0; i < numberOfContractions; i++)
			{
				HashSet<IwPolyFace> facesToRemove = new HashSet<IwPolyFace>();
				IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
				foreach (IwPolyFace extFace in ExteriorFaces)
				{
					extFace.GetPolyEdges(edges);
					bool remove = true;
					foreach (IwPolyEdge edge in edges)
					{
						if (edge.IsLamina())
						{
							remove = false;
							break;
						}
						if (!ExteriorFaces.Contains(edge.Radial.PolyFace))
						{
							remove = false;
							break;
						}
					}
					// remove true means every neighbour is exterior, so the face stays. Removals
					// are applied after the scan, so three passes peel exactly three rings.
					if (!remove)
					{
						facesToRemove.Add(extFace);
					}
				}
				foreach (var face in facesToRemove)
				{
					ExteriorFaces.Remove(face);
				}
			}
		}
		#endregion

		/// <summary>
		/// Debug helper that draws and shows the whole mesh.
		/// </summary>
		public void d() { Poly.DrawAndShow(); }
	}
}
