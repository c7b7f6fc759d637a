/*
 * Wraps an input mesh as a working poly brep, classifies its vertices against the vertices, edges
 * and faces of a set of breps, and uses those results to remove mesh faces lying on the breps. It
 * then reshapes the open (lamina) boundary that is left and turns that boundary into 3D trim
 * curves on a merged brep. The constructor derives every length threshold from the larger of the
 * mesh and brep bounding-box diagonals. PointClassificationsOnPoly is shared state: each
 * Compute...Classifications call rebuilds it from scratch with its own search radii, and the step
 * that follows reads it, so calls must stay paired with the classification made just before them.
 * PrepareForQuadWrapWithAnalytics is the entry point: it classifies, picks mesh faces, optionally
 * deletes them, cleans the boundary and builds the lamina topology, then produces
 * ResultMeshWithStrings with the lamina edges marked as string edges.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Teltazo.SolidsSharp.Arc;
using Teltazo.SolidsSharp.BoundingBox;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Clipping;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Dexel;
using Teltazo.SolidsSharp.Line;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.PostedPath;
using Teltazo.SolidsSharp.Region;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.ToolPath;

namespace Teltazo.SolidsApplications
{
	/// <summary>
	/// Holds the breps, the working mesh and the derived tolerances, plus the classification maps
	/// that the cleanup and lamina-topology steps read and rewrite in turn.
	/// </summary>
	internal class IwPrepareMeshOnBreps
	{
		/// <summary>
		/// Copy of the input brep list. The constructor switches off editing on each of these
		/// breps, and CreateLaminaTopology merges them into a new brep built from the first one.
		/// </summary>
		internal IwTArray<IwBrep> Breps {get; set;}

		/// <summary>
		/// One tessellated poly brep per input brep, in the same order.
		/// DeleteMeshFacesAndCleanBoundary subtracts each one from the working mesh as a cookie
		/// cutter.
		/// </summary>
		internal IwTArray<IwPolyBrep> PolyBrepsForTrimming { get; set; }

		/// <summary>
		/// Working mesh that every cleanup step edits in place. At the end of
		/// DeleteMeshFacesAndCleanBoundary it is replaced by the result of the boolean subtraction.
		/// </summary>
		internal IwPolyBrep OrganicMesh { get; set; }

		/// <summary>
		/// Set only by PrepareForQuadWrapWithAnalytics; it stays null until that method runs.
		/// </summary>
		internal IwMesh ResultMeshWithStrings { get; set; }
		/// <summary>
		/// Shape holds all faces of all breps and is used for face queries. ShapeWithEdges holds
		/// only the edges that are neither seams nor G1-continuous and is used for edge and vertex
		/// snapping.
		/// </summary>
		internal IwShape Shape { get; set; }
		internal IwShape ShapeWithEdges { get; set; }

		/// <summary>
		/// Equal to the larger diagonal times toleranceScale. Every solver call here passes
		/// Tolerance / 100 as its solve tolerance.
		/// </summary>
		internal double Tolerance { get; set; }

		/// <summary>
		/// Used only by SmoothLaminaEdges, where SubDEdgeLength * EdgeSmoothingFactor caps the
		/// curve-fitting tolerance.
		/// </summary>
		internal double EdgeSmoothingFactor { get; set; } = 1.0;
		/// <summary>
		/// Search radius and cut-off for attaching a nearby crease edge (NearThisEdge) to a face
		/// classification in ClosestPointWithShapeFaces.
		/// </summary>
		internal double EdgeCoincidenceSnappingDistance { get; set; }

		/// <summary>
		/// Equal to subdEdgeLengthPercent * diagMax / 150; for example 2 and 300 give 4.0. Most
		/// radii, soft-move reaches and length cut-offs in the boundary and topology steps are
		/// multiples or fractions of it.
		/// </summary>
		internal double SubDEdgeLength { get; set; }

		/// <summary>
		/// Built with the same formula as SubDEdgeLength. It is the classification radius used by
		/// PrepareForQuadWrapWithAnalytics, its twentieth is the small-move limit in
		/// ComputeBrepFaceClassifications, and its hundredth is the shell percentage passed to
		/// RemoveSmallShells.
		/// </summary>
		internal double MaxFaceRemovalLength { get; set; }

		/// <summary>
		/// Keyed by mesh vertex. The map is replaced on every classification call, and only
		/// vertices for which a solver result was found get an entry.
		/// </summary>
		internal IwDictionary<IwPolyVertex, LTClassification> PointClassificationsOnPoly { get; set; }
		/// <summary>
		/// Maps each mesh face judged to lie on the breps to the brep face it lies on; its keys are
		/// exactly the faces that DeleteMeshFacesAndCleanBoundary deletes.
		/// </summary>
		internal IwDictionary<IwPolyFace, IwFace> FaceClassifications { get; set; }

		/// <summary>
		/// Created in CreateLaminaTopology from this object; it stays null before then, which
		/// DrawLaminaTopology checks.
		/// </summary>
		internal IwLaminaTopologyOnPolyBrep LaminaTopology { get; set; }

		/// <summary>
		/// Child curves returned by DropAndTrimCurves on the merged brep at the end of
		/// CreateLaminaTopology.
		/// </summary>
		internal IwTArray<IwCurve> LaminaCurves { get; set; }

		/// <summary>
		/// Sets up the working mesh and the per-brep trimming tessellations, then derives every
		/// length threshold from diagMax, the larger of the combined brep diagonal and the mesh
		/// diagonal. For example, diagMax 300 with toleranceScale 1e-4 gives a Tolerance of 0.03.
		/// </summary>
		internal IwPrepareMeshOnBreps(IwMesh mesh, IwTArray<IwBrep> breps, double toleranceScale, double edgeCoincidenceSnappingDistanceScale, double subdEdgeLengthPercent, double maximumFaceRemovalPercent, double edgeSmoothingFactor)
		{
			EdgeSmoothingFactor = edgeSmoothingFactor;
			OrganicMesh = mesh.CreatePolyBrepFromMesh(false); //Keeps Mesh Colors.
			// The mesh box is needed both for meshDiag and as the whole extent when there are no
			// breps, so the derived tolerances stay nonzero in that case.
			IwExtent3d meshBB = mesh.GetOrCalculateBoundingBox(true);
			double meshDiag = meshBB.DiagonalVector.Length();
			Breps = new IwTArray<IwBrep>(breps);
			SetupShapes(breps);

			PolyBrepsForTrimming = new IwTArray<IwPolyBrep>();
			IwExtent3d entireBreps = new IwExtent3d();
			entireBreps.Init();
			bool useAccurateFaceEdgeMap = false;
			IwPolyBrep polyForTrimming = null;
			IwTess outputTess = null;
			int defectType = 0;
			// With no breps, PolyBrepsForTrimming stays empty, so the later subtraction step does
			// nothing.
			if (Breps.Size == 0)
			{
				entireBreps = meshBB;
			}
			else
			{
				foreach (IwBrep brep in this.Breps)
				{
					IwExtent3d brepBB = new IwExtent3d();
					brep.CalculateBoundingBox(ref brepBB);
					// Grows entireBreps so that it covers every brep box seen so far.
					entireBreps.Union(brepBB, ref entireBreps);
					double diag = brepBB.DiagonalVector.Length();
					// The chord height scales with each brep's own size; a 200-unit diagonal gives
					// 0.002.
					double chordHeight = diag / 100000.0;
					// The tessellation comes back through the ref argument polyForTrimming, and
					// that reference is stored in the list just after.
					brep.ConvertToPolyBrep(chordHeight, 10, 0, 10, false, false, ref useAccurateFaceEdgeMap, ref polyForTrimming, ref outputTess, ref defectType);
					// Sets the tessellation tolerance to diag * 1e-8, so a 200-unit brep gets
					// 2e-6.
					polyForTrimming.SetTolerance(diag * 1e-6 / 100.0, true);
					polyForTrimming.RemoveCoPlanarEdges(null);
					this.PolyBrepsForTrimming.Add(polyForTrimming);
				}
			}

			double breps_diag = entireBreps.DiagonalVector.Length();
			// Taking the maximum makes the thresholds follow whichever input is larger, so a small
			// brep on a large mesh still gets mesh-scale tolerances.
			double diag_Max = Math.Max(breps_diag, meshDiag);
			Tolerance = diag_Max * toleranceScale;
			EdgeCoincidenceSnappingDistance = diag_Max * edgeCoincidenceSnappingDistanceScale;
			// Both percentages are divided by 150; for example, 1.5 percent of a 300-unit diagonal
			// gives 1.5 * 300 / 150 = 3.0.
			SubDEdgeLength = subdEdgeLengthPercent * diag_Max / 150.0;
			MaxFaceRemovalLength = maximumFaceRemovalPercent * diag_Max / 150.0;

			// Each brep is notified of a modification before editing is switched off, and the
			// breps are never edited after this point.
			foreach (IwBrep brep in Breps)
			{
				brep.Notify(IwNotifyOperation.eModify);
				brep.EditingEnabled = false; //Speed up everything else. We don't change the brep after this.
			}
		}

		/// <summary>
		/// Rebuilds both shapes from the given breps. It is called from the constructor before
		/// PolyBrepsForTrimming is built.
		/// </summary>
		internal void SetupShapes(IwTArray<IwBrep> breps)
		{
			if (Shape != null)
			{
				Shape = null;
			}
			if (ShapeWithEdges != null)
			{
				ShapeWithEdges = null;
			}

			IwTArray<IwFace> faces = new IwTArray<IwFace>(); //Default, collect all.
			IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
			IwTArray<IwVertex> vertices = new IwTArray<IwVertex>(); //None, will create new ones (small number for a few breps).

			// Empty face, edge and vertex arrays together with the brep list build a shape over
			// all of those breps.
			IwShape shape = new IwShape(breps, faces, edges, vertices);

			IwTArray<IwEdge> edgesWithoutTangencyAndSeamEdges = new IwTArray<IwEdge>();
			foreach (IwBrep brep in breps)
			{
				foreach (IwEdge edge in brep.GetEdges())
				{
					// Drops seam edges and edges that pass the G1 test with these arguments, so
					// edge snapping only finds edges where the surface direction actually breaks.
					if (!edge.IsSeamEdge() && !edge.IsG1ContinuityEdge(1.0, 20))
					{
						edgesWithoutTangencyAndSeamEdges.Add(edge);
					}
				}
			}
			// Built from no breps and only the filtered edges, so solves against ShapeWithEdges
			// can return only these edges or their vertices.
			IwShape shapeWithoutTangentEdges = new IwShape(new IwTArray<IwBrep>(), faces, edgesWithoutTangencyAndSeamEdges, vertices);

			Shape = shape;
			ShapeWithEdges = shapeWithoutTangentEdges;
		}

		/// <summary>
		/// Debug drawing of every brep in yellow, followed by a refresh of the view.
		/// </summary>
		public void DrawBreps()
		{
			Gfx.Yellow();
			for (int i = 0; i < Breps.Size; ++i)
			{
				Breps[i].Draw();
			}
			Gfx.Show(false);
		}

		/// <summary>
		/// Does nothing until CreateLaminaTopology has built the topology.
		/// </summary>
		public void DrawLaminaTopology()
		{
			if(LaminaTopology == null)
			{
				return;
			}
			LaminaTopology.Draw();
		}

		/// <summary>
		/// Finds the nearest crease edge or vertex to pnt within maxSearchRadius. Any vertex
		/// solution wins, and the first such vertex in solver order is returned. Otherwise only
		/// solutions[0] is checked, and it is returned if it is an edge. It returns null when
		/// nothing is found or solutions[0] is some other kind of entity.
		/// </summary>
		internal LTClassification ClosestPointWithShapeEdges(IwVector3d pnt, double maxSearchRadius)
		{
			// The solution array comes from a pool and goes back to it in the finally block, on
			// every return path.
			IwSolutionArray solutions = IwSolutionArray.RecycleSolution();
			try
			{
				// An unfilled two-element guess array is passed, so the solver starts without seed
				// points.
				IwVector3d[] thisGuessPoint = new IwVector3d[2];
				// The search radius is passed squared; for example, a radius of 0.5 is sent as
				// 0.25.
				IwTopologySolver.ShapePointSolve(this.ShapeWithEdges, pnt, IwSolverOperationType.eConditionalMinimum,
					IwSolutionRequestedType.eEvaluations, Tolerance / 100.0,
					maxSearchRadius * maxSearchRadius, thisGuessPoint, solutions);

				if (solutions.Size > 0)
				{
					// Vertex solutions are scanned before the best edge is considered, so a point
					// near a brep corner classifies as that vertex even if an edge solution comes
					// first.
					foreach (IwSolution sol in solutions)
					{
						var objs = sol.Objects;
						if (objs[0] is IwVertex soluvert)
						{
							objs = sol.Objects;
							return new LTClassification
							{
								EntityType = IwBrepEntityType.Vertex,
								Entity = objs[0] as IwVertex,
								Distance = objs[0] is IwVertex ? sol.StartValues.SolutionValue : 0.0
							};
						}
					}

					var bestSol = solutions[0];
					var bestObjs = bestSol.Objects;
					// The edge parameter is kept in Parameters.x. AddEdgeCover and
					// SmoothLaminaEdges read that value as the position along this edge.
					if (bestObjs[0] is IwEdge soluedge)
					{
						LTClassification edgeClass = new LTClassification
						{
							EntityType = IwBrepEntityType.Edge,
							Entity = bestObjs[0] as IwEdge,
							Distance = bestSol.StartValues.SolutionValue,
							Parameters = new IwVector2d(bestSol.StartValues[0], 0.0)
						};
						// Fills EdgeCrossingContinuity, which DrawPointClassificationsOnPoly reads
						// to colour G1 crossings.
						edgeClass.ComputeEdgeCrossingContinuity();
						return edgeClass;
					}
				}

				return null;
			}
			finally
			{
				IwSolutionArray.RecycleSolution(solutions);
			}
		}

		/// <summary>
		/// Closest-point search limited to the given faces, built as a temporary shape. Solutions
		/// are walked in solver order and the method returns on the first one it classifies as a
		/// vertex, an edge or a face. It returns null when no solution falls within
		/// maxSearchRadius.
		/// </summary>
		internal LTClassification ClosestPointWithFaces(HashSet<IwFace> faces, IwVector3d pnt, double maxSearchRadius)
		{
			IwSolutionArray solutions = IwSolutionArray.RecycleSolution();
			IwVector3d[] thisGuessPoint = new IwVector3d[2];

			IwTArray<IwFace> facesArray;
			IwShape shapeOfFaces;
			// Point testing is turned on in each face surface's cache before the solve. This
			// method leaves the flag on afterwards.
			foreach (var face in faces)
			{
				IwSurface.GetSurfaceCacheRef(face.Surface).PointTestEnabled = true;
			}
			facesArray = new IwTArray<IwFace>(faces);
			// The shape is built from only these faces, with null breps, edges and vertices.
			shapeOfFaces = new IwShape(null, facesArray, null, null);

			try
			{
				IwTopologySolver.ShapePointSolve(shapeOfFaces, pnt, IwSolverOperationType.eConditionalMinimum,
					IwSolutionRequestedType.eEvaluations, Tolerance / 100.0,
					maxSearchRadius * maxSearchRadius, thisGuessPoint, solutions);

				if (solutions.Size > 0)
				{
					LTClassification bestClass = new LTClassification();
					// Each branch returns as soon as it fills bestClass, so the order in which the
					// solver lists its solutions decides between vertex, edge and face.
					foreach (var sol in solutions)
					{
						var objs = sol.Objects;
						if (objs[0] is IwVertex soluvert)
						{
							if (bestClass.EntityType == IwBrepEntityType.Vertex)
							{
								continue;
							}
							bestClass.EntityType = IwBrepEntityType.Vertex;
							bestClass.Entity = objs[0] as IwVertex;
							bestClass.Distance = sol.StartValues.SolutionValue;
							return bestClass;  //best vertex found.
						}
						if (objs[0] is IwEdge soluedge)
						{
							if (bestClass.EntityType == IwBrepEntityType.Edge || bestClass.EntityType == IwBrepEntityType.Vertex)
							{
								continue;
							}
							objs = sol.Objects;
							var edge = objs[0] as IwEdge;
							bestClass.EntityType = IwBrepEntityType.Edge;
							bestClass.Entity = edge;
							bestClass.Distance = sol.StartValues.SolutionValue;
							bestClass.Parameters = new IwVector2d(sol.StartValues[0], 0.0);
							bestClass.ComputeEdgeCrossingContinuity();
							return bestClass; //best edge found
						}
						// For a face, Parameters holds the surface (u, v) of the closest point.
						if (objs[0] is IwFace soluface && bestClass.EntityType != IwBrepEntityType.Edge && bestClass.EntityType != IwBrepEntityType.Vertex && bestClass.EntityType != IwBrepEntityType.Face)
						{
							bestClass.EntityType = IwBrepEntityType.Face;
							objs = sol.Objects;
							var face0 = objs[0] as IwFace;
							bestClass.Entity = objs[0] as IwFace;
							bestClass.Distance = sol.StartValues.SolutionValue;
							bestClass.Parameters = new IwVector2d(sol.StartValues[0], sol.StartValues[1]);
							bestClass.NearThisEdge = null; // Since we are near the face, this call is not relevant. The call only resets the LTClassification.NearThisEdge and only relevant if the face is also near an edge.
							return bestClass;
						}
					}
				}
				return null;
			}
			finally
			{
				IwSolutionArray.RecycleSolution(solutions);
			}
		}

		/// <summary>
		/// Same vertex, edge and face walk as ClosestPointWithFaces, but over every face in Shape.
		/// A face result is also given NearThisEdge when a crease edge lies within
		/// EdgeCoincidenceSnappingDistance of pnt.
		/// </summary>
		internal LTClassification ClosestPointWithShapeFaces(IwVector3d pnt, double maxSearchRadius)
		{
			IwSolutionArray solutions = IwSolutionArray.RecycleSolution();
			IwVector3d[] thisGuessPoint = new IwVector3d[2];
			try
			{
				// Uses the faces-only solve on Shape; any vertex or edge entries that the results
				// hold are still handled by the branches below.
				IwTopologySolver.ShapePointSolveFacesOnly(Shape, pnt, IwSolverOperationType.eConditionalMinimum,
					IwSolutionRequestedType.eEvaluations, Tolerance / 100.0,
					maxSearchRadius * maxSearchRadius, thisGuessPoint, solutions);

				if (solutions.Size > 0)
				{
					LTClassification bestClass = new LTClassification();
					foreach (var sol in solutions)
					{
						var objs = sol.Objects;
						if (objs[0] is IwVertex soluvert)
						{
							if (bestClass.EntityType == IwBrepEntityType.Vertex)
							{
								continue;
							}
							bestClass.EntityType = IwBrepEntityType.Vertex;
							bestClass.Entity = objs[0] as IwVertex;
							bestClass.Distance = sol.StartValues.SolutionValue;
							return bestClass;  //best vertex found.
						}
						objs = sol.Objects;
						if (objs[0] is IwEdge soluedge)
						{
							if (bestClass.EntityType == IwBrepEntityType.Edge || bestClass.EntityType == IwBrepEntityType.Vertex)
							{
								continue;
							}
							objs = sol.Objects;
							var edge = objs[0] as IwEdge;
							bestClass.EntityType = IwBrepEntityType.Edge;
							bestClass.Entity = edge;
							bestClass.Distance = sol.StartValues.SolutionValue;
							bestClass.Parameters = new IwVector2d(sol.StartValues[0], 0.0);
							bestClass.ComputeEdgeCrossingContinuity();
							return bestClass; //best edge found
						}
						objs = sol.Objects;
						if (objs[0] is IwFace soluface && bestClass.EntityType != IwBrepEntityType.Edge && bestClass.EntityType != IwBrepEntityType.Vertex && bestClass.EntityType != IwBrepEntityType.Face)
						{
							bestClass.EntityType = IwBrepEntityType.Face;
							objs = sol.Objects;
							var face0 = objs[0] as IwFace;
							bestClass.Entity = objs[0] as IwFace;
							bestClass.Distance = sol.StartValues.SolutionValue;
							bestClass.Parameters = new IwVector2d(sol.StartValues[0], sol.StartValues[1]);
							bestClass.NearThisEdge = null; // Since we are near the face, this call is not relevant. The call only resets the LTClassification.NearThisEdge and only relevant if the face is also near an edge.
							// A nested edge query that takes its own solution array from the pool
							// while this one is still held.
							LTClassification edgePointOnSameFace = ClosestPointWithShapeEdges(pnt, EdgeCoincidenceSnappingDistance);
							if (edgePointOnSameFace != null)
							{
								// Keeps the edge result only when its distance is strictly below
								// the snapping distance, the same value that was used as its
								// search radius.
								if (edgePointOnSameFace.Distance < EdgeCoincidenceSnappingDistance)
								{
									bestClass.NearThisEdge = edgePointOnSameFace; // Now with Edge info.
								}
							}
							return bestClass;
						}
					}
				}
				return null;
			}
			finally
			{
				IwSolutionArray.RecycleSolution(solutions);
			}
		}

		#region Compute LTBrep GEomtery on PolyBrep Points
		/// <summary>
		/// Replaces PointClassificationsOnPoly with edge and vertex classifications of the working
		/// mesh's lamina vertices only, searching up to maxDistToEdge. Vertices with no crease edge
		/// in range get no entry.
		/// </summary>
		internal void ComputeLaminaPolyVertexToBrepEdgesClassifications(double maxDistToEdge)
		{
			if (PointClassificationsOnPoly != null)
			{
				PointClassificationsOnPoly = null;
			}
			// The map is rebuilt even when no lamina vertex exists, so it is left empty rather
			// than holding stale data.
			PointClassificationsOnPoly = new IwDictionary<IwPolyVertex, LTClassification>();
			IwTArray<IwPolyVertex> laminaVertices = new IwTArray<IwPolyVertex>();
			foreach (var vert in OrganicMesh.GetPolyVertices())
			{
				if (vert.IsLaminaVertex())
				{
					laminaVertices.Add(vert);
				}
			}

			IwSolutionArray foundSolutions = IwSolutionArray.RecycleSolution();
			IwVector3d[] thisGuessPoint = new IwVector3d[2];

			int count = laminaVertices.Size;
			int numThreads = System.Environment.ProcessorCount;

			// Range sizes are count / ProcessorCount, at least 1. An empty vertex list returns
			// before partitioning.
			if (count == 0)
			{
				return;
			}
			// Each chunk holds count / ProcessorCount indices; for example, 100 vertices on 8
			// processors give chunks of 12, that is [0,12), [12,24) up to [96,100).
			OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, Math.Max(1, count), Math.Max(1, count / numThreads));
			IwTArray<LTClassification> classifications = new IwTArray<LTClassification>();
			classifications.SetSize(count);
			// Each range writes only its own slots of the pre-sized classifications array. The
			// dictionary is filled afterwards on the calling thread, so it is never written from
			// two threads at once.
			Parallel.ForEach(rangePartitioner, (range, loopState) =>
			{
				int i0 = range.Item1;
				int i1 = range.Item2;
				IwTArray<int> test = new IwTArray<int>();
				for (int i = i0; i < i1; i++)
				{
					IwVector3d weldPoint = laminaVertices[i].Point;
					LTClassification bestClass = ClosestPointWithShapeEdges(weldPoint, maxDistToEdge);
					if (bestClass != null)
					{
						// Slots keep the order of laminaVertices, so index i always pairs with
						// laminaVertices[i] in the merge below.
						classifications[i] = bestClass;
					}
					else
					{
						classifications[i] = null;
					}
				}
			});
			// Runs after Parallel.ForEach returns, adding only the non-null results.
			for (int i = 0; i < count; i++)
			{
				if (classifications[i] != null)
				{
					PointClassificationsOnPoly.Add(laminaVertices[i], classifications[i]);
				}
			}
		}

		/// <summary>
		/// Rebuilds PointClassificationsOnPoly for all vertices of polyBrep, or only its lamina
		/// vertices, trying crease edges within edgeRadiusTolerance first. When an edge is found
		/// and overrideEdgeWithFace is false, the edge result stands. Otherwise a face query within
		/// faceRadiusTolerance replaces it only when it is strictly closer; for example, an edge at
		/// 0.3 and a face at 0.1 with the override on give the face.
		/// </summary>
		internal void ComputePolyVertexToBrepClassifications(IwPolyBrep polyBrep, bool onlyLamina, bool overrideEdgeWithFace, double faceRadiusTolerance, double edgeRadiusTolerance)
		{
			if (PointClassificationsOnPoly != null)
			{
				PointClassificationsOnPoly = null;
			}
			PointClassificationsOnPoly = new IwDictionary<IwPolyVertex, LTClassification>();

			// With onlyLamina set, only boundary vertices are classified, which is how every
			// topology step calls this method.
			IwTArray<IwPolyVertex> classifyVertices = null;
			if (!onlyLamina)
			{
				classifyVertices = polyBrep.GetPolyVertices();
			}
			else
			{
				classifyVertices = new IwTArray<IwPolyVertex>();
				foreach (var vert in polyBrep.GetPolyVertices())
				{
					if (vert.IsLaminaVertex())
					{
						classifyVertices.Add(vert);
					}
				}
			}
			IwSolutionArray foundSolutions = IwSolutionArray.RecycleSolution();
			IwVector3d[] thisGuessPoint = new IwVector3d[2];

			int count = classifyVertices.Size;
			int numThreads = System.Environment.ProcessorCount;
			// An empty vertex list returns with the map already reset to empty.
			if (count == 0)
			{
				return;
			}

			// Same chunking as ComputeLaminaPolyVertexToBrepEdgesClassifications: count /
			// ProcessorCount per chunk, at least 1.
			OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, Math.Max(1, count), Math.Max(1, count / numThreads));
			IwTArray<LTClassification> classifications = new IwTArray<LTClassification>();
			classifications.SetSize(count);
			Parallel.ForEach(rangePartitioner, (range, loopState) =>
			{
				int i0 = range.Item1;
				int i1 = range.Item2;
				IwTArray<int> test = new IwTArray<int>();
				for (int i = i0; i < i1; i++)
				{
					IwVector3d weldPoint = classifyVertices[i].Point;
					LTClassification bestEdgeClass = ClosestPointWithShapeEdges(weldPoint, edgeRadiusTolerance);
					if (bestEdgeClass != null)
					{
						classifications[i] = bestEdgeClass;
						// Skipping the face query here is what keeps crease snapping in place for
						// callers that pass false.
						if (!overrideEdgeWithFace)
						{
							continue;
						}
					}
					// The face query may itself come back as a vertex or edge classification, and
					// it is then compared by distance like any other.
					LTClassification bestFaceClass = ClosestPointWithShapeFaces(weldPoint, faceRadiusTolerance);
					if (bestFaceClass != null)
					{
						// With no edge result, any face result is taken whatever its distance.
						if (bestEdgeClass == null)
						{
							classifications[i] = bestFaceClass;
						}
						else if (bestFaceClass.Distance < bestEdgeClass.Distance)
						{
							classifications[i] = bestFaceClass;
						}
					}
				}
			});

			// Merged in index order after the parallel loop has finished.
			for (int i = 0; i < count; i++)
			{
				if (classifications[i] != null)
				{
					PointClassificationsOnPoly.Add(classifyVertices[i], classifications[i]);

				}
			}
		}

		/// <summary>
		/// Debug view: brep vertices are red, edges white or blue when the crossing is G1, faces
		/// blue or purple when a nearby crease edge is G1. The map must already be built.
		/// </summary>
		public void DrawPointClassificationsOnPoly()
		{
			Gfx.Yellow();
			foreach (var kvp in PointClassificationsOnPoly)
			{
				var class1 = kvp.Value;
				var poly = kvp.Key;

				if (class1 != null)
				{
					if (class1.EntityType == IwBrepEntityType.Vertex)
					{
						Gfx.Red();
						poly.Point.Draw();
					}
					else if (class1.EntityType == IwBrepEntityType.Edge)
					{
						Gfx.White();
						if (class1.EdgeCrossingContinuity == IwContinuityType.eG1)
						{
							Gfx.Blue();
						}
						poly.Point.Draw();
					}
					else if (class1.EntityType == IwBrepEntityType.Face)
					{
						Gfx.Blue();
						if (class1.NearThisEdge != null)
						{
							if (class1.NearThisEdge.EdgeCrossingContinuity == IwContinuityType.eG1)
							{
								Gfx.Purple();
							}
							else
							{
								Gfx.Blue();
							}
						}
						poly.Point.Draw();
					}
				}
			}
			Gfx.Show(false);
		}
		#endregion

		#region Compute Brep Classifications
		/// <summary>
		/// For each mesh face, moves every vertex to its classified brep point and decides whether
		/// the face lies on the breps. A face is recorded against the brep face of its last
		/// face-classified vertex. It is skipped when any vertex is unclassified, when no vertex is
		/// face-classified, or when some vertex moves more than the limit and the projected
		/// triangle shrinks below 95 percent of its area.
		/// </summary>
		internal void ComputeBrepFaceClassifications(bool deleteOnBrepMeshFaces)
		{
			IwTArray<IwFace> closestFaces = new IwTArray<IwFace>();
			IwTArray<IwPolyFace> polyFaces = OrganicMesh.GetPolyFaces();
			closestFaces.SetSize(polyFaces.Size);
			IwTArray<IwPolyVertex> verticesTemp = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			IwTArray<double> lengthsOfTranslation = new IwTArray<double>();

			IwTArray<IwVector3d> sourcePointsOfFace = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> newPointsOfFace = new IwTArray<IwVector3d>();

			// Small-move limit: for example, a MaxFaceRemovalLength of 4 gives 0.2.
			double lengthTol = this.MaxFaceRemovalLength / 20.0;
			double avgTol = 0.95;
			for (int i = 0; i < polyFaces.Size; ++i)
			{
				polyFaces[i].GetPolyVertices(verticesTemp);
				IwFace closestFace = null;
				bool foundClass = true;
				sourcePointsOfFace.ReSet();
				newPointsOfFace.ReSet();
				foreach (IwPolyVertex vert in verticesTemp)
				{
					sourcePointsOfFace.Add(vert.Point);
					// A null classification marks the face as unclassifiable, but the loop still
					// goes on to collect every source point.
					LTClassification brepClass = this.PointClassificationsOnPoly[vert];
					if (brepClass == null)
					{
						foundClass = false;
						continue;
					}
					IwVector3d newPoint = brepClass.EvaluatePoint();
					newPointsOfFace.Add(newPoint);
					if (brepClass.EntityType == IwBrepEntityType.Face)
					{
						// Only face-classified vertices set closestFace, so a face whose vertices
						// all snap to edges or vertices ends up with null and is not recorded.
						closestFace = brepClass.Entity as IwFace;
					}
				}
				if (!foundClass)
				{
					continue;
				}

				//Purge faces in lamina and near lamina boundary that don't move much.
				if (foundClass)
				{
					bool AllSamePointSetIsOnFace = true;
					for (int j = 0; j < sourcePointsOfFace.Size; j++)
					{
						IwVector3d p0 = sourcePointsOfFace[j];
						double dist = p0.DistanceBetween(newPointsOfFace[j]);
						lengthsOfTranslation.Add(dist);
						// Compares the distance just appended; lengthsOfTranslation keeps growing
						// across faces and is never read back as a whole.
						if (lengthsOfTranslation.LastElement > lengthTol)
						{
							AllSamePointSetIsOnFace = false;
						}
					}
					// Only the first three points are used, so each face is treated as a triangle
					// when its area is measured.
					double sourceArea = IwGeometryUtilities.TriangleArea(sourcePointsOfFace[0], sourcePointsOfFace[1], sourcePointsOfFace[2]);
					double newArea = IwGeometryUtilities.TriangleArea(newPointsOfFace[0], newPointsOfFace[1], newPointsOfFace[2]);
					// Example: one vertex moves 0.3 against a limit of 0.2 and the area goes from
					// 1.0 to 0.9, so the ratio 0.9 is below 0.95 and the face is kept in the mesh.
					// A zero source area gives an infinite or NaN ratio, which is never below
					// 0.95, so such a face stays classified.
					if (!AllSamePointSetIsOnFace && ((newArea / sourceArea) < avgTol))
					{
						continue;
					}
				}

				// Faces rejected above keep a null slot and are left out of FaceClassifications.
				closestFaces[i] = closestFace;
			}

			// A new map is built on every call; only non-null slots are added, in mesh face order.
			FaceClassifications = new IwDictionary<IwPolyFace, IwFace>();
			for (int i = 0; i < closestFaces.Size; ++i)
			{
				var face = closestFaces[i];
				if (face != null)
				{
					FaceClassifications.Add(polyFaces[i], face);
				}
			}
		}

		/// <summary>
		/// Takes the centroid of the mesh face's vertices and solves against Shape with an
		/// effectively unlimited radius. The outputs are the brep face and distance of the last
		/// face solution; they stay null and 0 when none is found.
		/// </summary>
		internal void ComputeFaceMidpointDistanceToShape(IwPolyFace meshFace, out IwFace face, out double distance)
		{
			face = null;
			distance = 0;
			IwSolutionArray foundSolutions = IwSolutionArray.RecycleSolution();
			IwVector3d[] thisGuessPoint = new IwVector3d[2];
			IwTArray<IwPolyVertex> verticesTemp = new IwTArray<IwPolyVertex>();
			meshFace.GetPolyVertices(verticesTemp);
			// Sums the vertex points and divides by the vertex count to get the centroid.
			IwVector3d avgPoints = IwVector3d.Zero;
			foreach (var vert in verticesTemp)
			{
				avgPoints += vert.Point;
			}
			avgPoints /= verticesTemp.Size;
			IwTopologySolver.ShapePointSolve(Shape, avgPoints, IwSolverOperationType.eConditionalMinimum, IwSolutionRequestedType.eEvaluations, Tolerance / 100.0, 1.7976931348623158e+307, thisGuessPoint, foundSolutions);
			if (foundSolutions.Size > 0)
			{
				foreach (var sol in foundSolutions)
				{
					var objs = sol.Objects;
					// Later face solutions overwrite earlier ones, so only the last one counts.
					if (objs[0] is IwFace fac)
					{
						objs = sol.Objects;
						face = objs[0] as IwFace;
						distance = sol.StartValues.SolutionValue;
					}
				}
			}
		}
		#endregion

		#region Results of Edits To Polybrep
		/// <summary>
		/// Moves each classified lamina vertex onto its nearest brep point. It classifies with the
		/// edge-to-face override and radii of 2 * SubDEdgeLength, applies the displacements to
		/// nearby vertices by soft selection, and then adds them to the vertices themselves.
		/// </summary>
		internal void PushLaminaVertsOntoBrepSolids(IwPolyBrep poly)
		{
			// Rebuilds PointClassificationsOnPoly; the displacements below depend on this exact
			// call.
			ComputePolyVertexToBrepClassifications(poly, true, true, SubDEdgeLength * 2.0, SubDEdgeLength*2.0);
			IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
			poly.GetLaminaEdges(laminaEdges);

			//Put the results here. We want to slide at the end, but only if nothing hurts us.

			Dictionary<IwPolyVertex, IwVector3d> results = new Dictionary<IwPolyVertex, IwVector3d>();
			foreach (var laminaEdge in laminaEdges)
			{
				// Each lamina edge contributes its start vertex, so walking all lamina edges
				// visits every vertex of the boundary loops.
				if (!PointClassificationsOnPoly.ContainsKey(laminaEdge.StartVertex))
				{
					continue;
				}
				LTClassification tkClassification = this.PointClassificationsOnPoly[laminaEdge.StartVertex];
				if (tkClassification.EntityType != IwBrepEntityType.Face && tkClassification.EntityType != IwBrepEntityType.Edge && tkClassification.EntityType != IwBrepEntityType.Vertex)
				{
					IwAssert.Fails(nameof(PushLaminaVertsIntoBrepSolids));
					continue;
				}
				// Here the normal only screens out classifications whose normal length is near
				// zero (length squared under 1e-24); its direction is not used.
				var normalOrigin = tkClassification.EvaluateOutwardFaceNormal(out bool isFacePlanar);
				if (normalOrigin.LengthSquared()< 1e-24)
				{
					continue;
				}
				// The displacement runs from the mesh vertex to the classified brep point.
				var onBrepPoint = tkClassification.EvaluatePoint();
				var polyVertex = laminaEdge.StartVertex;
				IwVector3d vecToDesired = onBrepPoint - polyVertex.Point;
				if (results.ContainsKey(polyVertex))
				{
					IwVector3d alreadyThere = results[polyVertex];
					if (vecToDesired.Length() > alreadyThere.Length())
					{
						results.Remove(polyVertex); //we will override with the larger distance
					}
				}
				else
				{
					results.Add(polyVertex, vecToDesired);
				}
			}

			//Move the points on the mesh. We know they are not attached to any string points.
			poly.SoftSelectionMoveVertices(results, SubDEdgeLength * 4.0, null);


			//Expense appillied directly to the vertex
			foreach (var kvp in results)
			{
				// The soft selection gets the whole displacement map and a reach of 4 *
				// SubDEdgeLength. The listed vertices then take their full vector here.
				var iweldVert = kvp.Key;
				var vect = kvp.Value;
				iweldVert.Point = iweldVert.Point + vect;
			}

			// Normals and cached points are refreshed after all moves, before the next step reads
			// them.
			poly.UpdateNormalsAndPoints();
		}

		/// <summary>
		/// Works like PushLaminaVertsOntoBrepSolids, but the target lies a little behind the brep
		/// surface along the outward normal. Classification uses no override, so edge snaps win
		/// over faces.
		/// </summary>
		internal void PushLaminaVertsIntoBrepSolids(IwPolyBrep poly)
		{
			// smallTol is both the search radius and the inset; for example, SubDEdgeLength 4
			// gives 0.4.
			double smallTol = SubDEdgeLength / 10.0;
			ComputePolyVertexToBrepClassifications(poly, true, false, smallTol, smallTol);
			IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
			poly.GetLaminaEdges(laminaEdges);

			//Put the results here. We want to slide at the end, but only if nothing hurts us.

			Dictionary<IwPolyVertex, IwVector3d> testResults = new Dictionary<IwPolyVertex, IwVector3d>();
			foreach (var laminaEdge in laminaEdges)
			{
				if (!PointClassificationsOnPoly.ContainsKey(laminaEdge.StartVertex))
				{
					continue;
				}
				LTClassification tkClassification = this.PointClassificationsOnPoly[laminaEdge.StartVertex];
				if (tkClassification.EntityType != IwBrepEntityType.Face && tkClassification.EntityType != IwBrepEntityType.Edge && tkClassification.EntityType != IwBrepEntityType.Vertex)
				{
					IwAssert.Fails(nameof(PushLaminaVertsIntoBrepSolids));
					continue;
				}
				var normalOrigin = tkClassification.EvaluateOutwardFaceNormal(out bool isFacePlanar);
				if (normalOrigin.LengthSquared() < 1e-24)
				{
					continue;
				}
				// Planar faces get an inset 1.5 times larger; with smallTol 0.4 that is 0.6 times
				// the normal instead of 0.4 times.
				double vectMult = 1.0;
				if (isFacePlanar)
				{
					vectMult = 1.5;
				}
				// Subtracts the scaled outward normal, so the target lands behind the brep
				// surface.
				var onBrepPoint = tkClassification.EvaluatePoint() - (vectMult * smallTol * normalOrigin);
				var polyVertex = laminaEdge.StartVertex;
				IwVector3d vecToDesired = onBrepPoint - polyVertex.Point;
				if (testResults.ContainsKey(polyVertex))
				{
					IwVector3d alreadyThere = testResults[polyVertex];
					if (vecToDesired.Length() > alreadyThere.Length())
					{
						testResults.Remove(polyVertex); //we will override with the larger distance
					}
				}
				else
				{
					testResults.Add(polyVertex, vecToDesired);
				}
			}

			//Move the points on the mesh. We know they are not attached to any string points.
			poly.SoftSelectionMoveVertices(testResults, SubDEdgeLength * 4.0, null);


			//Expense appillied directly to the vertex
			foreach (var kvp in testResults)
			{
				var iweldVert = kvp.Key;
				var vect = kvp.Value;
				iweldVert.Point = iweldVert.Point + vect;
			}

			// Refreshes normals after the direct vertex moves.
			poly.UpdateNormalsAndPoints();
		}

		internal void FixSharpEdgesOnFaces(IwPolyBrep poly)
		{
			// First pass: collapses zero-length lamina edges and glues away thin spikes along the
			// boundary. Second pass: deletes or blunts concave triangle corners, running at most
			// 10 rounds.
			IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
			poly.GetLaminaEdges(laminaEdges);

			poly.GetLaminaEdges(laminaEdges);

			// Glueing and squeezing can dispose edges that are still in this list, hence the
			// IsDisposed checks.
			foreach (var edge in laminaEdges)
			{
				if (edge.IsDisposed)
				{
					continue;
				}
				var edge0 = edge;
				var next = edge0.PreviousLaminaEdge();
				// Edges shorter than 1e-12 are squeezed into their start point before any angle is
				// measured, since such edges have no usable direction.
				if(edge.Length()< 1e-12)
				{
					if (edge.StartVertex != edge.EndVertex)
					{
						poly.SqueezeEdgeAndFaces(edge, edge.StartPoint, false, false);
					}
					else
					{
						poly.SqueezeEdgeAndFaces(edge, edge.StartPoint, false, false);
					}
					continue;
				}
				if (next.Length() < 1e-12)
				{
					if (next.StartVertex != edge.EndVertex)
					{
						poly.SqueezeEdgeAndFaces(next, next.StartPoint, false, false);
					}
					else
					{
						poly.SqueezeEdgeAndFaces(next, next.StartPoint, false, false);
					}
					continue;
				}
				// The angle between the previous edge's CWVector and this edge's CCWVector; under
				// 10 degrees the two boundary edges nearly fold back on each other.
				IwVector3d ccwVector = next.CWVector;
				double CWedgeAngle = ccwVector.AngleBetweenInDegrees(edge0.CCWVector);
				if (CWedgeAngle >= 10.0)
				{
					continue;
				}
				//We move two edges up or down, depending on which is longer.
				//This will always slide the bad one out in a consisted manner (even if lucky).
				var nexte = edge0.NextLaminaEdge();
				// The two walkers move outward along the boundary in opposite directions, one
				// forward from edge0 and one backward from the previous edge.
				var preve = next.PreviousLaminaEdge();
				// Each round glues the vertices of both edges, in an order chosen by which edge is
				// longer. The walkers then step outward and the angle is measured again, until it
				// reaches 10 degrees or a walker's edge has been disposed.
				do //do one round of removable first.
				{
					if (next.IsDisposed || edge0.IsDisposed)
					{
						break;
					}
					if (next.Length() > edge0.Length())
					{
						preve = nexte; //this edge gets eaten.
						nexte = preve.NextLaminaEdge();
						poly.GlueVertices(next.StartVertex, next.EndVertex);
						poly.GlueVertices(edge0.StartVertex, edge0.EndVertex);
					}
					else
					{
						nexte = preve; //this edge gets eaten.
						preve = nexte.PreviousLaminaEdge();
						poly.GlueVertices(edge0.EndVertex, edge0.StartVertex);
						poly.GlueVertices(next.EndVertex, next.StartVertex);
					}
					if (nexte.IsDisposed || preve.IsDisposed)
					{
						break; //done!
					}

					edge0 = nexte;
					next = preve;
					nexte = edge0.NextLaminaEdge();
					preve = next.PreviousLaminaEdge();
					ccwVector = next.CWVector;
					CWedgeAngle = ccwVector.AngleBetweenInDegrees(edge0.CCWVector);
				} while (CWedgeAngle < 10.0);
			}

			// Faces to delete are only collected here and are deleted after the loop, so the faces
			// list read inside the loop stays valid.
			HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> faces = poly.GetPolyFaces();

			// Limits the second pass to 10 rounds even if vertex moves keep changing the angles.
			int infiniteLoop = 0;
			bool done = false;
			while (!done)
			{
				infiniteLoop += 1;
				if (infiniteLoop > 10)
				{
					break;
				}
				done = true;
				foreach (var face in faces)
				{
					var meshnormal = face.GetNormal(true);
					face.GetPolyEdges(edges);
					foreach (var edge in edges)
					{
						if (!edge.IsLamina())
						{
							continue;
						}
						if (!edge.CWPolyEdge.IsLamina())
						{
							continue;
						}

						//Find the concave segments that should be deleted.
						double CWaxisAngle = edge.CalculatePositiveCCWAngleDeg();
						// Only corners measuring under 75 or over 285 degrees are handled; for
						// example, 300 enters this block but changes nothing unless one of the
						// neighbouring angles is under 75.
						if (CWaxisAngle > 285 || CWaxisAngle < 75)
						{
							//We are more concave than convex.
							if ((CWaxisAngle < 75) && (edge.PolyFace.GetNumberOfPolyEdges() == 3))
							{
								// A sharp corner on a three-sided face is dropped with the whole
								// face.
								facesToDelete.Add(edge.PolyFace);
								done = false; //this changes the topology!
							}
							else
							{
								//Average the end points of the two edges if we are concave.
								double preEdgeAngle = edge.CWPolyEdge.CalculatePositiveCCWAngleDeg();
								// The neighbouring corner angles decide which vertex is moved to
								// the midpoint of its two outer neighbours.
								double CCWedgeAngle = edge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
								if ((preEdgeAngle < 75) && edge.CWPolyEdge.CWPolyEdge.IsLamina())
								{
									//We should average the previous points
									IwPolyEdge preEdge = edge.CWPolyEdge;
									IwPolyEdge preEdge2 = preEdge.CWPolyEdge;
									IwVector3d pnt = preEdge.EndPoint;
									IwVector3d pnt2 = preEdge2.StartPoint;
									IwVector3d mapTo = (pnt + pnt2) / 2.0;
									preEdge.StartVertex.Point = mapTo;
									done = false; //this changes the topology!
								}
								else if ((CCWedgeAngle < 75) && edge.CCWPolyEdge.IsLamina())
								{
									//We could do the next points.
									IwVector3d pnt = edge.StartPoint;
									IwVector3d pnt2 = edge.CCWPolyEdge.EndPoint;
									IwVector3d mapTo = (pnt + pnt2) / 2.0;
									edge.EndVertex.Point = mapTo;
									//Could change the edge length pretty big!!! corners stress
									done = false; //this changes the topology!
								}
								else if (CWaxisAngle < 75)
								{
									IwPolyEdge preEdge = edge.CWPolyEdge;
									IwVector3d pnt = preEdge.StartPoint;
									IwVector3d pnt2 = edge.EndPoint;
									IwVector3d mapTo = (pnt + pnt2) / 2.0;
									edge.StartVertex.Point = mapTo;
									//Could change the edge length pretty big!!! corners stress
									done = false; //this changes the topology!
								}
							}
						}
					}
				}
			}

			// Deletes all flagged faces in a single call.
			if (facesToDelete.Count > 0)
			{
				poly.DeletePolyFaces(facesToDelete, false, true, true);
			}
		}
		#endregion

		/// <summary>
		/// Returns the edge together with up to numberInEachDirection lamina edges on each side, at
		/// most 2n+1 edges (11 for 5). A side stops at a null neighbour, and on short loops the set
		/// removes the duplicates where the two sides meet.
		/// </summary>
		internal HashSet<IwPolyEdge> CollectBackAndForwardLaminaEdges(IwPolyEdge lamina, int numberInEachDirection)
		{
			HashSet<IwPolyEdge> newEdges = new HashSet<IwPolyEdge>();
			newEdges.Add(lamina);
			IwPolyEdge firstEdge = lamina.PreviousLaminaEdge();
			IwPolyEdge firstEdge2 = lamina.NextLaminaEdge();
			for (int i = 0; i < numberInEachDirection; i++)
			{
				if (firstEdge != null)
				{
					newEdges.Add(firstEdge);
					firstEdge = firstEdge.PreviousLaminaEdge();
				}
				if (firstEdge2 != null)
				{
					newEdges.Add(firstEdge2);
					firstEdge2 = firstEdge2.NextLaminaEdge();
				}
			}
			return newEdges;
		}

		/// <summary>
		/// Debug helper that draws the breps and then the working mesh.
		/// </summary>
		public void d()
		{
			DrawBreps();
			OrganicMesh.DrawAndShow();
		}

		#region Cleanup Poly

		/// <summary>
		/// Delete faces on the debris strips along the lamina boundary.
		/// </summary>
		/// <param name="poly"></param>
		internal void DeleteSmallStrips(IwPolyBrep poly)
		{
			// At most 20 rounds; a round that finds nothing to delete ends the loop early.
			for (int i = 0; i < 20; i++)
			{
				HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();

				IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
				poly.GetLaminaEdges(laminaEdges);

				IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
				foreach (var edge in laminaEdges)
				{
					// The 5 boundary neighbours on each side are excluded below, so edges that
					// simply continue this edge never count.
					HashSet<IwPolyEdge> newEdges = CollectBackAndForwardLaminaEdges(edge, 5);
					IwVector3d edgeRef = edge.CCWVector;
					// Vertices within 3 * SubDEdgeLength of the edge start, measured through the
					// mesh rings.
					var dirt = poly.GetRingsAroundVertexWithDistance(edge.StartVertex, 0.0, SubDEdgeLength * 3.0);
					bool didAdjustOutside = false;
					foreach (var vertDist in dirt)
					{
						var vertOfCurrent = vertDist.Key;
						if (!vertOfCurrent.IsLaminaVertex())
						{
							continue;
						}
						vertOfCurrent.GetStartingPolyEdges(edges);
						var dist = vertDist.Value;
						foreach (var aroundEdge in edges)
						{
							if (!aroundEdge.IsLamina())
							{
								continue;
							}
							// Skips the edges that belong to this edge's own stretch of boundary.
							if (newEdges.Contains(aroundEdge))
							{
								continue;
							}
							var otherEdge = aroundEdge.CCWVector;
							double angleOther = otherEdge.AngleBetweenInDegrees(edgeRef);
							// A nearby lamina edge pointing more than 135 degrees away from this
							// edge means the boundary comes back on itself close by. For example,
							// the two sides of a strip one unit wide with SubDEdgeLength 1 run
							// about 180 degrees apart, so the face of this edge is marked.
							if (angleOther > 135.0)
							{
								didAdjustOutside = true;
							}
						}
					}
					if (didAdjustOutside)
					{
						facesToDelete.Add(edge.PolyFace);
					}
				}
				// Boundaries change after deletion, so the lamina edges are collected again in the
				// next round.
				if (facesToDelete.Count == 0)
				{
					break;
				}
				poly.DeletePolyFaces(facesToDelete, false, true, true);
			}
		}

		/// <summary>
		/// Delete Polyfaces that are just floating around.
		/// </summary>
		/// <param name="poly"></param>
		internal void DeleteSmallFaceSets(IwPolyBrep poly)
		{
			// Deletes connected face sets smaller than one percent of the largest set, using
			// integer division. A largest set of 450 gives a threshold of 4, so sets of 1 to 3
			// faces go; when the largest set is under 100 faces, nothing is deleted.
			IwTArray<IwPolyFace> faceSetToDelete = new IwTArray<IwPolyFace>();
			IwTArray<IwTArray<IwPolyFace>> sets = poly.GetConnectedFaceSets();
			int currentlyBiggestFaceSet = 0;
			foreach (var setOfFaces in sets)
			{
				if (setOfFaces.Size > currentlyBiggestFaceSet)
				{
					currentlyBiggestFaceSet = setOfFaces.Size;
				}
			}
			faceSetToDelete.ReSet();
			foreach (var setOfFaces in sets)
			{
				if (setOfFaces.Size < currentlyBiggestFaceSet/100)
				{
					faceSetToDelete.Append(setOfFaces);
				}
			}
			if(faceSetToDelete.Size > 0)
			{
				poly.DeletePolyFaces(faceSetToDelete, false, true, true);
			}
		}

		internal void DeleteMeshFacesAndCleanBoundary()
		{
			// Requires FaceClassifications from ComputeBrepFaceClassifications; all of its keys
			// are deleted at once.
			var facesToDelete = FaceClassifications.GetAllKeys();
			OrganicMesh.DeletePolyFaces(facesToDelete, false, true, true);

			// Strips are removed before the floating face sets, since deleting strips can break
			// off new small sets.
			DeleteSmallStrips(OrganicMesh);

			DeleteSmallFaceSets(OrganicMesh);

			IwExtent3d entireBB = new IwExtent3d();
			OrganicMesh.CalculateBoundingBox(ref entireBB);
			var diagbound = entireBB.DiagonalVector.Length();
			// Mesh tolerance is diag * 1e-9; for example, a 300-unit mesh gets 3e-7. The same
			// value is set on each trimming tessellation before the merge.
			double boundTolerance = diagbound * 1e-6 * 0.001;
			OrganicMesh.SetTolerance(boundTolerance, true);
			// Fills concave corners before both lamina pushes, so the pushes work on the filled
			// boundary.
			FillInConcaveCorners();
			PushLaminaVertsOntoBrepSolids(OrganicMesh);
			PushLaminaVertsIntoBrepSolids(OrganicMesh);

			IwPolyBrep polyBreps = OrganicMesh;

			// Subtracts each brep tessellation in turn; polyBreps is updated through the ref
			// argument and feeds the next subtraction.
			foreach (IwPolyBrep pb in PolyBrepsForTrimming)
			{
				pb.SetTolerance(boundTolerance, true);
				IwPolyMerge polyMerge = new IwPolyMerge(polyBreps, pb, OrganicMesh.Tolerance);
				// Cookie-cutter mode is switched on for the subtraction.
				polyMerge.SetCookieCutter(true);
				polyMerge.SetRemoveCoPlanarEdges(false); // to make sure we don't ruin our boundary. This also kills sharp edges.
				polyMerge.ManifoldBoolean(IwPolyBooleanOperationType.eSubtraction, ref polyBreps);
			}

			// Passes MaxFaceRemovalLength / 100 as a percentage; with 4 that is 0.04 percent, so a
			// 100000-face mesh drops shells under 40 faces.
			RemoveSmallShells(polyBreps, MaxFaceRemovalLength / 100.0);
			FixSharpEdgesOnFaces(polyBreps);
			// Re-triangulates after the sharp-edge fixes; the glued face count is not used here.
			polyBreps.FixTriangulation(out int gluedFaceIdCount);
			// Makes every edge of the result visible before it replaces OrganicMesh.
			foreach (var edges in polyBreps.GetPolyEdges())
			{
				edges.IsVisible = true;
			}
			OrganicMesh = polyBreps;
		}

		#endregion

		#region Lamina Topology Creation
		internal void CreateLaminaTopology()
		{
			// Lamina vertices are classified with a face radius of SubDEdgeLength and an edge
			// radius of half that, before the topology is built from this object.
			ComputePolyVertexToBrepClassifications(OrganicMesh, true, false, SubDEdgeLength, SubDEdgeLength/2.0);
			LaminaTopology = new IwLaminaTopologyOnPolyBrep(this);
			SnapLaminaTopologyToEdges();
			// Snapping moves vertices, so the edge classifications are rebuilt before the
			// splitting step reads them.
			ComputeLaminaPolyVertexToBrepEdgesClassifications(SubDEdgeLength/2.0);

			//Split Curves that crossed edges and vertices.
			SplitCurvesThatCrossVerticesAndEdges();

			//Join edges of same curve with seperate ends on same edge or vertices
			CombineEdgesOnSameCurve();

			//Join curves that are the same attached curve on the same BrepFace
			CombineEdgesOnSameFace(0.1);

			//Combine smallest segment
			CombineSmallSegments();

			SmoothLaminaEdges();

			// Each step above edits the topology curves or mesh vertices that the step after it
			// reads, so their order matters.
			IwTArray<IwCurve> curvesToTrim = Create3DCurvesForLaminaTopology();

			// Needs at least one brep: the merged brep starts as a new brep built from Breps[0],
			// and the rest are merged into it.
			IwBrep finalBrep = new IwBrep(this.Breps[0]);
			for(int i =1; i < Breps.Size; i++)
			{
				finalBrep.MergeBrep(Breps[i]);
			}
			IwTArray<IwCurve> childCurves = new IwTArray<IwCurve>();
			IwTArray<IwTopology> uvcurvestodelete = new IwTArray<IwTopology>();
			finalBrep.EditingEnabled = false;
			// Drops the trim curves onto the merged brep; the resulting child curves become
			// LaminaCurves.
			finalBrep.DropAndTrimCurves(curvesToTrim, childCurves, uvcurvestodelete);
			double largestAngle = 0.0;
			IwCurve bestCurve = null;
			IwSolutionArray foundSolutions = IwSolutionArray.RecycleSolution();
			IwVector3d thisGuessPoint = IwVector3d.Zero;

			// Samples each child curve at 101 evenly spaced parameters across its natural
			// interval, such as wstart + 0.37 * length for i = 37. It tracks the largest solver
			// distance and the curve it came from; a sample that does not give exactly one
			// solution is asserted and skipped.
			foreach (var curve in childCurves)
			{
				IwExtent1d protzBS = curve.NaturalInterval;
				double wstart = protzBS.Min;
				double length = protzBS.Length;

				foreach (var sol in foundSolutions)
				{
					sol.Dispose();
				}
				foundSolutions = new IwSolutionArray(5);
				for (int i = 0; i <= 100; i++)
				{
					double param = 1.0 * i / 100;
					param = wstart + param * length;
					curve.EvaluatePoint(param, ref thisGuessPoint);
					IwTopologySolver.BrepPointSolve(finalBrep, thisGuessPoint, IwSolverOperationType.eConditionalMinimum,
						IwSolutionRequestedType.eEvaluations, finalBrep.Tolerance,
						1.7976931348623158e+307, null, foundSolutions);
					if (foundSolutions.Size != 1)
					{
						IwAssert.Fails();
						continue;
					}
					var sol = foundSolutions[0];
					double bestDist = sol.StartValues.SolutionValue;
					if (bestDist > largestAngle)
					{
						largestAngle = bestDist;
						bestCurve = curve;
					}
				}
			}
			// Any exception from disposing the merged brep is swallowed.
			try
			{
				finalBrep.Dispose();
			}
			catch { }
			_ = curvesToTrim.DisposeContents();
			// The input curves have been disposed; the child curves are kept.
			LaminaCurves = childCurves;
		}

		/// <summary>
		/// Deletes connected components smaller than a share of the total face count;
		/// percentOfTotal is a percentage, not a fraction.
		/// </summary>
		internal void RemoveSmallShells(IwPolyBrep polyBrep, double percentOfTotal)
		{
			IwTArray<IwPolyFace> polyFacesBrep = polyBrep.GetPolyFaces();
			// The cast truncates before dividing by 100; for example, 2000 faces at 0.5 percent
			// give (int)1000 / 100 = 10.
			int thresholdSmall = (int)((polyFacesBrep.Size * percentOfTotal)) / 100;
			HashSet<IwPolyFace> found = new HashSet<IwPolyFace>();
			IwTArray<IwPolyFace> toDelete = new IwTArray<IwPolyFace>();
			foreach(var face in polyFacesBrep)
			{
				if(found.Contains(face))
				{
					continue;
				}
				// Every face of a component goes into found, so each component is measured only
				// once.
				var connected = IwPolyBrep.GetAllConnectedFaces(new IwTArray<IwPolyFace>() { face });
				foreach(var face2 in connected)
				{
					found.Add(face2);
				}
				if(connected.Size< thresholdSmall)
				{
					toDelete.Append(connected);
				}
			}
			// Called even when toDelete is empty.
			polyBrep.DeletePolyFaces(toDelete, false, true, true);
		}

		/// <summary>
		/// Inserts ivl into edgeCover, a list of parameter intervals on one edge sorted by Min,
		/// joining intervals whose ends touch (IwMath.AreSame). For example, [(0,1),(3,4)] plus
		/// (1.5,2) gives [(0,1),(1.5,2),(3,4)]; plus (2,3.5) grows (3,4) to (2,4); plus (5,6) is
		/// appended.
		/// </summary>
		internal void EdgeCoverInsertionSort(IwEdge edge, IwTArray<IwExtent1d> edgeCover, IwExtent1d ivl)
		{
			int mergeLeft = -1;
			int mergeRight = -1;
			int mergeInsert = -1;
			for (int j = 0; j < edgeCover.Size; j++)
			{
				IwExtent1d testIvl = edgeCover[j];
				if (IwMath.AreSame(ivl.Max, testIvl.Min))
				{
					edgeCover[j] = new IwExtent1d(ivl.Min, testIvl.Max);
					mergeLeft = j;
				}
				else if (ivl.Min <= testIvl.Min)
				{
					if (ivl.Max < testIvl.Min)
					{
						edgeCover.InsertAt(j, ivl);
						return;
					}
					else
					{
						ivl.AddValue(testIvl.Max);
						edgeCover[j] = ivl;
						return;
					}
				}
				else
				{
					if (ivl.Max < testIvl.Min)
					{
						mergeInsert = j;
					}
				}
				if (IwMath.AreSame(testIvl.Max, ivl.Min))
				{
					edgeCover[j] = new IwExtent1d(testIvl.Min, ivl.Max);
					mergeRight = j;
				}
			}
			// When ivl touched one neighbour on each side, the two stretched entries are joined
			// into one and the extra entry is removed.
			if (mergeRight > -1 && mergeLeft > -1)
			{
				edgeCover[mergeRight] = new IwExtent1d(edgeCover[mergeRight].Min, edgeCover[mergeLeft].Max);
				edgeCover.RemoveAt(mergeLeft);
			}
			else if (mergeRight == -1 && mergeLeft == -1 && mergeInsert > -1)
			{
				edgeCover.InsertAt(mergeInsert, ivl);
			}
			else if (mergeLeft == -1 && mergeRight == -1)
			{
				edgeCover.Add(ivl);
			}
		}

		/// <summary>
		/// Merges a Min-sorted, non-empty cover list in place. Entries that overlap or touch within
		/// 1e-12 are joined; for example, [(0,1),(0.5,2),(3,4)] becomes [(0,2),(3,4)]. Index 0 is
		/// read without a size check.
		/// </summary>
		internal void EdgeCoverCleanupAndCombine(IwTArray<IwExtent1d> edgeCover)
		{
			IwTArray<IwExtent1d> edgeCoverTemp = new IwTArray<IwExtent1d>();
			edgeCoverTemp.Add(edgeCover[0]);
			for (int i = 1; i < edgeCover.Size; i++)
			{
				IwExtent1d left = edgeCoverTemp.LastElement;
				IwExtent1d right = edgeCover[i];
				// AddValue only stretches left when right.Max lies beyond it; an entry that lies
				// inside left changes nothing.
				if (right.Min <= left.Max + 1e-12)
				{
					left.AddValue(right.Max);
					edgeCoverTemp.LastElement = left;
				}
				else
				{
					edgeCoverTemp.Add(right);
				}
			}
			edgeCover.ReSet();
			edgeCover.Append(edgeCoverTemp);
		}

		/// <summary>
		/// Records which part of a brep edge is covered by the stretch between two consecutive
		/// lamina-topology vertices, with their classifications given as classStart and classEnd.
		/// Two vertex ends, or two different edges, are asserted and skipped.
		/// </summary>
		internal void AddEdgeCover(Dictionary<IwEdge, IwTArray<IwExtent1d>> edgeCoverMaps, LTClassification classStart, LTClassification classEnd)
		{
			if (classStart.EntityType == IwBrepEntityType.Vertex && classEnd.EntityType == IwBrepEntityType.Vertex)
			{
				IwAssert.Fails(nameof(AddEdgeCover));
				return;
			}
			// Both ends on the same edge: their two edge parameters form the interval, which is
			// stored as given or sorted into the list already held for that edge.
			if (classStart.Entity == classEnd.Entity)
			{
				//Easy Case. Trim One Edge.
				IwEdge edge = classStart.Entity as IwEdge;
				double stUV = classStart.Parameters.x;
				double edUV = classEnd.Parameters.x;
				IwExtent1d area = new IwExtent1d(stUV);
				area.AddValue(edUV);
				if (!edgeCoverMaps.ContainsKey(edge))
				{
					IwTArray<IwExtent1d> newArr = new IwTArray<IwExtent1d>();
					newArr.Add(area);
					edgeCoverMaps.Add(edge, newArr);
					return;
				}
				// we have sufficient data. but we need to sort the insertion of this new region so that we are combining it correctly.
				IwTArray<IwExtent1d> edgeCover = edgeCoverMaps[edge];
				EdgeCoverInsertionSort(edge, edgeCover, area);
				return;
			}
			IwVector3d startPoint = classStart.EvaluatePoint();
			IwVector3d endPoint = classEnd.EvaluatePoint();
			IwVector3d vectDir = endPoint - startPoint;
			IwEdge edgeStart = classStart.Entity as IwEdge;
			IwEdge edgeEnd = classEnd.Entity as IwEdge;
			double uStart = classStart.Parameters.x;
			double uEnd = classEnd.Parameters.x;
			// Two different edges without a vertex between them are not handled.
			if (classStart.EntityType == IwBrepEntityType.Edge && classEnd.EntityType == IwBrepEntityType.Edge)
			{
				IwAssert.Fails("Unhandled Case where we skip a vertex.");
				return;
			}
			// Returns when neither end is on an edge.
			if (edgeStart == null && edgeEnd == null)
			{
				return;
			}

			//Snap both parameters to the same edge. If we can't snap either, there's nothing to do.
			double midu = 0.0;
			// When one end is not on an edge, its 3D point is projected onto the other end's edge
			// and snapped to an interval end within 1e-6, so both parameters refer to one edge.
			if (edgeStart == null)
			{
				//We should snap to the nearest of the end
				edgeStart = edgeEnd;
				midu = uEnd;
				// Projection only runs for the missing end; midu keeps the parameter of the end
				// that was already on the edge.
				uStart = edgeStart.Curve.ClosestPointWithInterval(startPoint, edgeStart.Interval);
				uStart = edgeStart.Interval.SnapToEnd(uStart, 1e-6);
			}
			if (edgeEnd == null)
			{
				edgeEnd = edgeStart;
				midu = uStart;
				uEnd = edgeEnd.Curve.ClosestPointWithInterval(endPoint, edgeEnd.Interval);
				uEnd = edgeEnd.Interval.SnapToEnd(uEnd, 1e-6);
			}

			if (!edgeCoverMaps.ContainsKey(edgeStart))
			{
				edgeCoverMaps.Add(edgeStart, new IwTArray<IwExtent1d>());
			}

			//We have the same edge on both ends. So insertially sort the result of the edge into the list so it comes together nicely when we are done.
			//The IwExtent1d may be reversed. The trim function knows how to handle this.
			IwTArray<IwExtent1d> edgeCover = edgeCoverMaps[edgeStart];
			// On a closed edge curve, only the stretch from the nearer interval end to midu is
			// covered. For example, in [0,10] a midu of 2 gives [0,2] and a midu of 7 gives
			// [7,10].
			if (edgeStart.Curve.IsClosed(edgeStart.Interval))
			{
				IwExtent1d ivl2 = edgeStart.Interval;
				if ((midu - ivl2.Min) < ivl2.Max - midu)
				{
					//trim from start to front
					IwExtent1d area = new IwExtent1d(ivl2.Min, midu);
					EdgeCoverInsertionSort(edgeStart, edgeCover, area);
				}
				else
				{
					//trim from mid to end
					IwExtent1d area = new IwExtent1d(midu, ivl2.Max);
					EdgeCoverInsertionSort(edgeStart, edgeCover, area);
				}
			}
			else
			{
				// Open edges cover the span between the two parameters, built from the first value
				// and stretched to include the second.
				IwExtent1d area = new IwExtent1d(uStart);
				area.AddValue(uEnd);
				EdgeCoverInsertionSort(edgeStart, edgeCover, area);
			}
		}

		/// <summary>
		/// Builds trim curves from the lamina topology. Curves off the brep edges are fitted and
		/// interpolated through points pulled onto the brep faces. Curves lying on a brep edge are
		/// not fitted; they add covered intervals, and those intervals later become trimmed copies
		/// of the brep edge curves.
		/// </summary>
		internal IwTArray<IwCurve> Create3DCurvesForLaminaTopology()
		{
			// The edge radius is only SubDEdgeLength / 100, so only vertices almost on a crease
			// classify as edges here.
			ComputePolyVertexToBrepClassifications(OrganicMesh, true, false, SubDEdgeLength, SubDEdgeLength / 100.0);
			IwTArray<IwCurve> trimCurves = new IwTArray<IwCurve>();
			IwTArray<LTCurve> allLaminaTopology = LaminaTopology.GetAllCurves();
			IwTArray<IwVector3d> tessPoints = new IwTArray<IwVector3d>();
			IwTArray<double> tessParams = new IwTArray<double>();
			Dictionary<IwEdge, IwTArray<IwExtent1d>> edgeCoverMaps = new Dictionary<IwEdge, IwTArray<IwExtent1d>>();
			foreach (LTCurve ltCurve in allLaminaTopology)
			{
				// Short curves (under 5 edges) in loops with more than one curve are skipped when
				// they start and end on the same brep vertex.
				if (ltCurve.EdgeList.Size < 5 && ltCurve.Loop.Curves.Size > 1)
				{
					LTClassification startClass = ltCurve.EdgeList.FirstElement.StartLTVertex.Classification;
					LTClassification endClass = ltCurve.EdgeList.LastElement.EndLTVertex.Classification;
					//Short curve that starts and ends on the same brep vertex.
					if (startClass.EntityType == IwBrepEntityType.Vertex && endClass.EntityType == IwBrepEntityType.Vertex && startClass.Entity == endClass.Entity)
					{
						continue;
					}
				}
				double curveLength = ltCurve.Length();
				// Closed curves shorter than 2 * SubDEdgeLength are dropped.
				if (ltCurve.IsClosed && curveLength < SubDEdgeLength * 2.0)
				{
					continue;
				}
				if (curveLength < SubDEdgeLength / 2.0)
				{
					ltCurve.PreviousCurveInLoop();
					ltCurve.NextCurveInLoop();
				}
				// Curves lying on a brep edge only add cover intervals, one per consecutive pair
				// of vertices; their curve comes from the edge pass at the end.
				if (ltCurve.IsOnBrepEdge(out IwEdge onEdge))
				{
					IwTArray<LTVertex> verts = ltCurve.GetLTVertices();
					for (int i = 1; i < verts.Size; i++)
					{
						AddEdgeCover(edgeCoverMaps, verts[i - 1].Classification, verts[i].Classification);
					}
					continue;
				}
				// Rotates the edge list of a closed curve so that its start lies three edges
				// further along before fitting.
				if (ltCurve.IsClosed)
				{
					//Move the start of a closed curve forward by three edges.
					for (int i = 0; i < 3; i++)
					{
						LTEdge firstEdge = ltCurve.EdgeList.FirstElement;
						ltCurve.EdgeList.RemoveAt(0);
						ltCurve.EdgeList.Add(firstEdge);
					}
				}
				// The fit tolerance is SubDEdgeLength / 100, with chord-length parameters.
				IwCurve approxCurve = ltCurve.CreateApproximatingCurve(SubDEdgeLength / 100.0, IwCurveParameterizationType.eChordLength);
				if (approxCurve == null)
				{
					IwAssert.Message("CreateApproximatingCurve Fails");
					continue;
				}
				if (approxCurve.ApproximateLength(5) < SubDEdgeLength / 3.0)
				{
					IwAssert.Fails("Shorter Edge Found");
				}
				// Tessellation uses a chord tolerance of SubDEdgeLength / 1000; tessParams keeps
				// the parameters that the interpolation below reuses.
				approxCurve.Tessellate(approxCurve.NaturalInterval, SubDEdgeLength / 1000.0, 1.0, 3, tessParams, tessPoints);
				//Pull the interior points onto the brep faces.
				for (int i = 1; i < tessPoints.Size - 1; i++)
				{
					// Only interior points are pulled onto the brep within SubDEdgeLength, so the
					// two ends stay where the fit put them.
					LTClassification faceClass = ClosestPointWithShapeFaces(tessPoints[i], SubDEdgeLength);
					if (faceClass != null)
					{
						tessPoints[i] = faceClass.EvaluatePoint();
					}
					else
					{
						IwAssert.Fails();
					}
				}
				// Interpolates a degree-3 B-spline through the pulled points, closed when the
				// topology curve is closed.
				IwBSplineCurve.InterpolatePoints(tessPoints, tessParams, 3, null, null, ltCurve.IsClosed, IwCurveParameterizationType.eChordLength, out IwBSplineCurve interpolatedCurve);
				if (interpolatedCurve == null)
				{
					IwAssert.Fails("InterpolatePoints fails in Create3DCurvesForLaminaTopology");
				}
				trimCurves.Add(interpolatedCurve);
			}

			// Each edge's cover list is merged, and every resulting interval becomes a trimmed
			// copy of that edge's curve.
			foreach (var kvp in edgeCoverMaps)
			{
				IwCurve edgeCurve = kvp.Key.Curve;
				IwTArray<IwExtent1d> edgeCover = kvp.Value;
				EdgeCoverCleanupAndCombine(edgeCover);
				for (int i = 0; i < edgeCover.Size; i++)
				{
					IwExtent1d cover = edgeCover[i];
					edgeCurve.Copy(out IwCurve coverCurve);
					IwExtent1d naturalInterval = coverCurve.NaturalInterval;
					// Clamps the interval to the copy's natural interval; for example, [-0.001,
					// 0.4] on [0,1] becomes [0, 0.4].
					if (cover.Min < naturalInterval.Min)
					{
						cover.Min = naturalInterval.Min;
					}
					if (cover.Max > naturalInterval.Max)
					{
						cover.Max = naturalInterval.Max;
					}
					coverCurve.Trim(ref cover);
					if (coverCurve.ApproximateLength(5) < SubDEdgeLength / 10.0)
					{
						IwAssert.Fails();
					}
					trimCurves.Add(coverCurve);
				}
			}
			return trimCurves;
		}

		internal void ClassifyCurveEdges(LTCurve curveToClassify, IwTArray<int> numEdgesInSegment, IwTArray<IwBrepEntityType> classifications, double minimumCurveLength)
		{
			// Splits the curve's edges into runs of Face versus not-Face. numEdgesInSegment holds
			// the run lengths and classifications holds their types, index for index. The run
			// boundaries are then moved toward the vertex nearer to the brep, and runs shorter
			// than minimumCurveLength are folded into their neighbours.
			IwBrepEntityType currentClassification = IwBrepEntityType.None;
			numEdgesInSegment.ReSet();
			numEdgesInSegment.Add(0);
			classifications.ReSet();
			classifications.Add(IwBrepEntityType.None);
			LTClassification faceClass = new LTClassification();
			faceClass.EntityType = IwBrepEntityType.Face;
			for (int i = 0; i < curveToClassify.EdgeList.Size; i++)
			{
				LTEdge lTEdge = curveToClassify.EdgeList[i];
				LTVertex ltStartVert = lTEdge.StartLTVertex;
				LTVertex ltEndVert = lTEdge.EndLTVertex;
				// A missing classification is treated as a face through the shared faceClass
				// object.
				LTClassification brepStatusStart = this.PointClassificationsOnPoly[ltStartVert.PolyVertex];
				if (brepStatusStart == null)
				{
					brepStatusStart = faceClass;
				}
				LTClassification brepStatusEnd = this.PointClassificationsOnPoly[ltEndVert.PolyVertex];
				if (brepStatusEnd == null)
				{
					brepStatusEnd = faceClass;
				}
				// The first edge takes its type from its end vertex's classification, so that
				// first run may be Vertex or Edge as well as Face.
				if (i == 0)
				{
					currentClassification = brepStatusEnd.EntityType;
					classifications.LastElement = currentClassification;
					numEdgesInSegment.LastElement = 1;
				}
				else
				{
					// An edge counts as Face if either end is on a face; otherwise it counts as
					// Edge.
					if (brepStatusStart.EntityType == IwBrepEntityType.Face || brepStatusEnd.EntityType == IwBrepEntityType.Face)
					{
						//Face
						if (currentClassification == IwBrepEntityType.Face)
						{
							numEdgesInSegment.LastElement = 1 + numEdgesInSegment.LastElement;
						}
						else
						{
							numEdgesInSegment.Add(1);
							currentClassification = IwBrepEntityType.Face;
							classifications.Add(currentClassification);
						}
					}
					else
					{
						//Edge
						if (currentClassification == IwBrepEntityType.Face)
						{
							numEdgesInSegment.Add(1);
							currentClassification = IwBrepEntityType.Edge;
							classifications.Add(currentClassification);
						}
						else
						{
							numEdgesInSegment.LastElement = 1 + numEdgesInSegment.LastElement;
						}
					}
				}
			}
			// A single run means there is nothing to adjust or merge.
			if (classifications.Size == 1)
			{
				return; // no changes.
			}
			//At this point, we have a lot of current types, (edge, face, edge, face,...).
			for (int i = 0; i < classifications.Size; ++i)
			{
				// An Edge run gives its leading edges to the previous run while the edge's start
				// vertex is farther from the brep than its end vertex. A Face run takes the
				// trailing edges of the previous run while their start is nearer than their end.
				var type = classifications[i];
				if (type == IwBrepEntityType.Edge)
				{
					if (i > 0)
					{
						// The index of an Edge run's first edge is the sum of the counts before
						// it, recomputed after each move.
						while (numEdgesInSegment[i] > 0)
						{
							int prevAdd = 0;
							for (int j = 0; j < i; j++)
							{
								prevAdd += numEdgesInSegment[j];
							}
							int index = prevAdd;
							LTEdge currentEdge = curveToClassify.EdgeList[index];
							LTVertex ltStartVert = currentEdge.StartLTVertex;
							LTVertex ltEndVert = currentEdge.EndLTVertex;
							LTClassification startVertStatus = this.PointClassificationsOnPoly[ltStartVert.PolyVertex];
							LTClassification endVertStatus = this.PointClassificationsOnPoly[ltEndVert.PolyVertex];
							if (startVertStatus == null || endVertStatus == null)
							{
								IwAssert.Fails();
							}
							if (startVertStatus.Distance > endVertStatus.Distance)
							{
								numEdgesInSegment[i] -= 1;
								numEdgesInSegment[i - 1] += 1;
							}
							else
							{
								break;
							}
						}
					}
				}
				else if (type == IwBrepEntityType.Face)
				{
					if (i > 0)
					{
						// prevAdd - 1 is the last edge of the previous run.
						while (numEdgesInSegment[i-1] > 0)
						{
							int prevAdd = 0;
							for (int j = 0; j < i; j++)
							{
								prevAdd += numEdgesInSegment[j];
							}
							int index = prevAdd-1;
							LTEdge currentEdge = curveToClassify.EdgeList[index];
							LTVertex ltStartVert = currentEdge.StartLTVertex;
							LTVertex ltEndVert = currentEdge.EndLTVertex;
							LTClassification startVertStatus = this.PointClassificationsOnPoly[ltStartVert.PolyVertex];
							LTClassification endVertStatus = this.PointClassificationsOnPoly[ltEndVert.PolyVertex];
							if (startVertStatus == null || endVertStatus == null)
							{
								IwAssert.Fails();
							}
							if (startVertStatus.Distance < endVertStatus.Distance)
							{
								numEdgesInSegment[i] += 1;
								numEdgesInSegment[i - 1] -= 1;
							}
							else
							{
								break;
							}
						}
					}
				}
			}
			// Merges runs until no run is shorter than minimumCurveLength or only one run is left;
			// each merge restarts the scan.
			bool done = false;
			while (!done)
			{
				done = true;
				if (classifications.Size == 1)
				{
					break;
				}
				for (int i = 0; i < classifications.Size; ++i)
				{
					var type = classifications[i];
					int prevAdd = 0;
					for (int j = 0; j < i; j++)
					{
						prevAdd += numEdgesInSegment[j];
					}
					double length = 0.0;
					for (int j = 0; j < numEdgesInSegment[i]; j++)
					{
						LTEdge currentEdge = curveToClassify.EdgeList[j + prevAdd];
						length += currentEdge.PolyEdge.Length();
					}
					// Run length is the sum of its mesh edge lengths.
					if (length < minimumCurveLength)
					{
						if (i == 0)
						{
							numEdgesInSegment[1] += numEdgesInSegment[0];
							numEdgesInSegment.RemoveFirst();
							classifications.RemoveFirst();
							done = false;
							break;
						}
						else if (i == (classifications.Size - 1))
						{
							numEdgesInSegment[i - 1] += numEdgesInSegment[i];
							numEdgesInSegment.RemoveLast();
							classifications.RemoveLast();
							done = false;
							break;
						}
						else
						{
							// A middle run is merged, together with the run after it, into the run
							// before it, so runs stay alternating. For example, types [Face, Edge,
							// Face] with counts [4,1,5] and a short Edge run become [Face] with
							// count [10].
							numEdgesInSegment[i - 1] += numEdgesInSegment[i] + numEdgesInSegment[i + 1];
							numEdgesInSegment.RemoveAt(i, 2);
							classifications.RemoveAt(i, 2);
							done = false;
							break;
						}
					}
				}
			}
		}

		internal void ExpandCurvesNotOnEdges()
		{
			IwTArray<LTCurve> allLaminaTopology = LaminaTopology.GetAllCurves();
			HashSet<LTCurve> curvesOnEdgesOnly = new HashSet<LTCurve>();
			// The set holds the curves for which IsOnBrepEdge is false; membership tests below use
			// it as it stands.
			foreach (LTCurve ltCurve in allLaminaTopology)
			{
				if (!ltCurve.IsOnBrepEdge(out IwEdge resultEdge))
				{
					curvesOnEdgesOnly.Add(ltCurve);
				}
			}
			// Each curve not on a brep edge takes edges from neighbouring curves, first backward
			// and then forward, stopping once more than SubDEdgeLength has been added.
			foreach (LTCurve ltCurve in allLaminaTopology)
			{
				if (ltCurve.IsDisposed)
				{
					continue;
				}
				if (ltCurve.IsOnBrepEdge(out IwEdge resultEdge))
				{
					continue;
				}
				//Expand if neighbors are lower tolerance (on edges) and doesn't pass length threshold of a subD length.
				double addedlength = 0.0;
				// Growing backward: the previous edge must belong to another curve that is not in
				// the set.
				bool quit = false;
				while (!quit)
				{
					quit = true;
					var curEdge = ltCurve.EdgeList.FirstElement;
					var prevEdge = curEdge.PrevEdge;
					if (prevEdge != null)
					{
						if (!curvesOnEdgesOnly.Contains(prevEdge.Curve) && prevEdge.Curve != curEdge.Curve)
						{
							var class1 = prevEdge.StartLTVertex.Classification;
							var class2 = prevEdge.EndLTVertex.Classification;
							if ((class1 == null) || (class2 == null))
							{
								IwAssert.Fails(); //Will never happen, but just in case.
								break;
							}
							var distLower = Math.Min(class1.Distance, class2.Distance);
							var distUpper = Math.Max(class1.Distance, class2.Distance);
							// Both ends very near the brep with little spread stop the growth; for
							// example, with SubDEdgeLength 4, both distances under 0.4 and
							// differing by under 0.04.
							if (distUpper < (SubDEdgeLength / 10.0) && (distUpper - distLower) < (SubDEdgeLength / 100.0))
							{
								break; // we dropped into a corner.
							}
							//We will add only if the one on the edge is greater in distance.
							if (class1.Distance < class2.Distance || class2.Distance > (SubDEdgeLength / 5.0))
							{
								// The edge is taken when its start is nearer than its end, or when
								// its end is farther than SubDEdgeLength / 5.
								prevEdge.RemoveFromCurve();
								ltCurve.AddToStart(prevEdge);
								addedlength = addedlength + prevEdge.PolyEdge.Length();
								//Greater by default. Done after this.
								if (addedlength > SubDEdgeLength)
								{
									quit = true;
									break;
								}
								else
								{
									quit = false;
								}
							}
						}
					}
				}
				// Forward growth uses the mirrored tests: the next edge is taken when its end is
				// nearer, or its start is farther than SubDEdgeLength / 5.
				addedlength = 0.0;
				quit = false;
				while (!quit)
				{
					quit = true;
					var curEdge = ltCurve.EdgeList.LastElement;
					var nextEdge = curEdge.NextEdge;
					if (nextEdge != null && !curvesOnEdgesOnly.Contains(nextEdge.Curve) && nextEdge.Curve != curEdge.Curve)
					{
						var class1 = nextEdge.StartLTVertex.Classification;
						var class2 = nextEdge.EndLTVertex.Classification;
						if ((class1 == null) || (class2 == null))
						{
							IwAssert.Fails(); //Will never happen, but just in case.
							continue;
						}
						var distLower = Math.Min(class1.Distance, class2.Distance);
						var distUpper = Math.Max(class1.Distance, class2.Distance);
						if (distUpper < (SubDEdgeLength / 10.0) && (distUpper-distLower) < (SubDEdgeLength / 100.0))
						{
							break; // we dropped into a corner.
						}
						if (class2.Distance < class1.Distance || class1.Distance > (SubDEdgeLength / 5.0))
						{
							nextEdge.RemoveFromCurve();
							ltCurve.AddToEnd(nextEdge);
							addedlength = addedlength + nextEdge.PolyEdge.Length();
							//Greater by default. Done after this.
							if (addedlength > SubDEdgeLength)
							{
								quit = true;
								break;
							}
							else
							{
								quit = false;
							}
						}
					}
				}
			}
		}

		internal void SplitCurvesWithLargeOnEdgeParts(double breakOutMinSize)
		{
			// For each curve with more than two edges, splits the curve at every run boundary from
			// ClassifyCurveEdges.
			IwTArray<int> numberEdgesInSame = new IwTArray<int>();
			IwTArray<IwBrepEntityType> varianceOnLink = new IwTArray<IwBrepEntityType>();
			IwTArray<LTCurve> allLaminaTopology = LaminaTopology.GetAllCurves();
			foreach (var ltCurve in allLaminaTopology)
			{
				if (ltCurve.EdgeList.Size > 2)
				{
					ClassifyCurveEdges(ltCurve, numberEdgesInSame, varianceOnLink, breakOutMinSize);
					if (varianceOnLink.Size > 1)
					{
						IwTArray<int> splitList = new IwTArray<int>();
						// The split indices are cumulative run starts; for example, run counts
						// [3,4,2] give splits at 3 and 7.
						for (int i = 1; i < numberEdgesInSame.Size; i++)
						{
							int prevAdd = 0;
							for (int j = 0; j < i; j++)
							{
								prevAdd += numberEdgesInSame[j];
							}
							splitList.Add(prevAdd);
						}
						ltCurve.SplitCurveManyTimes(splitList);
					}
				}
			}
		}

		internal void CombineEdgesOnSameCurve()
		{
			// Reclassifies before joining, because the end-vertex test below reads
			// classifications.
			ComputePolyVertexToBrepClassifications(OrganicMesh, true, false, SubDEdgeLength, SubDEdgeLength / 2.0);
			foreach (LTLoop ltLoop in LaminaTopology.Loops)
			{
				IwTArray<LTCurve> curvesToCombine = new IwTArray<LTCurve>();
				IwTArray<LTCurve> currentCurves = ltLoop.Curves;
				for (int i = 1; i < currentCurves.Size; i++)
				{
					var firstCurve = currentCurves[i - 1];
					var secondCurve = currentCurves[i];
					if (firstCurve.IsOnBrepEdge(out IwEdge res0) && secondCurve.IsOnBrepEdge(out IwEdge res1))
					{
						if (res0 == res1)
						{
							if (firstCurve.EdgeList.LastElement.EndLTVertex.Classification.EntityType != IwBrepEntityType.Vertex)
							{
								curvesToCombine.Add(firstCurve);
								curvesToCombine.Add(secondCurve);
							}
						}
					}
				}
				// Pairs are collected before any joining, so the loop's curve list does not change
				// while it is scanned; each first curve is joined onto the front of its partner.
				for (int i = 0; i < curvesToCombine.Size; i += 2)
				{
					LTCurve curve1 = curvesToCombine[i];
					LTCurve curve2 = curvesToCombine[i + 1];
					curve2.CombineAndAddToBeginningOfCurve(curve1);
				}
			}
		}

		internal void CombineEdgesOnSameFace(double edgeScaleFactor)
		{
			//Use the same faces on stitched curves.
			ComputePolyVertexToBrepClassifications(OrganicMesh, true, false, SubDEdgeLength, SubDEdgeLength * edgeScaleFactor);
			// Loops that have no curves are collected here and removed from the topology at the
			// end.
			HashSet<LTLoop> loopsSmallerThanThreshold = new HashSet<LTLoop>();
			IwTArray<LTLoop> loops = LaminaTopology.Loops;
			foreach (LTLoop ltLoop in loops)
			{
				if (ltLoop.Curves.Size == 0)
				{
					loopsSmallerThanThreshold.Add(ltLoop);
					continue;
				}
				IwTArray<LTCurve> curvesToCombine = new IwTArray<LTCurve>();
				IwTArray<LTCurve> currentCurves = ltLoop.Curves;

				LTCurve firstCurve = null;
				// For a closed loop, the last curve is paired with the first, so the join across
				// the loop's start is also considered.
				if (ltLoop.IsClosed)
				{
					firstCurve = currentCurves.LastElement;
				}
				for (int i = 0; i < currentCurves.Size; i++)
				{
					var secondCurve = currentCurves[i];
					if (secondCurve.IsClosed)
					{
						continue;
					}
					if (firstCurve == null)
					{
						firstCurve = secondCurve;
						continue;
					}
					bool result0 = false, result1;
					result0 = firstCurve.IsOnBrepEdge(out IwEdge res0);
					result1 = secondCurve.IsOnBrepEdge(out IwEdge res1);
					// A pair is not joined when either curve lies on a brep edge.
					if (result0 || result1)
					{
						//We cannot combine onto edges yet because original edge classification is based upon Edge's and Vertices's
						firstCurve = secondCurve;
						continue;
					}
					var edge1 = firstCurve.EdgeList.LastElement;
					var edge2 = secondCurve.EdgeList.FirstElement;
					var otherClass = edge1.EndLTVertex.Classification;
					// Joins when the vertex between the two curves is on a face or has no
					// classification.
					if (otherClass == null || otherClass.EntityType == IwBrepEntityType.Face)
					{
						curvesToCombine.Add(firstCurve);
						curvesToCombine.Add(secondCurve);
					}
					firstCurve = secondCurve;
				}

				for (int i = 0; i < curvesToCombine.Size; i += 2)
				{
					LTCurve curve1 = curvesToCombine[i];
					LTCurve curve2 = curvesToCombine[i + 1];
					// An earlier join in this loop may have emptied a curve, so both must still
					// have edges.
					if (curve1.EdgeList.Size > 0)
                    {
						if (curve2.EdgeList.Size > 0)
                        {
							curve2.CombineAndAddToBeginningOfCurve(curve1);
							continue;
						}
					}
				}
			}

			//Remove the loops too small to matter.
			if (loopsSmallerThanThreshold.Count > 0)
			{
				// Rebuilds the loop list without the empty loops, keeping the order.
				IwTArray<LTLoop> validLoops = new IwTArray<LTLoop>();
				foreach (var loopDrop in loops)
				{
					if (!loopsSmallerThanThreshold.Contains(loopDrop))
					{
						validLoops.Add(loopDrop);
					}
				}
				LaminaTopology.Loops.ReSet();
				LaminaTopology.Loops.Append(validLoops);
			}
		}

		internal void CombineSmallSegments()
		{
			// Folds short curves that lie on a brep edge into a neighbouring curve, choosing the
			// side where the tangents turn least.
			foreach (LTLoop ltLoop in LaminaTopology.Loops)
			{
				IwTArray<LTCurve> curves = ltLoop.Curves;
				IwTArray<LTCurve> smallCurve = new IwTArray<LTCurve>();
				for (int i = 0; i < curves.Size; ++i)
				{
					LTCurve ltCurve = curves[i];
					if (ltCurve.Length() < SubDEdgeLength)
					{
						smallCurve.Add(ltCurve);
					}
				}
				if (smallCurve.Size > 0)
				{
					for (int i = 0; i < smallCurve.Size; ++i)
					{
						// Only curves under SubDEdgeLength that lie on a brep edge are folded.
						LTCurve next = smallCurve[i];
						if (next.IsOnBrepEdge(out IwEdge res0))
						{
							var nextNext = next.NextCurveInLoop();
							var nextPrev = next.PreviousCurveInLoop();
							var trt = next.InteriorClassification(); //points that make it up (every single one).
							nextPrev.InteriorClassification(); // points that make it up (every single one).
							nextNext.InteriorClassification(); // points that make it up (every single one).
							IwVector3d edgeTan1 = next.StartTangent();
							IwVector3d edgeTan2 = next.EndTangent();
							IwVector3d edgeTan3 = nextPrev.EndTangent();
							IwVector3d edgeTan4 = nextNext.StartTangent();

							// 360 means that side cannot take the curve: a zero tangent, a
							// neighbour that does not lie on a brep edge, or a junction on a brep
							// vertex.
							double angle1 = 360.0;
							double angle2 = 360.0;
							if (edgeTan1.Length() > 1e-12 && edgeTan3.Length() > 1e-12)
							{
								angle1 = edgeTan1.AngleBetweenInDegrees(edgeTan3);
								if (!nextPrev.IsOnBrepEdge(out res0))
								{
									//Prevent consecutive same edge iterations. We don't want to split off a curveable edge as a linear segment just because it's a vertex and survivies.
									angle1 = 360.0;
								}
								//Vertex is perfect test.
								if (next.EdgeList.FirstElement.StartLTVertex.Classification.EntityType == IwBrepEntityType.Vertex)
								{
									angle1 = 360.0;
								}
							}
							if (edgeTan2.Length() > 1e-12 && edgeTan4.Length() > 1e-12)
							{
								angle2 = edgeTan2.AngleBetweenInDegrees(edgeTan4);
								if (!nextNext.IsOnBrepEdge(out res0))
								{
									//Prevent consecutive same edge iterations. We don't want to split off a curveable edge as a linear segment just because it's a vertex and survivies.
									angle2 = 360.0;
								}
								//Vertex is perfect test.
								if (next.EdgeList.LastElement.EndLTVertex.Classification.EntityType == IwBrepEntityType.Vertex)
								{
									angle2 = 360.0;
								}
							}
							// With both sides blocked, only curves under SubDEdgeLength / 2 are
							// folded, into a neighbour that does not lie on a brep edge, the
							// previous curve first.
							if (angle1 == 360.0 && angle2 == 360.0)
							{
								if (next.Length() < (SubDEdgeLength / 2.0))
								{
									if (!nextPrev.IsOnBrepEdge(out res0))
									{
										nextPrev.CombineAndAddToEndingOfCurve(next);
									}
									else if (!nextNext.IsOnBrepEdge(out res0))
									{
										nextNext.CombineAndAddToBeginningOfCurve(next);
									}
								}
								continue;
							}
							// The smaller turn wins; for example, an angle of 20 on the previous
							// side against 360 on the next side joins the curve to the previous
							// curve.
							if (angle1 < angle2)
							{
								nextPrev.CombineAndAddToEndingOfCurve(next);
							}
							else
							{
								nextNext.CombineAndAddToBeginningOfCurve(next);
							}
						}
					}
				}
			}
		}

		internal void SnapLaminaTopologyToEdges()
		{
			// Edge classifications within SubDEdgeLength / 2 are also what ExpandCurvesNotOnEdges
			// reads through the topology vertices.
			ComputeLaminaPolyVertexToBrepEdgesClassifications(SubDEdgeLength / 2.0);
			ExpandCurvesNotOnEdges();
			IwTArray<LTVertex> vert = new IwTArray<LTVertex>();

			IwTArray<LTCurve> allLaminaTopology = LaminaTopology.GetAllCurves();
			// Every topology vertex goes in the set passed to the soft move, which limits the
			// vertices it may move.
			HashSet<IwPolyVertex> modifiableVertex = new HashSet<IwPolyVertex>();
			foreach (LTCurve ltCurve in allLaminaTopology)
			{
				foreach (LTVertex vert1 in ltCurve.GetLTVertices())
				{
					modifiableVertex.Add(vert1.PolyVertex);
				}
			}

			// A curve is snapped only when all of its vertices have a classification.
			foreach(var ltCurve in allLaminaTopology)
			{
				bool modif = true;
				IwTArray<LTVertex> verts2 = ltCurve.GetLTVertices();
				
				foreach (LTVertex vert1 in verts2)
				{
					if (!PointClassificationsOnPoly.ContainsKey(vert1.PolyVertex))
					{
						modif = false;
						break;
					}
				}
				if (modif)
				{
					foreach (LTVertex vert1 in verts2)
					{
						if (!PointClassificationsOnPoly.ContainsKey(vert1.PolyVertex))
						{
							IwAssert.Message("Possible Problem Here");
						}
						vert.Add(vert1);
					}
				}
			}

			Dictionary<IwPolyVertex, IwVector3d> subExpensePlacement = new Dictionary<IwPolyVertex, IwVector3d>();
			foreach (LTVertex ltVert in vert)
			{
				IwVector3d start = ltVert.PolyVertex.Point;
				LTClassification result = PointClassificationsOnPoly[ltVert.PolyVertex];
				if (result != null)
				{
					IwVector3d end = result.EvaluatePoint();

					var vectDiff = end - start;
					// A vertex shared by two curves keeps the displacement from the curve
					// processed last.
					if (subExpensePlacement.ContainsKey(ltVert.PolyVertex))
					{
						subExpensePlacement.Remove(ltVert.PolyVertex);
					}
					subExpensePlacement.Add(ltVert.PolyVertex, vectDiff);
				}
			}

			// Soft move within 3 * SubDEdgeLength; the snapped vertices then take their full
			// displacement in the loop below.
			OrganicMesh.SoftSelectionMoveVertices(subExpensePlacement, SubDEdgeLength * 3, modifiableVertex);
			foreach (var move in subExpensePlacement)
			{
				var vert1 = move.Key;
				var vect = move.Value;
				vert1.Point = vert1.Point + vect;
			}
			// Reclassifies after the moves, before backtracks are smoothed.
			ComputeLaminaPolyVertexToBrepEdgesClassifications(SubDEdgeLength / 2.0);
			foreach (var ltLoop in LaminaTopology.Loops)
			{
				IwTArray<LTCurve> curvesToCombine = new IwTArray<LTCurve>();
				IwTArray<LTCurve> currentCurves = ltLoop.Curves;
				for (int j = 0; j < currentCurves.Size; ++j)
				{
					IwTArray<LTEdge> edges = currentCurves[j].EdgeList;
					for (int i = 1; i < edges.Size; ++i)
					{
						//So that we don't hit that vertex, we move the points out.
						LTEdge edge1 = edges[i - 1];
						LTEdge edge2 = edges[i];

						IwVector3d vect1 = edge1.PolyEdge.CCWVector;
						IwVector3d vect2 = edge2.PolyEdge.CCWVector;
						// A negative dot product means the path turns back by more than 90
						// degrees. For example, directions (1,0) then (-0.5,0.2) give -0.5, and
						// the shared vertex moves to the midpoint of the two outer ends.
						double backTrack = vect1.Dot(vect2);
						if (backTrack < 0.0)
						{
							LTClassification resultPre = PointClassificationsOnPoly[edge1.StartLTVertex.PolyVertex];
							LTClassification resultMid = PointClassificationsOnPoly[edge1.EndLTVertex.PolyVertex];
							LTClassification resultnext = PointClassificationsOnPoly[edge2.EndLTVertex.PolyVertex];

							if (resultPre != null && resultMid != null && resultnext != null)
							{
								if (resultPre.EntityType == IwBrepEntityType.Edge && resultMid.EntityType == IwBrepEntityType.Edge &&resultnext.EntityType == IwBrepEntityType.Edge)
								{
									IwVector3d mapTo = (edge1.PolyEdge.StartPoint+ edge2.PolyEdge.EndPoint) / 2.0;
									edge1.PolyEdge.EndVertex.Point = mapTo;
								}
								else
								{
									IwVector3d mapTo = (edge1.PolyEdge.StartPoint + edge2.PolyEdge.EndPoint) / 2.0;
									edge1.PolyEdge.EndVertex.Point = mapTo;
								}
							}
						}
					}
				}
			}
		}

		internal void SplitCurvesThatCrossVerticesAndEdges()
		{
			//Convert the breps over to lamina trim curve, for each face.
			bool fullyDone = false;
			// Repeats whole passes until one makes no split, removal or squeeze, since each change
			// alters the curves and edges that the next pass scans.
			while (!fullyDone)
			{
				fullyDone = true;
				IwTArray<LTLoop> allLaminaTopology = LaminaTopology.Loops;
				HashSet<IwPolyEdge> dropzone = new HashSet<IwPolyEdge>();
				foreach (LTLoop ltLoop in allLaminaTopology)
				{
					IwTArray<LTCurve> currentCurves = ltLoop.Curves;
					IwTArray<LTCurve> holderForChangeData = new IwTArray<LTCurve>();
					for (int i = 0; i < currentCurves.Size; i++)
					{
						LTCurve ltCurve = currentCurves[i];
						bool b = ltCurve.IsOnBrepEdge(out IwEdge result);
						if (!ltCurve.IsOnBrepEdge(out _))
						{
							// For curves not on a brep edge, the first and last mesh vertices are
							// snapped onto their edge or vertex classification points.
							IwTArray<LTEdge> iterator = new IwTArray<LTEdge>(ltCurve.EdgeList);
							for (int j = 0; j < iterator.Size; j++)
							{
								LTEdge ltEdge = iterator[j];
								LTClassification Classification1 = this.PointClassificationsOnPoly[ltEdge.StartLTVertex.PolyVertex];
								LTClassification Classification2 = this.PointClassificationsOnPoly[ltEdge.EndLTVertex.PolyVertex];
								if (Classification1 == null || Classification2 == null)
								{
									continue;
								}
								if (j == 0)
								{
									if (Classification1.EntityType == IwBrepEntityType.Edge || Classification1.EntityType == IwBrepEntityType.Vertex)
									{
										IwVector3d endPoint1 = Classification1.EvaluatePoint();
										ltEdge.StartLTVertex.PolyVertex.Point = endPoint1;
										continue;
									}
								}
								if (j == (iterator.Size - 1))
								{
									if (Classification2.EntityType == IwBrepEntityType.Edge || Classification2.EntityType == IwBrepEntityType.Vertex)
									{
										IwVector3d endPoint1 = Classification2.EvaluatePoint();
										ltEdge.EndLTVertex.PolyVertex.Point = endPoint1;
										continue;

									}
								}
								if (Classification1.EntityType == IwBrepEntityType.Face || Classification1.EntityType == IwBrepEntityType.Vertex)
								{
								}
								else
								{
									Classification1 = ClosestPointWithShapeFaces(ltEdge.StartPoint, SubDEdgeLength);
								}
								if (Classification2.EntityType == IwBrepEntityType.Face || Classification2.EntityType == IwBrepEntityType.Vertex)
								{
								}
								else
								{
									Classification2 = ClosestPointWithShapeFaces(ltEdge.EndPoint, SubDEdgeLength);
								}
								if (Classification1.EntityType == IwBrepEntityType.Face && Classification2.EntityType == IwBrepEntityType.Face)
								{
									if (Classification1.Entity != Classification2.Entity)
									{
										var result0 = ClosestPointWithShapeEdges(ltEdge.PolyEdge.Evaluate(0.5), SubDEdgeLength);
										if (result0 != null)
										{
											if (result0.Entity is IwEdge ed)
											{
												IwVector3d pointVector1 = result0.EvaluatePoint();
											}
										}
									}
								}
							}
						}

						IwTArray<LTEdge> iterator2 = new IwTArray<LTEdge>(ltCurve.EdgeList);
						for (int j = 0; j < iterator2.Size; j++)
						{
							LTEdge ltEdge = iterator2[j];
							LTClassification Classification1 = this.PointClassificationsOnPoly[ltEdge.StartLTVertex.PolyVertex];
							LTClassification Classification2 = this.PointClassificationsOnPoly[ltEdge.EndLTVertex.PolyVertex];
							if (Classification1 == null || Classification2 == null)
							{
								continue;
							}
							// An edge whose ends lie on two different brep edges crosses a brep
							// vertex. The nearest pairing of edge0's start or end vertex with the
							// edge's endpoints picks the endpoint that becomes that vertex. The
							// classification object in the map is changed in place, so later
							// lookups see Vertex.
							if (Classification1.EntityType == IwBrepEntityType.Edge && Classification2.EntityType == IwBrepEntityType.Edge)
							{
								if (Classification1.Entity != Classification2.Entity)
								{
									IwEdge edge0 = Classification1.Entity as IwEdge;
									IwEdge edge1 = Classification2.Entity as IwEdge;
									IwVector3d vector0 = edge0.StartVertex.Point;
									IwVector3d vector1 = edge0.EndVertex.Point;
									double dist00 = vector0.DistanceBetween(ltEdge.StartPoint);
									double dist01 = vector0.DistanceBetween(ltEdge.EndPoint);
									double dist10 = vector1.DistanceBetween(ltEdge.StartPoint);
									double dist11 = vector1.DistanceBetween(ltEdge.EndPoint);
									// split is the edge-list index where the curve is cut: j for
									// the start end, j + 1 for the end end.
									int split = 0;
									if (dist00 < dist01 && dist00 < dist10 && dist00 < dist11)
									{
										Classification1.EntityType = IwBrepEntityType.Vertex;
										Classification1.Entity = edge0.StartVertex;
										split = j;
										ltEdge.PolyEdge.StartVertex.Point = (edge0.StartVertex.Point);
									}
									else if (dist01 < dist10 && dist01 < dist11)
									{
										Classification2.EntityType = IwBrepEntityType.Vertex;
										Classification2.Entity = edge0.StartVertex;
										split = j + 1;
										ltEdge.PolyEdge.EndVertex.Point = edge0.StartVertex.Point;
									}
									else if (dist10 < dist11)
									{
										Classification1.EntityType = IwBrepEntityType.Vertex;
										Classification1.Entity = edge0.EndVertex;
										split = j;
										ltEdge.PolyEdge.StartVertex.Point = (edge0.EndVertex.Point);
									}
									else
									{
										Classification2.EntityType = IwBrepEntityType.Vertex;
										Classification2.Entity = edge0.EndVertex;
										split = j + 1;
										ltEdge.PolyEdge.EndVertex.Point = edge0.EndVertex.Point;
									}
									// Only interior indices split the curve; a change breaks out
									// so the pass restarts with fresh lists.
									if (split > 0 && split < ltCurve.EdgeList.Size - 1)
									{
										ltCurve.SplitCurve(split);
										fullyDone = false;
										break;
									}
								}
							}
							if (Classification1.EntityType == IwBrepEntityType.Vertex && Classification2.EntityType == IwBrepEntityType.Vertex)
							{
								// Near-zero length is relative to the start point's MaxDimension;
								// a value of 500 gives a threshold of 5e-10.
								if (ltEdge.PolyEdge.Length() < 1e-12 * ltEdge.PolyEdge.StartPoint.MaxDimension)
								{
									bool keepVertices = false;
									IwPolyEdge e = ltEdge.PolyEdge;
									// When the radial partner of a manifold edge is already
									// queued, this edge is only removed from the curve and not
									// queued, so the pair is squeezed once.
									if (e.IsManifold() && dropzone.Contains(e.Radial))
									{
										keepVertices = true;
										ltEdge.RemoveFromCurve();
									}
									if (!keepVertices)
									{
										//These points will need to be squeezed together after all others, else geometry will get twisted up.
										dropzone.Add(ltEdge.PolyEdge);
										ltEdge.RemoveFromCurve();
									}
									fullyDone = false;
									break;
								}
								else
								{
									IwAssert.Fails("Unhandled case in SnapLaminaTopologyToEdges");
								}
							}
						}
					}
					// Queued edges are squeezed to their start vertex, and faces left degenerate
					// are squeezed too; the edges this removes are taken out of the lamina
					// topology.
					if (dropzone.Count > 0)
					{
						int gluedFaceIdCount = 0;
						foreach (IwPolyEdge edge in dropzone)
						{
							gluedFaceIdCount++;
							if (edge.IsDisposed)
							{
								continue;
							}
							fullyDone = false;
							IwPolyFace face = edge.PolyFace;
							OrganicMesh.SqueezeEdge(edge, edge.StartVertex);
							bool squeezeDone = false;
							IwPolyEdge edgeRem1 = null, edgeRem2 = null, edgeRem3 = null, edgeRem4 = null;
							OrganicMesh.SqueezeFaceIfDegenerate(face, OrganicMesh.Tolerance, ref squeezeDone, ref edgeRem1, ref edgeRem2, ref edgeRem3, ref edgeRem4);
							if (edgeRem1 != null)
							{
								LaminaTopology.RemovePolyEdge(edgeRem1);
							}
							if (edgeRem2 != null)
							{
								LaminaTopology.RemovePolyEdge(edgeRem2);
							}
						}
					}
				}
			}
		}

		/// <summary>
		///  Function to bend the curve to reduce great discrepency in angle.
		///  Maximimum angle should usually be the same as the convex ceiling.
		/// </summary>
		/// <param name="bsp"></param>
		/// <param name="binVec"></param>
		/// <param name="binTan"></param>
		/// <param name="minAngleToEdge"></param>
		internal void AngleBSplineInFromEdgeAtEnd(IwBSplineCurve bsp, IwVector3d binVec, IwVector3d binTan, double minAngleToEdge)
		{
			// The angle is measured counter-clockwise from binTan to the last control leg
			// (second-to-last minus last point), about the unitized product binTan * binVec.
			// Values over 270 wrap to negative; for example, 350 becomes -10. Outside the open
			// range (min, 180 - min), only the second-to-last control point is rotated about the
			// end point by the shortfall; with min 15, an angle of 5 rotates by 10 and 170 rotates
			// by -5.
			IwTArray<IwVector3d> controlpnts = new IwTArray<IwVector3d>();
			bsp.GetControlPolygon(controlpnts);
			IwVector3d vectorDiff = controlpnts[controlpnts.Size - 2] - controlpnts[controlpnts.Size - 1];
			IwVector3d cwVect = binTan * binVec;
			cwVect.Unitize();
			double angle = cwVect.CCWPositiveAngleBetweenInDegrees(binTan, vectorDiff);
			if (angle > 270.0)
			{
				angle = angle - 360.0;
			}
			if (angle > minAngleToEdge && angle < 180 - minAngleToEdge)
			{
				return; // Already contained fine!
			}
			if (angle < minAngleToEdge)
			{
				IwAxis2Placement ap = IwAxis2Placement.Identity;
				double angle1 = minAngleToEdge - angle;
				ap.RotateAboutAxisAtPointDegrees(angle1, controlpnts.LastElement, cwVect);
				IwVector3d mappedTo = ap.TransformPoint(controlpnts[controlpnts.Size - 2]);
				bsp.SetControlPoint(IwControlPointFormType.ePoint, controlpnts.Size - 2, mappedTo, 1.0);
			}
			else
			{
				IwAxis2Placement ap = IwAxis2Placement.Identity;
				double angle1 = 180.0 - minAngleToEdge - angle;
				ap.RotateAboutAxisAtPointDegrees(angle1, controlpnts.LastElement, cwVect);
				IwVector3d mappedTo = ap.TransformPoint(controlpnts[controlpnts.Size - 2]);
				bsp.SetControlPoint(IwControlPointFormType.ePoint, controlpnts.Size - 2, mappedTo, 1.0);
			}
		}

		internal void AngleBSplineInFromEdgeAtStart(IwBSplineCurve bsp, IwVector3d binVec, IwVector3d binTan, double minAngleToEdge)
		{
			// Mirror of the end version: it measures the first leg (point 1 minus point 0) and
			// rotates only control point 1 about point 0, so the curve's start stays fixed.
			IwTArray<IwVector3d> controlpnts = new IwTArray<IwVector3d>();
			bsp.GetControlPolygon(controlpnts);
			IwVector3d vectorDiff = controlpnts[1] - controlpnts[0];
			IwVector3d cwVect = binTan * binVec;
			cwVect.Unitize();
			double angle = cwVect.CCWAngleBetweenInDegrees(binTan, vectorDiff);
			if (angle > 270.0)
			{
				angle = angle - 360.0;
			}
			if (angle > minAngleToEdge && angle < 180 - minAngleToEdge)
			{
				return; // Already contained fine!
			}
			if (angle < minAngleToEdge)
			{
				IwAxis2Placement ap = IwAxis2Placement.Identity;
				double angle1 = minAngleToEdge - angle;
				ap.RotateAboutAxisAtPointDegrees(angle1, controlpnts[0], cwVect);
				IwVector3d mappedTo = ap.TransformPoint(controlpnts[1]);
				bsp.SetControlPoint(IwControlPointFormType.ePoint, 1, mappedTo, 1.0);
			}
			else
			{
				IwAxis2Placement ap = IwAxis2Placement.Identity;
				double angle1 = 180.0 - minAngleToEdge - angle;
				ap.RotateAboutAxisAtPointDegrees(angle1, controlpnts[0], cwVect);
				IwVector3d mappedTo = ap.TransformPoint(controlpnts[1]);
				bsp.SetControlPoint(IwControlPointFormType.ePoint, 1, mappedTo, 1.0);
			}
		}

		internal void KeepBSplineInsideOfFaces(IwBSplineCurve bsp, HashSet<IwFace> faces)
		{
			IwTArray<IwVector3d> bspPnts = new IwTArray<IwVector3d>();
			bsp.GetControlPolygon(bspPnts);
			// The curve's approximate length is the search radius for every control point.
			double maxDist = bsp.ApproximateLength();
			for (int i = 1; i < bspPnts.Size - 1; i++)
			{
				LTClassification outClass = ClosestPointWithFaces(faces, bspPnts[i], maxDist);
				if (outClass == null)
				{
					IwAssert.Fails();
					continue;
				}
				// Interior control points move only when the nearest entity is an edge or vertex;
				// a face result leaves the point unchanged, and the end points are never touched.
				if (outClass.EntityType == IwBrepEntityType.Face)
				{
					IwVector3d newControl = outClass.EvaluatePoint();
				}
				else if (outClass.EntityType == IwBrepEntityType.Edge || outClass.EntityType == IwBrepEntityType.Vertex)
				{
					IwVector3d newControl = outClass.EvaluatePoint();
					bsp.SetControlPoint(IwControlPointFormType.ePoint, i, newControl, 1.0);
				}
				else
				{
					IwAssert.Fails();
					continue;
				}
			}
		}

		internal void SmoothLaminaEdges()
		{
			IwTArray<LTCurve> allLaminaTopology = LaminaTopology.GetAllCurves();
			// Every topology vertex may be moved by the soft move at the end of this method.
			HashSet<IwPolyVertex> modifiableVertex = new HashSet<IwPolyVertex>();

			foreach (LTCurve ltCurve in allLaminaTopology)
			{
				foreach (LTEdge edge in ltCurve.EdgeList)
				{
					modifiableVertex.Add(edge.StartLTVertex.PolyVertex);
					modifiableVertex.Add(edge.EndLTVertex.PolyVertex);
				}
			}
			int n = allLaminaTopology.Size;
			Dictionary<IwPolyVertex, IwVector3d> subExpensePlacement = new Dictionary<IwPolyVertex, IwVector3d>();
			foreach (LTCurve ltCurve in allLaminaTopology)
			{
				// Curves on brep edges are left as they are; others are replaced by a smoothed
				// fit, and their vertices are slid onto it and dropped onto the breps.
				if (ltCurve.IsOnBrepEdge(out IwEdge resultEdge))
				{
					continue;
				}
				IwTArray<LTVertex> verts = ltCurve.GetLTVertices();
				//A closed curve repeats its first vertex at the end.
				if (ltCurve.IsClosed)
				{
					verts.RemoveLast();
				}
				// Fewer than 4 distinct vertices (a closed curve's repeated end is removed first)
				// is too few to fit.
				if (verts.Size < 4)
				{
					continue;
				}
				// For example, a curve 20 long with SubDEdgeLength 4 and factor 1 gives min(2, 4)
				// = 2.
				double approximationTolerance = Math.Min(ltCurve.Length() / 10.0, SubDEdgeLength * EdgeSmoothingFactor);
				IwCurve fitCurve = ltCurve.CreateApproximatingCurve(approximationTolerance, IwCurveParameterizationType.ePseudoArcLength);
				IwBSplineCurve bspCurve = fitCurve as IwBSplineCurve;
				// A closed curve with no B-spline fit is removed together with its loop; an open
				// one is asserted and left unchanged.
				if (bspCurve == null)
				{
					if (ltCurve.IsClosed)
					{
						ltCurve.Loop.LaminaTopology.Loops.RemoveElement(ltCurve.Loop);
						ltCurve.Dispose();
					}
					else
					{
						IwAssert.Fails();
					}
					continue;
				}
				LTClassification sol1 = PointClassificationsOnPoly[verts.FirstElement.PolyVertex];
				LTClassification sol2 = PointClassificationsOnPoly[verts.LastElement.PolyVertex];
				if (sol1 == null || sol2 == null)
				{
					IwAssert.Fails();
				}
				// Faces touched by the curve's vertices limit the control-point checks in
				// KeepBSplineInsideOfFaces.
				HashSet<IwFace> findFaces = new HashSet<IwFace>();
				for (int i = 0; i < verts.Size; i++)
				{
					LTClassification vertClass = PointClassificationsOnPoly[verts[i].PolyVertex];
					if (vertClass == null)
					{
						IwAssert.Fails();
					}
					if (vertClass != null && vertClass.EntityType == IwBrepEntityType.Face)
					{
						IwFace face = vertClass.Entity as IwFace;
						findFaces.Add(face);
					}
				}
				if (findFaces.Count == 0)
				{
					IwAssert.Fails();
				}
				//Angle the ends of the curve in from the brep edges they start or end on.
				if (sol1 != null && sol1.EntityType == IwBrepEntityType.Edge)
				{
					// The end tangent is set at least 15 degrees away from the brep edge, using
					// the edge's binormal on the first collected face that uses it.
					IwEdge startEdge = sol1.Entity as IwEdge;
					foreach (var face in findFaces)
					{
						IwEdgeuse edgeuse = startEdge.GetEdgeuseOfFaceuse(face.UpwardFaceuse);
						if (edgeuse != null)
						{
							IwVector3d point1 = default(IwVector3d), normal1 = default(IwVector3d), tan1 = default(IwVector3d);
							edgeuse.EvaluateBinormal(sol1.Parameters.x, true, ref point1, ref normal1, ref tan1);
							AngleBSplineInFromEdgeAtStart(bspCurve, normal1, tan1, 15.0);
							break;
						}
					}
				}
				if (sol2 != null && sol2.EntityType == IwBrepEntityType.Edge)
				{
					IwEdge endEdge = sol2.Entity as IwEdge;
					foreach (var face in findFaces)
					{
						IwEdgeuse edgeuse = endEdge.GetEdgeuseOfFaceuse(face.UpwardFaceuse);
						if (edgeuse != null)
						{
							IwVector3d point2 = default(IwVector3d), normal2 = default(IwVector3d), tan2 = default(IwVector3d);
							edgeuse.EvaluateBinormal(sol2.Parameters.x, true, ref point2, ref normal2, ref tan2);
							AngleBSplineInFromEdgeAtEnd(bspCurve, normal2, tan2, 15.0);
							break;
						}
					}
				}
				// bspCurve is the same object as fitCurve, so these control-point edits change the
				// curve used for ClosestPoint and EvaluatePoint below.
				KeepBSplineInsideOfFaces(bspCurve, findFaces);

				IwTArray<double> t_calc = new IwTArray<double>();
				for (int i = 0; i < verts.Size; i++)
				{
					IwVector3d point = verts[i].PolyVertex.Point;
					double param = fitCurve.ClosestPoint(point);
					t_calc.Add(param);
				}
				//Keep the parameters increasing.
				double minParamStep = 1e-5;
				// Forces the parameters to increase; for example, [0, 0.3, 0.29, 0.5] becomes [0,
				// 0.3, 0.30001, 0.5].
				for (int k = 1; k < t_calc.Size; k++)
				{
					double previousParam = t_calc[k - 1];
					if (t_calc[k] < previousParam + minParamStep)
					{
						t_calc[k] = previousParam + minParamStep;
					}
				}
				for (int k = 0; k < t_calc.Size; k++)
				{
					LTVertex vert3 = verts[k];
					IwVector3d onCurve = IwVector3d.Zero;
					fitCurve.EvaluatePoint(t_calc[k], ref onCurve);
					// The point on the fitted curve is dropped onto the brep within 10 *
					// SubDEdgeLength, and the vector from the vertex to there is kept.
					IwVector3d movedVect = DropAndMovePointVector(vert3.PolyVertex, onCurve, SubDEdgeLength * 10.0);
					//The ends of an open curve stay where they are.
					if (k == 0 || (k == t_calc.Size - 1 && !ltCurve.IsClosed))
					{
						movedVect = IwVector3d.Zero;
					}
					// A vertex shared by curves keeps the displacement from the first curve that
					// reaches it.
					if (!subExpensePlacement.ContainsKey(vert3.PolyVertex))
					{
						subExpensePlacement.Add(vert3.PolyVertex, movedVect);
					}
				}
			}

			// Soft move within 8 * SubDEdgeLength limited to topology vertices, then each listed
			// vertex takes its full displacement.
			OrganicMesh.SoftSelectionMoveVertices(subExpensePlacement, SubDEdgeLength * 8.0, modifiableVertex);
			foreach (var PlacementPair in subExpensePlacement)
			{
				var vert = PlacementPair.Key;
				var vect = PlacementPair.Value;
				vert.Point = vert.Point + vect;
			}
		}

		internal IwVector3d DropAndMovePointVector(IwPolyVertex vertex, IwVector3d newPoint, double maxDistToSearch)
		{
			// Returns the vector from the vertex's current point to the brep point nearest
			// newPoint, or zero when nothing lies within maxDistToSearch; the nearest entity may
			// be a face, edge or vertex.
			LTClassification outClass = ClosestPointWithShapeFaces(newPoint, maxDistToSearch);
			if (outClass == null)
			{
				return IwVector3d.Zero;
			}
			IwVector3d answer = outClass.EvaluatePoint() - vertex.Point;
			return answer;
		}

		/// <summary>
		///  Fills the concave corners of the lamina boundary with triangles.
		/// </summary>
		internal void FillInConcaveCorners()
		{
			for (int x = 0; x < 6; x++)
			{
				HashSet<IwPolyVertex> visitedVertices = new HashSet<IwPolyVertex>();
				bool done = false;
				IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
				// Each lamina vertex adds up CalculatePositiveCCWAngleDeg over its starting edges.
				// edge0 is the last lamina starting edge and edge3 the last lamina clockwise
				// neighbour.
				foreach (var vert in OrganicMesh.GetPolyVertices())
				{
					if (!vert.IsLaminaVertex())
					{
						continue;
					}

					vert.GetStartingPolyEdges(edges);
					double convex = 0;
					IwPolyEdge edge0 = null, edge3 = null;
					for (int i = 0; i < edges.Size; ++i)
					{
						var edge = edges[i];
						if (edge.IsLamina())
						{
							edge0 = edge;
						}
						var edge1 = edge.CWPolyEdge;
						if (edge1.IsLamina())
						{
							edge3 = edge1;
						}
						convex += edge.CalculatePositiveCCWAngleDeg();
					}
					// Sums over 250 trigger a fill; for example, 100 + 90 + 80 = 270 does.
					if (convex > 250.0)
					{
						if (edge3 != null)
						{
							if (edge0 != null)
							{
								IwPolyVertex vert1 = vert;
								IwPolyVertex vert2 = edge3.StartVertex;
								IwPolyVertex vert3 = edge0.EndVertex;
								//to prevent spinning, so we don't put two triangles in, then infinitie four.
								if (!visitedVertices.Contains(vert1) && !visitedVertices.Contains(vert2) && !visitedVertices.Contains(vert3))
								{
									// The triangle joins the vertex, edge3's start and edge0's
									// end, and its edges are glued to the mesh. The visited set
									// stops a vertex from being used in a second triangle in the
									// same pass.
									IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
									IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
									pnts.Add(vert1.Point);
									pnts.Add(vert2.Point);
									pnts.Add(vert3.Point);
									verts.Add(vert1);
									verts.Add(vert2);
									verts.Add(vert3);
									IwTArray<IwPolyEdge> newEdges = null;
									OrganicMesh.CreateFaceAndGlueEdges(pnts, verts, ref newEdges);
									visitedVertices.Add(vert1);
									visitedVertices.Add(vert2);
									visitedVertices.Add(vert3);
								}
								continue;
							}
						}
					}
				}
				if (!done)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Classifies the mesh against the breps, optionally removes the mesh faces lying on them,
		/// and marks the lamina edges of the resulting mesh as string edges.
		/// </summary>
		/// <param name="useLaminaAsBoundary"></param>
		/// <param name="deleteOnBrepMeshFaces"></param>
		internal void PrepareForQuadWrapWithAnalytics(bool useLaminaAsBoundary, bool deleteOnBrepMeshFaces)
		{
			// Classifies every mesh vertex, not only lamina ones, with the edge-to-face override
			// and both radii set to MaxFaceRemovalLength.
			ComputePolyVertexToBrepClassifications(OrganicMesh, false, true, MaxFaceRemovalLength, MaxFaceRemovalLength);
			ComputeBrepFaceClassifications(deleteOnBrepMeshFaces);
			// Deleting faces opens the mesh, so the lamina edges are then always used as the
			// boundary, whatever was passed in.
			if (deleteOnBrepMeshFaces)
			{
				DeleteMeshFacesAndCleanBoundary();
				CreateLaminaTopology();
				useLaminaAsBoundary = true;
			}
			// String and edge topology are reset and rebuilt on the new mesh before any string
			// edge is added.
			ResultMeshWithStrings = OrganicMesh.CreateMeshStructureFromPolyBrep(true, false);
			ResultMeshWithStrings.ClearStringEdges();
			ResultMeshWithStrings.InitializeVertToStringEdges();
			ResultMeshWithStrings.CleanupEdgeTopology();
			ResultMeshWithStrings.CreateEdgeTopology();
			IwTArray<int> visitedEdges = new IwTArray<int>();
			HashSet<int> visitedEdges2 = new HashSet<int>();
			foreach (IwMeshEdge me in ResultMeshWithStrings.MeshEdges)
			{
				if (visitedEdges2.Contains(me.meshEdgeIndex))
				{
					continue;
				}
				// Each lamina mesh edge becomes a string edge between its two vertices, created
				// with the value 1.
				if (me.IsLamina() && useLaminaAsBoundary)
				{
					new IwStringEdge(ResultMeshWithStrings, 1, me.startVertex, me.endVertex);
				}
			}
		}
		#endregion

	}
}
