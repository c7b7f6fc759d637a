/*
 * Turns a polygon mesh into a quad re-topology mesh, working from crease edges that split the mesh
 * into regions. Crease edges are found from face angle and material changes. Visible flags on
 * edges and vertices then mark region borders and corners, and dangling crease chains are pruned.
 * The mesh is flood-filled into composite faces bounded by visible edges, and each border is
 * traced into composite edges with fitted curves. Large composites get planar or ruled surfaces,
 * which are trimmed and sewn into FinalBrep. Each composite then gets an outline face in
 * ReTopoMesh; composites without a surface are paved with quads, and the sewn paving replaces
 * ReTopoMesh. The steps share ReTopoMesh, OrigMesh, the visibility flags and the links between
 * composites, so they must run in the order ConvertHardSurfaceMeshToQuadWrap calls them.
 */
using System.Collections.Concurrent;
using System.Text;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Math = System.Math;

namespace Teltazo.SolidsSharp.Applications;
/// <summary>
/// Converts a hard surface polygonal mesh into a quad wrapped re-topology mesh.
/// </summary>
internal class IwHardSurfaceMeshQuadWrap : IwMeshToNurbs
{
	#region internals for a chamber wrap quad surfaced mesh
	/// <summary>
	/// Re-topology mesh under construction. BuildReTopoFaces fills it with one outline face per
	/// composite face, and PaveReTopoFaces swaps it for a new brep holding the sewn paved quads.
	/// </summary>
	IwPolyBrep ReTopoMesh;
	/// <summary>
	/// Generates a chamber wrap based on the hard surface methodology.
	/// </summary>
	internal void ConvertHardSurfaceMeshToQuadWrap(IwPolyBrep polygonalMesh, double quadSizePercentage, out IwPolyBrep retopoMesh)
	{
		// The caller passes a percentage, so 5 is stored as 0.05.
		QuadSizePercentage = quadSizePercentage / 100;
		SetupMesh(polygonalMesh, false);
		// The working mesh uses a tolerance one hundredth of BrepGeometryTolerance.
		ReTopoMesh = new IwPolyBrep(BrepGeometryTolerance / 100);
		retopoMesh = ReTopoMesh; // set for edit case.

		this.AlwaysApproximateSurface = false;
		this.ProcessingTriangles = true;
		this.NumFaceExpansionRings = 0;
		IwTArray<IwPolyEdge> inputEdges = new();
		// Collects crease candidates from the face angle limit, with near-planar pairs tested
		// against 0.01 degrees.
		InputEdgesDetectionByFaceAngleAndPlanarity(polygonalMesh, this.EdgeDetectionFaceAngle, .01, inputEdges);

		// Both half-edges of each detected pair go into the set, so a lookup succeeds from either
		// side of the edge.
		HashSet<IwPolyEdge> detectedEdges = new();
		foreach (IwPolyEdge edge in inputEdges)
		{
			detectedEdges.Add(edge);
			if (edge.Radial != null)
				detectedEdges.Add(edge.Radial);
		}
		IwTArray<IwPolyVertex> vertices = polygonalMesh.GetPolyVertices();
		IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
		// A vertex becomes a corner (visible) only when more than two detected edges meet it.
		// Manifold edges are counted only when they start at the vertex, so each edge pair counts
		// once; non-manifold edges always count. For example, a box corner with three creases is
		// visible, while a point partway along a straight crease, with two, is not.
		foreach (IwPolyVertex vtx in vertices)
		{
			vtx.GetPolyEdges(vertexEdges);
			int visibleEdges = 0;
			foreach (var edge in vertexEdges)
			{
				if (detectedEdges.Contains(edge))
				{
					if(!edge.IsManifold() || edge.StartVertex == vtx)
						visibleEdges++;
				}
			}
			if (visibleEdges > 2)
				vtx.IsVisible = true;
			else
				vtx.IsVisible = false;
		}
		// Edges that are not detected are hidden. Detected edges keep the visibility they already
		// had.
		IwTArray<IwPolyEdge> polyEdges = polygonalMesh.GetPolyEdges();
		foreach (var edge in polyEdges)
		{
			if (!detectedEdges.Contains(edge))
			{
				edge.IsVisible = false;
			}
		}

		bool done = false;
		// Takes a snapshot of the visible edges before pruning, because pruning clears flags while
		// the list is being walked.
		IwTArray<IwPolyEdge> polyEdgesVisible = new IwTArray<IwPolyEdge>();
		foreach (var edge in polyEdges)
		{
			if (edge.IsVisible)
			{
				polyEdgesVisible.Add(edge);
			}
		}
		// Nothing in the body sets done back to false, so this is a single pass.
		// TestAndRemoveStrutEdge already follows each dangling chain by recursion.
		while (!done)
		{
			done = true;

			foreach (IwPolyEdge edge in polyEdgesVisible)
			{
				// The flag is checked again because a recursive prune earlier in this pass may
				// already have hidden this edge.
				if (edge.IsVisible)
				{
					TestAndRemoveStrutEdge(edge.StartVertex);
				}
			}
		}
		// OrigMesh must be set here, because BuildAllCompositeFacesForShells reads its faces.
		OrigMesh = polygonalMesh;
		// Each step consumes the previous one: composites, then border curves, analytic surfaces,
		// trimmed breps, outline faces and finally paving.
		BuildAllCompositeFacesForShells();
		RebuildCompositeEdgesAndCurves();
		CreateAnalyticSurfaces();
		BuildBrepFaces();
		BuildReTopoFaces();
		PaveReTopoFaces();
		retopoMesh = ReTopoMesh;
	}

	#region edge visible/invisible cleanup stuff

	/// <summary>
	/// Prunes a dangling crease. When a non-lamina vertex has exactly one visible outgoing edge,
	/// the vertex, that edge and its radial are hidden, and the walk continues from the edge's far
	/// end. A chain of crease edges ending in nothing is therefore erased back to a vertex with two
	/// or more visible edges, or with none. Lamina vertices end the walk. The recursion depth
	/// equals the chain length.
	/// </summary>
	internal void TestAndRemoveStrutEdge(IwPolyVertex vertex)
	{
		IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
		if (vertex.IsLaminaVertex())
			return;
		vertex.GetStartingPolyEdges(startingPolyEdges);
		int visibleEdges = 0;
		IwPolyEdge visibleEdge = null;
		foreach (IwPolyEdge edge in startingPolyEdges)
		{
			if (edge.IsVisible)
			{
				visibleEdge = edge;
				visibleEdges++;
			}
		}
		if (visibleEdges == 1)
		{
			vertex.IsVisible = false;
			visibleEdge.IsVisible = false;
			visibleEdge.Radial.IsVisible = false;
			TestAndRemoveStrutEdge(visibleEdge.EndVertex);
		}
	}
	#endregion

	#region build the paved composite faces

	/// <summary>
	/// Assumes that the ReTopoMesh has been built and this is it's original face that was paved.
	/// </summary>
	/// <param name="cf">Composite face that hold it.</param>
	/// <returns>The face that was the final paved face.  Null if none was found.</returns>
	internal IwPolyFace GetReTopoFaceOfCF(IwMTNCompositeFace cf)
	{
		// Every retopo edge of a composite is added through the loop of the one outline face
		// BuildReTopoFaces creates for it. The owner of the first such edge is therefore that
		// face, and it is null before the outline exists.
		if (cf.CompositeEdges != null && cf.CompositeEdges.Size > 0  && cf.CompositeEdges[0].ReTopoEdges.Size > 0)
			return cf.CompositeEdges[0].ReTopoEdges[0].PolyFace;
		return null;
	}
	// Large SubD chamber are differentiated from normal SubD chamber because they are each rebuilt into NURB surfaces and Trimming Curves
	internal void PaveReTopoFaces()
	{
		// Gathers the paved quads of every composite before they replace ReTopoMesh.
		IwPolyBrep allPavedBrep = new IwPolyBrep(OriginalInputPolyBrep.Tolerance);

		IwTArray<IwMTNCompositeFace> cfs = GetCompositeFaces();
		if (cfs.Size == 0)
			return;

		// Composites that already have an analytic surface lose their outline face from
		// ReTopoMesh, so only composites without a surface remain to be paved.
		foreach (IwMTNCompositeFace cf in cfs)
		{
			var fc = GetReTopoFaceOfCF(cf);
			if (cf.Surface != null)
				fc.PolyBrep.DeletePolyFace(fc, false, true, true);
		}
		IwTArray<IwPolyEdge> PolyEdges = ReTopoMesh.GetPolyEdges();
		IwTArray<IwPolyVertex> PolyVertices = ReTopoMesh.GetPolyVertices();
		// Every edge and vertex of the outline mesh is frozen before paving copies faces out of
		// it.
		foreach (IwPolyEdge edge in PolyEdges)
			edge.IsFrozen = true;
		foreach (IwPolyVertex vertex in PolyVertices)
			vertex.IsFrozen = true;
		int CFCount = 0;
		foreach (var cf in cfs)
		{
			CFCount++;
			// A failure in one composite is reported with its 1-based index, and the loop moves on
			// to the next composite.
			try
			{
				PaveCompositeFace(cf, allPavedBrep);
			}
			catch (Exception)
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("Composite Face # {0} Failed",CFCount);
				IwAssert.Message(sb.ToString());
			}
		}
		// Paved faces with more than five edges, or with a hole (more than one loop), are removed
		// before sewing.
		IwTArray<IwPolyFace> unwanted = new();
		foreach (IwPolyFace polyFace in allPavedBrep.GetPolyFaces())
		{
			if(polyFace.GetNumberOfPolyEdges() > 5 || polyFace.GetNumberOfLoops() > 1)
				unwanted.Add(polyFace);
		}
		if(unwanted.Size > 0)
		{
			allPavedBrep.DeletePolyFaces(unwanted, false,
				true, true);
		}

		// Can cause face count explosion
		allPavedBrep.Sew(allPavedBrep.Tolerance, true, false,
			false, out _, out _, false, true,
			360, false);
		// The field now points at the paved brep, so later readers see the paving and not the
		// outline faces.
		ReTopoMesh = allPavedBrep;
	}

	/// <summary>
	/// Paves one composite without a surface. Its original faces are copied into a temporary brep
	/// and turned into an IwMesh that serves as the paving target. Its outline face is then filled
	/// with quads. When no problem is reported, the result is copied into the shared allPavedBrep
	/// under a lock. The using blocks dispose the temporary brep and mesh even when paving throws.
	/// </summary>
	internal void PaveCompositeFace(IwMTNCompositeFace cf, IwPolyBrep allPavedBrep)
	{
		if (cf.Surface != null)
			return;
		{
			using (IwPolyBrep pavedBrep = new IwPolyBrep(OriginalInputPolyBrep.Tolerance))
			{
				pavedBrep.CopyFacesFrom(OriginalInputPolyBrep, cf.FacesOfComposite, true, true);
				using (IwMesh cfMesh = pavedBrep.CreateMeshStructureFromPolyBrep())
				{
					var polyFace = GetReTopoFaceOfCF(cf);
					QuadFillFaceWithPaving(ReTopoMesh, cfMesh, 10000, 1.0, polyFace,
						out bool problemFound, out bool growingBoundaryProblem, out IwPolyBrep pavingBrep,
						out IwTArray<IwPolyFace> origFaces);
					if (cf.Surface != null)
					{
						// Mark the non border edges and vertices as invisible.
						var edges = pavingBrep.GetPolyEdges();
						foreach (IwPolyEdge edge in edges)
						{
							if (!edge.IsLamina())
								edge.IsVisible = false;
						}
						var verts = pavingBrep.GetPolyVertices();
						foreach (IwPolyVertex vert in verts)
						{
							if (!vert.IsLaminaVertex())
								vert.IsVisible = false;
						}
					}
					if (!problemFound)
					{
						// The lock serializes writes to the shared brep if this method runs on
						// several threads at once.
						lock (allPavedBrep)
						{
							allPavedBrep.CopyFacesFrom(pavingBrep, pavingBrep.GetPolyFaces(), true, true);
						}
						pavingBrep.Dispose();
					}
				}
			}
		}
	}
	/// <summary>
	/// Fills a rectangular polyface with quads.
	/// </summary>
	/// <param name="polyBrep">Current overall mesh being built.</param>
	/// <param name="mesh">Pre SubD mesh of face to fill.</param>
	/// <param name="faceToFill">Face that has quadded segments and trimming curves?</param>
	internal static void QuadFillFaceWithPaving(IwPolyBrep polyBrep, IwMesh mesh, int numberRings,
		double maxProjectionScale, IwPolyFace faceToFill,
		out bool problemFound,
		out bool growingBoundaryProblem,
		out IwPolyBrep pavingBrep,
		out IwTArray<IwPolyFace> origFaces)
	{
		mesh.CanGetClosestPointOnMeshWithRadius(new IwVector3d(0, 0, 0), 10, 1E-12,
			out IwVector3d point, out IwVector3d normal);
		problemFound = false;
		growingBoundaryProblem = false;
		pavingBrep = null;
		origFaces = new IwTArray<IwPolyFace>();
		// do an average edge length for spacing
		IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
		// The mean edge length of the face to fill sets the quad spacing. For example, edges 2, 2,
		// 4 and 4 give avgSize 3, which both the tessellator and the smoothing step receive.
		int numberEdges = 0;

		double avgSize = 0.0;
		int myMaterialID = faceToFill.MaterialID;
		IwTArray<double> lengths = new IwTArray<double>();

		// Get average Edge length for spacing here!
		faceToFill.GetPolyEdges(edges);
		foreach (IwPolyEdge edge in edges)
		{
			double length = edge.Length();

			avgSize += length;
			lengths.Add(length);
			numberEdges++;
		}
		avgSize /= numberEdges;
		IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
		faces.Add(faceToFill);
		pavingBrep = new IwPolyBrep(polyBrep.Tolerance);
		Dictionary<object, object> mapOfFaces = new Dictionary<object, object>();
		// The paving works on a private copy of faceToFill, so ReTopoMesh itself is never paved in
		// place; mapOfFaces records which copied face came from which original.
		pavingBrep.CopyFacesFrom(polyBrep, faces, true, true, null, mapOfFaces);
		IwExtent3d extent3d = new IwExtent3d();
		pavingBrep.CalculateBoundingBox(ref extent3d);
		extent3d.ExpandRelative(0.2);
		// The Dictionary indexer throws KeyNotFoundException when faceToFill was not copied, so a
		// failed copy surfaces here rather than later.
		_ = mapOfFaces[faceToFill];

		try
		{
			// The tessellator projects onto the composite's original mesh and uses the mean edge
			// length as its target size.
			IwQuadTessHardSurface tess = new IwQuadTessHardSurface(mesh,
				numberRings, avgSize, 180);
			tess.PaveFacesOnMeshWithQuads(pavingBrep, out problemFound,
				out growingBoundaryProblem);
		}
		catch (Exception)
		{
			// This is caused by a single PF with no connectivity.
			problemFound = true;
			// On a paving exception the partial brep is disposed and pavingBrep is set to null,
			// and problemFound is true, so PaveCompositeFace does not copy it.
			try
			{
				pavingBrep.Dispose();
			}
			catch (Exception)
			{
				IwAssert.Message("Possible Corrupt PolyBrep found");
			}
			pavingBrep = null;
			return;
		}
		if (growingBoundaryProblem)
		{
			// throw out this pavingBrep, and let later code replaced with exact surface or SANS.
			return;
		}
		// When paving reports a problem, faces with more than six edges are removed before
		// smoothing.
		if (problemFound)
		{
			var pfs = pavingBrep.GetPolyFaces();
			IwTArray<IwPolyFace> triangles = new();
			foreach (IwPolyFace pf in pfs)
			{
				if (pf.GetNumberOfPolyEdges() > 6)
				{
					triangles.Add(pf);
				}
			}
			if (triangles.Size > 0)
			{
				pavingBrep.DeletePolyFaces(triangles,
					false, true, true);
			}
		}
		// Smoothing and cleanup use the same target size and receive the material ID of the
		// original outline face.
		IwQuadWrapWithOccTree.PostProcessSmoothingAndCleanup(pavingBrep, mesh, maxProjectionScale, avgSize, myMaterialID);

	}
	#endregion

	#region build the re-topo faces
	/// <summary>
	/// Creates one ReTopoMesh face per composite, with a loop for each of its composite edge loops.
	/// compositeEdgeLoops holds the edge count of each loop, and CompositeEdges stores the loops
	/// back to back. For example, counts [4, 3] make edges 0 to 3 the first loop and 4 to 6 the
	/// second. Boundary curves are sampled into edges about QuadSize long. Finally every edge gets
	/// SubD edge weight 100.
	/// </summary>
	internal void BuildReTopoFaces()
	{
		IwTArray<IwMTNCompositeFace> cfs = GetCompositeFaces();

		// Build topological mesh initially, then enhance.
		IwTArray<IwVector3d> points = new();
		// span is reused; EquallySpacedPoints refills it with the sample parameters for each
		// curve.
		IwTArray<double> span = new();
		foreach (IwMTNCompositeFace cf in cfs)
		{
			IwPolyFace face = new(ReTopoMesh.Tolerance, ReTopoMesh);
			int EdgesLoopsWalked = 0;
			foreach (int edgesInThisLoop in cf.compositeEdgeLoops)
			{
				face.StartEdgeLoop(out IwPolyLoop newLoop);

				IwVector3d startPoint = IwVector3d.Zero;
				IwPolyVertex previousVertex = null, loopStart = null;
				// EdgesLoopsWalked is the index of the first composite edge of the current loop.
				for (int edgesInLoopCount = EdgesLoopsWalked; edgesInLoopCount < EdgesLoopsWalked + edgesInThisLoop;
				     edgesInLoopCount++)
				{
					var ce = cf.CompositeEdges[edgesInLoopCount];
					var radial = ce.GetRadialCompositeEdgeSimple();
					// When the neighbouring composite on the other side already has retopo edges,
					// its edges are reused in reverse order with their ends swapped. The shared
					// border then has the same vertices on both faces, and GlueSimple joins each
					// pair as radials. Without this, adjacent outline faces would not be
					// connected.
					if (radial != null && radial.ReTopoEdges.Size > 0)
					{
						var edges = new IwTArray<IwPolyEdge>(radial.ReTopoEdges);
						edges.ReverseArray();
						for (int radialCount = 0; radialCount < edges.Size; radialCount++)
						{
							var radialEdge = edges[radialCount];

							// Radial edge flipped for ordering CCW SubD.
							newLoop.AddEdge(ReTopoMesh.Tolerance, radialEdge.EndPoint, radialEdge.StartPoint, radialEdge.EndVertex,
								radialEdge.StartVertex, ReTopoMesh,
								out IwPolyEdge polyEdge, ref startPoint, null, out previousVertex);
							ce.ReTopoEdges.Add(polyEdge);
							if (loopStart == null)
								loopStart = polyEdge.StartVertex;
							ReTopoMesh.GlueSimple(radialEdge, polyEdge);
						}

						// The shared border is finished, so curve sampling is skipped for this
						// composite edge.
						continue;
					}
					IwCurve curve = ce.Curve;
					// The segment count is the curve length divided by QuadSize, truncated. For
					// example, length 10 and QuadSize 3 give 3 segments and 4 parameters.
					int number = (int)(curve.ApproximateLength(100) / QuadSize);
					IwExtent1d interval = curve.NaturalInterval;
					curve.EquallySpacedPoints(interval.Min, interval.Max, number + 1, BrepGeometryTolerance * 10,
						null, span);

					points.ReSet();
					// Each sample interval is refined by how far the tangent turns across it. More
					// than 30 degrees adds the midpoint, 60 to 90 degrees adds the points at one
					// and two thirds, and 90 or more adds the points at the quarters. For example,
					// a 75 degree turn between parameters 0.2 and 0.5 adds points at 0.3 and 0.4.
					for (int i = 1; i < span.Size; i++)
					{
						//The idea for better parameter splits is that the deviation is greater than a value
						// at the param needed.
						curve.Evaluate1st(span[i - 1], true, out IwVector3d location1, out IwVector3d tan1);
						curve.Evaluate1st(span[i], true, out IwVector3d location2, out IwVector3d tan2);
						// The start point is added only for the first interval; every interval
						// adds its own end point, so no point repeats.
						if (i == 1)
							points.Add(location1);
						double angle = tan1.AngleBetweenInDegrees(tan2);
						if (angle > 30)
						{
							if (angle < 60)
							{
								curve.EvaluatePoint((span[i-1]+span[i])/2, out IwVector3d location);
								points.Add(location);
							}
							else if (angle < 90)
							{
								var delta = span[i] - span[i - 1];
								curve.EvaluatePoint(span[i - 1] + delta / 3, out IwVector3d location);
								points.Add(location);
								curve.EvaluatePoint(span[i - 1] + 2 * delta / 3, out location);
								points.Add(location);
							}
							else
							{
								var delta = span[i] - span[i - 1];
								curve.EvaluatePoint(span[i - 1] + delta / 4, out IwVector3d location);
								points.Add(location);
								curve.EvaluatePoint(span[i - 1] + 2 * delta / 4, out location);
								points.Add(location);
								curve.EvaluatePoint(span[i - 1] + 3 * delta / 4, out location);
								points.Add(location);
							}
						}
						points.Add(location2);
					}
					// startPoint is passed by ref, and AddEdge moves it to the end of each new
					// edge.
					startPoint = points.FirstElement;

					for (int pointCount = 1; pointCount < points.Size; pointCount++)
					{
						// previousVertex carries the last vertex from the preceding composite edge
						// of the same loop, so consecutive composite edges share their joining
						// vertex.
						newLoop.AddEdge(ReTopoMesh.Tolerance, startPoint, points[pointCount], previousVertex, null, ReTopoMesh,
							out IwPolyEdge polyEdge, ref startPoint, null, out previousVertex);
						ce.ReTopoEdges.Add(polyEdge);
						if (loopStart == null)
							loopStart = polyEdge.StartVertex;
					}
				}
				EdgesLoopsWalked += edgesInThisLoop;
				// Closes the loop back at the first vertex created in it.
				newLoop.FinishEdgeLoop(ReTopoMesh, loopStart.Point);

			}
		}
		foreach (IwPolyEdge edge in ReTopoMesh.GetPolyEdges())
			EdgeSubDAttr.ApplyEdgeWeight(edge, 100);
	}

	#endregion

	#region the composite face structures
	/// <summary>
	/// Build all the composite face shells in the model mesh. These could have multiple faces in them.
	/// Stopping rules could be crease edges, or non-planar faces bounded by creases, or tight clusters of faces
	/// </summary>
	internal void BuildAllCompositeFacesForShells()
	{
		// Every face not yet in a composite seeds a new composite, which grows over the whole
		// region bounded by visible edges.
		IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
		OrigMesh.GetPolyFaces(polyFaces);
		for (int i = 0; i < polyFaces.Size; i++)
		{
			IwPolyFace pf = polyFaces[i];
			if (!IsFaceInComposite(pf))
			{
				IwMTNCompositeFace cf = new IwMTNCompositeFace(this);
				GrowSubDQuadsByFaceCollecting(cf, pf);
			}
		}

		IwTArray<IwMTNCompositeFace> cfs = new IwTArray<IwMTNCompositeFace>();
		GetCompositeFaces(cfs); // make sure they are in order
	}
	/// <summary>
	/// Growq all the faces that are not bounded by a stopping edge until the largest collection constained on ring is found.
	/// </summary>
	/// <param name="cf">The collaction of polyfaces that will eventualy have a new NURBS surface fit to them.</param>
	/// <param name="startFace">a face the is not currently in a composite set</param>
	///	<remark> Attributes are not cancelled here, since the original mesh
	/// has pushes and textures and material IDs that still apply.  Non-atomic marks are used.
	/// </remark>
	internal void GrowSubDQuadsByFaceCollecting(IwMTNCompositeFace cf, IwPolyFace startFace)
	{
		// Flood fill with a worklist. Each face taken from the list joins the composite, and every
		// neighbour across an invisible edge that is not yet marked is marked and queued. Visible
		// crease edges stop the growth, and marking before queuing keeps any face from being added
		// twice.
		IwTArray<IwPolyEdge> startFaceEdges = new IwTArray<IwPolyEdge>();

		IwTArray<IwPolyFace> theFaces = new IwTArray<IwPolyFace>();
		IwTArray<IwPolyFace> startFaces = new IwTArray<IwPolyFace>();
		startFaces.Add(startFace);
		startFace.Mark();
		IwPolyFace currentFace = null;

		while (startFaces.Pop(out currentFace))
		{
			theFaces.Add(currentFace);
			currentFace.GetPolyEdges(startFaceEdges);
			foreach (IwPolyEdge polyEdge in startFaceEdges)
			{
				if (!polyEdge.IsVisible)
				{
					IwPolyEdge radial = polyEdge.Radial;
					if (radial != null)
					{
						IwPolyFace radialFace = radial.PolyFace;
						if (radialFace != null && !radialFace.IsMarked())
						{
							startFaces.Add(radial.PolyFace);
							radialFace.Mark();
						}
					}
				}
			}
		}
		// Clearing first leaves the composite holding exactly the faces collected here.
		cf.ClearAllFacesOfComposite();
		cf.AddFacesToComposite(theFaces);
	}

	/// <summary>
	/// At each vertex surrounded only by quads, the four edges around it are found by stepping
	/// Radial.CCWPolyEdge from the first outgoing edge. If neither pair of opposite edges is
	/// straight within 0.01 degrees, the method returns false. For each straight pair, a circle is
	/// fitted through the vertex and the endpoints of the other pair, and the method returns false
	/// if no circle exists.
	/// </summary>
	internal bool CanCalculateBestFitCone(IwTArray<IwPolyFace> faces, out IwVector3d centerPoint,
		out IwVector3d cylinderAxis, out double radius, out IwExtent1d intervalAlongAxis)
	{
		{ // Eliminate crazy angles
			centerPoint = IwVector3d.Zero;
			cylinderAxis = IwVector3d.Zero;
			radius = 0;
			intervalAlongAxis = new IwExtent1d();
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
			GetQuadVerticesOfFaces(faces, verts);
			IwTArray<IwVector3d> centerPoints = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> concaveNormals= new IwTArray<IwVector3d>();
			for (int i = 0; i < verts.Size; i++)
			{
				IwPolyVertex vert = verts[i];
				vert.GetStartingPolyEdges(edges);
				IwPolyEdge edge0 = edges[0];
				IwPolyEdge edge1 = edge0.Radial.CCWPolyEdge;
				IwPolyEdge edge2 = edge1.Radial.CCWPolyEdge;
				IwPolyEdge edge3 = edge2.Radial.CCWPolyEdge;
				double zeroEdge = edge0.CCWVector.AngleBetweenInDegrees(edge2.CWVector);
				double twooEdge = edge1.CCWVector.AngleBetweenInDegrees(edge3.CWVector);
				if (zeroEdge > .01 && twooEdge > .01)
					return false;
				if (zeroEdge < .01)
				{
					IwVector3d pt0 = edge1.EndPoint;
					IwVector3d pt1 = vert.Point;
					IwVector3d pt2 = edge3.EndPoint;
					var a = pt1 - pt0;
					var b = pt2 - pt0;
					a.Unitize();
					b.Unitize();
					IwVector3d no = a * b;
					no.Unitize();
					IwGeometryUtilities.CircleCenterFrom3Points3D(pt0, pt1, pt2,
						out bool found,  out IwVector3d pt3);
					if (!found)
						return false;
					centerPoints.Add(pt3);
					concaveNormals.Add(no);
				}

				if (twooEdge < .01)
				{
					IwVector3d pt0 = edge0.EndPoint;
					IwVector3d pt1 = vert.Point;
					IwVector3d pt2 = edge2.EndPoint;
					var a = pt1 - pt0;
					var b = pt2 - pt0;
					a.Unitize();
					b.Unitize();
					IwVector3d no = a * b;
					no.Unitize();
					IwGeometryUtilities.CircleCenterFrom3Points3D(pt0, pt1, pt2,
						out bool found, out IwVector3d pt3);
					if (!found)
						return false;
					centerPoints.Add(pt3);
					concaveNormals.Add(no);
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Estimates a cylinder axis from bending across invisible interior edges shared by two quads
	/// in the set. Each edge adds w·d·dᵀ to a 3x3 matrix, where d is the unit edge direction and w
	/// is the angle across the edge in radians times the edge length. For example, a 2 unit edge
	/// bent 10 degrees adds weight 0.349. The eigenvectors of the matrix are tried as axes. An axis
	/// is accepted with its axial interval when every used vertex lies within 10 times
	/// BrepGeometryTolerance of the fitted circle swept along it.
	/// </summary>
	internal bool CanCalculateBestFitCylinder(IwTArray<IwPolyFace> faces, out IwVector3d centerPoint,
		out IwVector3d cylinderAxis, out double radius, out IwExtent1d intervalAlongAxis)
	{ // Eliminate crazy angles
		centerPoint = IwVector3d.Zero;
		cylinderAxis = IwVector3d.Zero;
		radius = 0;
		intervalAlongAxis = new IwExtent1d();
		IwHashArray<IwPolyFace> hash = new IwHashArray<IwPolyFace>(faces, 20);
		int num = faces.Size;
		IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
		IwMatrix matrix = new IwMatrix(3, 3);
		// workedEdges holds both halves of each pair, so every shared edge adds to the matrix
		// once.
		HashSet<IwPolyEdge> workedEdges = new HashSet<IwPolyEdge>();
		HashSet<IwPolyVertex> usedVertices = new HashSet<IwPolyVertex>();

		IwExtent3d extent3d = new IwExtent3d();
		extent3d.Init();
		for (int i = 0; i < num; i++)
		{
			IwPolyFace face = faces[i];
			if (face.GetNumberOfPolyEdges() != 4)
				continue;
			face.GetPolyEdges(edges);
			int sz = edges.Size;
			for (int j = 0; j < sz; j++)
			{
				IwPolyEdge eg0 = edges[j];
				if (workedEdges.Contains(eg0))
					continue;
				workedEdges.Add(eg0);
				if(eg0.IsVisible || eg0.IsLamina())
					continue;
				IwPolyEdge eg1 = eg0.Radial;
				workedEdges.Add(eg1);
				if (hash.Contains(eg1.PolyFace))
				{
					IwVector3d e0 = eg0.StartPoint;
					IwVector3d e1 = eg0.EndPoint;
					if (!usedVertices.Contains(eg0.StartVertex))
						usedVertices.Add(eg0.StartVertex);
					if (!usedVertices.Contains(eg0.EndVertex))
						usedVertices.Add(eg0.EndVertex);
					extent3d.AddPoint3d(eg0.EndPoint);
					extent3d.AddPoint3d(eg0.StartPoint);

					IwVector3d dif = e1 - e0;
					double length = dif.Length();
					dif.Unitize();
					IwVector3d n0 = eg0.PolyFace.GetNormal();
					IwVector3d n1 = eg0.Radial.PolyFace.GetNormal();
					double angle = IwMath.DegreesToRadians(dif.CCWAngleBetweenInDegrees(n0, n1)) * length;
					matrix[0][0] += angle * dif.x * dif.x;
					matrix[1][0] += angle * dif.x * dif.y;
					matrix[2][0] += angle * dif.x * dif.z;
					matrix[0][1] += angle * dif.y * dif.x;
					matrix[1][1] += angle * dif.y * dif.y;
					matrix[2][1] += angle * dif.y * dif.z;
					matrix[0][2] += angle * dif.z * dif.x;
					matrix[1][2] += angle * dif.z * dif.y;
					matrix[2][2] += angle * dif.z * dif.z;
				}
			}
		}
		IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
		foreach (var vertex in usedVertices)
		{
			points.Add(vertex.Point);
		}
		IwVector3d center = IwVector3d.Zero;
		int count = points.Size;
		for (int i = 0; i < count; i++)
		{
			center += points[i];
		}

		center /= count;
		double[] eigenvalues = new double[3];
		IwVector3d[] eigenvector = new IwVector3d[3];
		matrix.Compute3x3EigenVectors(out int numberFound, eigenvalues, eigenvector);
		if(numberFound == 0)
			return false;
		for (int i = 0; i < numberFound; i++)
		{
			IwVector3d axis = eigenvector[i];
			axis.Unitize();

			if (IwGeometryUtilities.BestFitCircle(points, null, center, axis, out centerPoint, out radius))
				return false;
			// A radius more than five times the bounding box diagonal is rejected.
			double length = extent3d.DiagonalVector.Length() * 5;
			if (radius > length)
				return false;
			cylinderAxis = axis;

			IwExtent1d axisinterval = new IwExtent1d();
			axisinterval.Init();
			bool intervalSet = false;
			for (int j = 0; j < count; j++)
			{
				IwVector3d point = points[j];
				IwGeometryUtilities.LineClosestPoint(centerPoint, axis, point, out double dist);
				axisinterval.AddValue(dist);
				if (Math.Abs((centerPoint + dist * axis).DistanceBetween(point) - radius) > BrepGeometryTolerance * 10)
					intervalSet = true;
			}

			if (intervalSet == false)
			{
				intervalAlongAxis = axisinterval;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Border half-edges of a composite are its lamina edges plus its visible manifold edges.
	/// Because every edge comes from one of the composite's own faces, the result runs in that
	/// composite's face direction.
	/// </summary>
	internal void GetEdgesOnBorderOfCompositeFace(IwMTNCompositeFace cf, IwTArray<IwPolyEdge> faceEdges)
	{
		IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
		foreach (IwPolyFace polyFace in cf.FacesOfComposite)
		{
			polyFace.GetPolyEdges(edges);
			foreach (IwPolyEdge edge in edges)
			{
				if (edge.IsLamina())
				{
					faceEdges.Add(edge);
					continue;
				}
				if (edge.IsManifold() && edge.IsVisible)
				{
					faceEdges.Add(edge);
					continue;
				}
			}
		}
	}

	/// <summary>
	/// Splits the border of a composite into composite edges. With forceRebuild, existing composite
	/// edges are deleted first; without it, a border of four or fewer edges is left as it is. Each
	/// border edge not yet used starts a new trace, and any composite edge still attached to it is
	/// disposed first. The result is then sorted into loops.
	/// </summary>
	internal void RebuildCompositeEdges(IwMTNCompositeFace cf, bool forceRebuild)
	{
		IwTArray<IwPolyEdge> boundaryPolyEdges = new IwTArray<IwPolyEdge>();
		GetEdgesOnBorderOfCompositeFace(cf, boundaryPolyEdges);
		if (forceRebuild)
			cf.DeleteCompositeEdges();
		if (boundaryPolyEdges.Size <= 4 && !forceRebuild)
			return;
		HashSet<IwPolyEdge> boundaryEdges = new HashSet<IwPolyEdge>();
		foreach (IwPolyEdge edge in boundaryPolyEdges)
			boundaryEdges.Add(edge);

		HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
		foreach (IwPolyEdge boundaryEdge in boundaryPolyEdges)
		{
			if (usedEdges.Contains(boundaryEdge))
				continue;

			IwMTNCompositeEdge ce1 = boundaryEdge.GetMTNCompositeEdge();
			if (ce1 != null)
				ce1.Dispose();
			IwMTNCompositeEdge ce = BuildSingleCompositeEdge(cf, boundaryEdge, boundaryEdges, usedEdges);
			if (ce != null)
				cf.AddCompositeEdge(ce);
		}
		cf.SortCompositeEdgesIntoLoops();
	}
	// Starting edge is guaranteed to be in the composite, put prev edges in front of it, and after rest of edges.
	internal IwMTNCompositeEdge BuildSingleCompositeEdge(IwMTNCompositeFace cf, IwPolyEdge edgeToTrace,
		HashSet<IwPolyEdge> boundaryEdges, HashSet<IwPolyEdge> usedEdges)
	{
		edgeToTrace.IsLamina();
		// Traces forward from edgeToTrace, appending edges, then backward from it, prepending
		// edges. The forward walk stops at an edge already used or already owned by a composite
		// edge, at a visible vertex, where more than two border edges leave a vertex (a lamina
		// edge counts as one more), or where the turn exceeds MaxEdgeAngleDeg. The backward walk
		// allows up to four border edges at a vertex.
		IwMTNCompositeEdge ce = new IwMTNCompositeEdge(cf.MeshToNurbs);

		IwPolyEdge nextEdge = edgeToTrace;

		bool done = false;
		double maxAngle = 0, angleSum = 0;
		IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
		while (!done)
		{
			if (!usedEdges.Contains(nextEdge))
			{
				var cec = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(nextEdge);
				if (cec != null)
					break;
				usedEdges.Add(nextEdge);
				// An attribute with id 10002 still on the edge raises an assertion and is removed
				// before the edge joins this composite edge.
				IwAttribute attribute = nextEdge.FindAttribute(10002);
				if (attribute != null)
				{
					IwAssert.Fails();
					nextEdge.RemoveAttribute(attribute);
				}
				ce.AddPolyEdgeToEnd(nextEdge);
			}
			else
			{
				done = true;
				continue;
			}

			if (nextEdge.EndVertex.IsVisible)
			{
				done = true;
				continue;
			}
			IwPolyEdge edgeToTest = null;
			nextEdge.EndVertex.GetStartingPolyEdges(startingPolyEdges);
			int startingPolyEdgesSize = 0;
			foreach (var edge in startingPolyEdges)
			{
				if (boundaryEdges.Contains(edge))
					startingPolyEdgesSize++;
			}
			if (nextEdge.IsLamina())
				startingPolyEdgesSize++;
			if (startingPolyEdgesSize > 2)
			{
				done = true;
				continue;
			}
			foreach (IwPolyEdge polyEdge in startingPolyEdges)
			{
				if (boundaryEdges.Contains(polyEdge) && polyEdge.Radial != nextEdge)
				{
					edgeToTest = polyEdge;
					break;
				}
			}

			if (edgeToTest == null)
			{
				IwAssert.Fails();
				done = true;
				continue;
			}

			// The turning angle is measured relative to the surface. A sharper turn than
			// MaxEdgeAngleDeg ends the composite edge there, so the turn becomes a corner between
			// two composite edges.
			double currentAngle = cf.MeshToNurbs.ComputeEdgesAngleRelativeToSurface(nextEdge, edgeToTest);

			if (currentAngle > cf.MeshToNurbs.MaxEdgeAngleDeg)
			{
				done = true;
				continue;
			}
			angleSum += currentAngle;
			maxAngle = Math.Max(maxAngle, currentAngle);
			nextEdge = edgeToTest;
		}
		nextEdge = edgeToTrace;
		done = false;
		while (!done)
		{
			if (nextEdge != edgeToTrace)
			{
				if (usedEdges.Contains(nextEdge))
				{
					done = true;
					continue;
				}

				var cec = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(nextEdge);
				if (cec != null && cec.m_edgeList != null && cec.m_edgeList.Size > 0)
				{
					done = true;
					continue;
				}
				usedEdges.Add(nextEdge);
				IwAttribute attribute = nextEdge.FindAttribute(10002);
				if (attribute != null)
				{
					IwAssert.Fails();
					nextEdge.RemoveAttribute(attribute);
				}
				ce.AddPolyEdgeToStart(nextEdge);
			}

			IwVector3d dir1 = nextEdge.CCWVector;
			// Defaults to the clockwise neighbour when no border edge ending at the start vertex
			// is found below.
			IwPolyEdge edgeToTest = nextEdge.CWPolyEdge;

			if (nextEdge.StartVertex.IsVisible)
			{
				done = true;
				continue;
			}
			nextEdge.StartVertex.GetPolyEdges(startingPolyEdges);
			int faceEdgesOut = 0;
			foreach (IwPolyEdge polyEdge in startingPolyEdges)
			{
				if (boundaryEdges.Contains(polyEdge))
					faceEdgesOut++;
			}
			if (faceEdgesOut > 4)
			{
				done = true;
				continue;
			}
			foreach (IwPolyEdge polyEdge in startingPolyEdges)
			{
				if (polyEdge.EndVertex == nextEdge.StartVertex && boundaryEdges.Contains(polyEdge) &&
				    polyEdge.Radial != nextEdge)
				{
					edgeToTest = polyEdge;
					break;
				}
			}
			IwVector3d dir2 = edgeToTest.CCWVector;
			double currentAngle = dir1.AngleBetweenInDegrees(dir2);
			if (currentAngle > cf.MeshToNurbs.MaxEdgeAngleDeg)
			{
				done = true;
				continue;
			}
			angleSum += currentAngle;
			maxAngle = Math.Max(maxAngle, currentAngle);
			nextEdge = edgeToTest;
		}

		// A composite edge is marked Linear only when it is a single poly edge turning less than
		// zeroAngleDeg. angleSum records the total turning over both walks.
		ce.ShapeType = IwMTNEdgeShapeType.Unknown;
		if (maxAngle < zeroAngleDeg && ce.GetMyPolyEdgeCount() == 1)
			ce.ShapeType = IwMTNEdgeShapeType.Linear;
		ce.EdgeTurningAngleDeg = angleSum;

		IwMTNCompositeEdge radialEdge = ce.GetRadialCompositeEdgeSimple();
		// For a closed edge with a neighbouring composite edge, the order of the poly edges is set
		// to the neighbour's edges reversed and taken as radials. Both sides of the closed border
		// then start at the same vertex.
		if (radialEdge != null && ce.GetFirstPolyEdge().StartVertex == ce.GetLastPolyEdge().EndVertex)
		{
			IwTArray<IwPolyEdge> edges = radialEdge.GetPolyEdges();
			edges.ReverseArray();
			for (int i = 0; i < edges.Size; i++)
				edges[i] = edges[i].Radial;
			ce.ReOrderPolyEdges(edges);
		}
		return ce;
	}

	/// <summary>
	/// Composite edges are rebuilt one composite at a time, because the traces read and set which
	/// composite edge owns each poly edge. Curve fitting touches only its own edge and runs in
	/// parallel. The chunk size is the edge count over the core count: 100 edges on 8 cores give
	/// chunk 12, which makes nine ranges, the last being 96 to 100.
	/// </summary>
	internal void RebuildCompositeEdgesAndCurves()
	{
		IwTArray<IwMTNCompositeFace> cfs = GetCompositeFaces();
		IwTArray<IwMTNCompositeEdge> allCompositeEdges = new IwTArray<IwMTNCompositeEdge>();
		foreach (IwMTNCompositeFace cf in cfs)
		{
			RebuildCompositeEdges(cf, true);
			allCompositeEdges.Append(cf.CompositeEdges);
		}
		int cores = Environment.ProcessorCount;
		int ceCount = allCompositeEdges.Size;
		if (ceCount == 0)
			return;
		var partitioner = Partitioner.Create(0, ceCount, Math.Max(1, ceCount / cores));
		Parallel.ForEach(partitioner, (range, loopState) =>
		{
			for (int i = range.Item1; i < range.Item2; i++)
			{
				IwMTNCompositeEdge ce = allCompositeEdges[i];
				BuildCompositeEdgeCurve(ce);
			}
		});
	}
	/// <summary>
	/// Every point must project onto the curve within 10 times BrepGeometryTolerance; the first
	/// point that does not project ends the check with false.
	/// </summary>
	internal bool PointsAreOnCurve(IwTArray<IwVector3d> points, IwCurve curve)
	{
		foreach(IwVector3d point in points)
		{
			curve.DropPoint(point, BrepGeometryTolerance * 10, out bool found, out _, out _);
			if (!found)
				return false;
		}
		return true;
	}
	/// <summary>
	/// Fits a curve to the polyline formed by the first start point and each edge's end point.
	/// Distinct ends first try a degree-3 straight segment, kept only when all points lie on it;
	/// for example (0,0,0), (1,0,0) and (2,0,0) give a line. Otherwise a centripetal cubic is
	/// interpolated, closed when the ends are within tolerance, and approximated to G2 within 10
	/// times the tolerance. If that yields nothing, a tighter approximation is tried.
	/// </summary>
	internal void BuildCompositeEdgeCurve(IwMTNCompositeEdge ce)
	{
		IwTArray<IwPolyEdge> polyEdges = ce.GetPolyEdges();
		if(polyEdges.Size == 0)
		{
			IwAssert.Fails();
			return;
		}
		IwTArray<IwVector3d> points = new();
		points.Add(polyEdges[0].StartPoint);
		foreach(var pe in polyEdges)
		{
			points.Add(pe.EndPoint);
		}
		IwVector3d p1 = points[0];
		IwVector3d p2 = points.LastElement;
		if (p2.DistanceBetween(p1) > 1E-12)
		{
			IwBSplineCurve.CreateLineSegment(3, p1, p2, out var curveLinear);
			if (PointsAreOnCurve(points, curveLinear))
			{
				ce.Curve = curveLinear;
			}
			else
				curveLinear.Dispose();
		}
		if (ce.Curve == null)
		{
			IwVector3d start = points[0];
			bool isClosed = false;
			if(start.DistanceBetween(points.LastElement)  < BrepGeometryTolerance)
			{
				isClosed = true;
			}

			IwBSplineCurve.InterpolatePoints(points, null, 3, null, null, isClosed,IwCurveParameterizationType.Centripetal, out IwBSplineCurve curveLinearC0G1);
			curveLinearC0G1.ApproximateNURBSCurveG2(BrepGeometryTolerance * 10, 3,
				IwCurveParameterizationType.Uniform, out var curveG2);

			// curveG2 is checked for null here as well as below.
			if (curveG2 != null && curveG2.IsClosed() && !curveG2.IsPeriodic())
				IwAssert.Message("Problem Here");
			if (curveG2 == null)
			{
				curveLinearC0G1.ApproximateNURBSCurveG2(BrepGeometryTolerance, 3,
					IwCurveParameterizationType.Uniform, 0, 500, out IwBSplineCurve curveMaxDevSmall, out _);
				curveG2 = curveMaxDevSmall;
			}
			if (curveG2 != null)
			{
				ce.Curve = curveG2;
			}
			else
				IwAssert.Fails();
		}
	}
	#endregion

	#region build the composite face analytic surfaces
	/// <summary>
	/// For each composite with no surface and at least ten faces, collects its distinct vertex
	/// points into pts, which is refilled for each such composite.
	/// </summary>
	internal void CreateNurbsSurfaces()
	{
		IwTArray<IwMTNCompositeFace> cfs = GetCompositeFaces();
		IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
		foreach (IwMTNCompositeFace cf in cfs)
		{
			if (cf.Surface == null && cf.FacesOfComposite.Size >= 10)
			{
				GetPointsOfFaces(cf.FacesOfComposite, pts);
			}
		}
	}

	/// <summary>
	/// Determines if this composite face is ruled or linear in the u direction or not.  This requires data collection
	/// to verify that information.
	/// </summary>
	/// <param name="cf">The composite face you want to find a planar surface for.</param>
	/// <param name="linearDirection">This is a vector that is perpendicular to the direction of rulings, or aligned
	/// with the axis of a cylinder that will wrap around this composite face.</param>
	/// possibly_ruled_surface returns true if the planar test is true and the quad are smooth enough
	/// to be perpendicular to the direction found by collections around all the quads of the cf.
	internal bool HasLinearDirection(IwMTNCompositeFace cf, out IwVector3d linearDirection,
		out bool possibleRuledSurface)
	{
		// Finds a common straight direction across the composite, used as the sweep or ruling
		// direction. The first branch handles regions with fewer than three vertices surrounded
		// only by quads. The second accumulates the directions of the straighter line through each
		// four-edge quad vertex. It then requires every such vertex to have a line within 1 degree
		// of the average.
		possibleRuledSurface = false;
		linearDirection = IwVector3d.Zero;
		IwTArray<IwPolyVertex> quadVertsInCompFace = new IwTArray<IwPolyVertex>();
		GetQuadVerticesOfFaces(cf.FacesOfComposite, quadVertsInCompFace);
		IwVector3d avgNormal = IwVector3d.Zero;
		IwTArray<IwPolyEdge> startingPolyEdges;
		// Starts near the largest double, so a composite with no four-edge quad vertex keeps this
		// value and fails the 1 degree test below.
		double minEdgeDeviationDeg = 1.7976931348623158E+307;
		if (quadVertsInCompFace.Size < 3)
		{
			possibleRuledSurface = true;
			IwTArray<IwPolyFace> quadFacesInCompFace = new IwTArray<IwPolyFace>();
			GetQuadFaces(cf.FacesOfComposite, quadFacesInCompFace);
			if (quadFacesInCompFace.Size < 4)
				return false;
			// For quad strips, edge directions toward a neighbouring quad are summed when they lie
			// within 1 degree of the running sum, after flipping into its half-space. Quads
			// contributing none count as linear. The composite passes only if contributing quads
			// number at least twice the others, so 6 against 3 passes and 5 against 3 fails.
			int linearCount = 0;
			int facesCount = 0;
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			foreach (var quadFace in quadFacesInCompFace)
			{
				quadFace.GetPolyEdges(edges);
				bool foundNormal = false;
				foreach (var bdryEdge in edges)
				{
					if (bdryEdge.IsManifold())
					{
						var cc = bdryEdge.CCWVector;
						var radialFace = bdryEdge.Radial.PolyFace;
						if (quadFacesInCompFace.Contains(radialFace))
						{
							if (avgNormal.Length() <= 0)
							{
								avgNormal = cc;
								foundNormal = true;
							}
							else
							{
								if (avgNormal.Dot(cc) < 0)
								{
									cc = -cc;
								}
								if (avgNormal.AngleBetweenInDegrees(cc) < 1)
								{
									foundNormal = true;
									avgNormal += cc;
								}
							}
						}
					}
				}
				if (!foundNormal)
					linearCount++;
				else
					facesCount++;
			}
			if (facesCount < 2 * linearCount)
			{
				return false;
			}
			if (avgNormal.LengthSquared() < 1E-24)
				return false;
			avgNormal.Unitize();
			linearDirection = avgNormal;
			return true;
		}
		startingPolyEdges = new IwTArray<IwPolyEdge>();
		foreach (IwPolyVertex vert in quadVertsInCompFace)
		{
			vert.GetStartingPolyEdges(startingPolyEdges);
			if (startingPolyEdges.Size == 4)
			{
				IwPolyEdge edge0 = startingPolyEdges[0];
				IwPolyEdge edge1 = edge0.Radial.CCWPolyEdge;
				IwPolyEdge edge2 = edge1.Radial.CCWPolyEdge;
				IwPolyEdge edge3 = edge2.Radial.CCWPolyEdge;
				IwVector3d vec0 = edge0.CCWVector;
				IwVector3d vec1 = edge1.CCWVector;
				IwVector3d vec2 = edge2.CWVector;
				IwVector3d vec3 = edge3.CWVector;
				double ang0 = vec0.AngleBetweenInDegrees(vec2);
				double ang1 = edge1.CCWVector.AngleBetweenInDegrees(edge3.CWVector);
				double mainAng = Math.Min(ang0, ang1);
				minEdgeDeviationDeg = Math.Min(minEdgeDeviationDeg, mainAng);

				// The sum of a pair is added only when that pair is well over a hundred times
				// straighter than the other. Each sum is flipped to agree with the running total
				// so opposite orientations do not cancel.
				if (ang0 < ang1 * 100)
				{
					if (avgNormal.Length() <= 0)
						avgNormal = vec0 + vec2;
					else if (vec0.Dot(avgNormal) < 0)
						avgNormal += -(vec0 + vec2);
					else
						avgNormal += vec0 + vec2;
				}
				else if (ang1 < ang0 * 100)
				{
					if (avgNormal.Length() <= 0)
						avgNormal = vec1 + vec3;
					else if (vec1.Dot(avgNormal) < 0)
						avgNormal += -(vec1 + vec3);
					else
						avgNormal += vec1 + vec3;
				}
			}
		}
		// The straightest line found at any vertex must be within 1 degree.
		if (minEdgeDeviationDeg > 1)
			return false;
		possibleRuledSurface = true;
		avgNormal.Unitize();
		double maxNormalDeviation = 0;
		foreach (var vert in quadVertsInCompFace)
		{
			vert.GetStartingPolyEdges(startingPolyEdges);
			if (startingPolyEdges.Size == 4)
			{
				IwPolyEdge edge0 = startingPolyEdges[0];
				IwPolyEdge edge1 = edge0.Radial.CCWPolyEdge;
				IwPolyEdge edge2 = edge1.Radial.CCWPolyEdge;
				IwPolyEdge edge3 = edge2.Radial.CCWPolyEdge;
				IwVector3d vec0 = edge0.CCWVector;
				IwVector3d vec1 = edge1.CCWVector;
				IwVector3d vec2 = edge2.CWVector;
				IwVector3d vec3 = edge3.CWVector;
				IwVector3d quad0Normal = vec0 + vec2;
				IwVector3d quad1Normal = vec1 + vec3;
				quad0Normal.Unitize();
				quad1Normal.Unitize();
				if (quad0Normal.Dot(avgNormal) < 0)
					quad0Normal = -quad0Normal;
				if (quad1Normal.Dot(avgNormal) < 0)
					quad1Normal = -quad1Normal;
				double testAng0 = avgNormal.AngleBetweenInDegrees(quad0Normal);
				double testAng1 = avgNormal.AngleBetweenInDegrees(quad1Normal);
				if (testAng0 < testAng1)
					maxNormalDeviation = Math.Max(testAng0, maxNormalDeviation);
				else
					maxNormalDeviation = Math.Max(testAng1, maxNormalDeviation);
			}
		}

		if (maxNormalDeviation > 1)
		{
			return false;
		}
		linearDirection = avgNormal;
		return true;
	}


	/// <summary>
	/// The boundary curve is moved back by the composite's bounding box diagonal along the
	/// direction, then swept twice that length. The trial surface therefore extends one diagonal on
	/// each side of the curve, which covers the whole composite. Curves that are not B-splines
	/// yield null.
	/// </summary>
	internal IwBSplineSurface CreateAndTestLinearSweep(IwMTNCompositeFace cf, IwMTNCompositeEdge ce,
		IwVector3d linearDirection)
	{
		cf.CalculateBoundingBox(out IwExtent3d extent);
		double size = extent.DiagonalVector.Length();
		if (!(ce.Curve is IwBSplineCurve swpcurve))
			return null;
		IwAxis2Placement axis2 = new IwAxis2Placement(-linearDirection * size);
		IwBSplineCurve copy = new IwBSplineCurve(swpcurve);
		copy.Transform(axis2);
		IwBSplineSurface.CreateLinearSweep(copy, linearDirection * size * 2, out IwBSplineSurface trialSurface);
		copy.Dispose();
		if (!ArePointsOnSurfaceAndTrim(cf, trialSurface))
		{
			trialSurface.Dispose();
			return null;
		}
		return trialSurface;
	}

	/// <summary>
	/// Rejects the surface if any vertex that projects onto it lies more than 10 times
	/// BrepGeometryTolerance away. On success the surface is trimmed to the UV box of the
	/// projections, enlarged by 5% and clipped to its natural domain. It is reversed in U when more
	/// surface normals oppose the averaged vertex normals than agree. The surface is changed only
	/// when true is returned.
	/// </summary>
	internal bool ArePointsOnSurfaceAndTrim(IwMTNCompositeFace cf, IwBSplineSurface surface)
	{
		IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
		GetVerticesOfFaces(cf.FacesOfComposite, verts);

		IwExtent2d extent2d = new IwExtent2d();
		extent2d.Init();
		int countInVec = 0;
		int countOutVec = 0;
		double maxDist = 0;
		foreach (var polyVertex in verts)
		{
			IwVector3d normal = polyVertex.ComputeAverageNormal();
			surface.ClosestPoint(polyVertex.Point, out bool found, out double distance, out IwVector2d closestPoint);
			if (found)
			{
				surface.EvaluateNormal(closestPoint, true, true, out IwVector3d normalOnSurface);
				if (normalOnSurface.Dot(normal) > 0)
					countInVec++;
				else
					countOutVec++;
				maxDist = Math.Max(maxDist, distance);
				extent2d.AddPoint2d(closestPoint);
				if (maxDist > 10 * BrepGeometryTolerance)
					return false;
			}
		}

		if (maxDist > 10 * BrepGeometryTolerance)
			return false;
		extent2d.ExpandRelative(.05);
		IwExtent2d classInterval = surface.NaturalUVDomain;
		IwExtent2d intersectInterval = new IwExtent2d();
		extent2d.Intersect(classInterval, ref intersectInterval);
		surface.TrimWithDomain(intersectInterval);
		
		if (countOutVec > countInVec)
			surface.Reverse(IwSrfParamType.UDirection);
		
		return true;
	}

	/// <summary>
	/// Works on copies, so the callers keep ownership of curve1 and curve2. The second copy takes
	/// the first's parameter interval. Closed curves are matched by closest points before their
	/// knots are made to agree; open curves only have their knots matched. The ruled surface needs
	/// both curves with equal knot counts.
	/// </summary>
	internal IwBSplineSurface CreateRuledFromOrientedCurves(IwBSplineCurve curve1, IwBSplineCurve curve2)
	{
		IwBSplineCurve c1 = new IwBSplineCurve(curve1);
		IwBSplineCurve c2 = new IwBSplineCurve(curve2);
		IwTArray<IwBSplineCurve> syncCurve = new IwTArray<IwBSplineCurve>();
		syncCurve.Add(c1);
		c2.EditParameterization(c1.NaturalInterval);
		syncCurve.Add(c2);
		IwTArray<IwBSplineCurve> syncCurves = new IwTArray<IwBSplineCurve>();
		if (curve1.IsClosed())
		{
			IwBSplineCurve.SyncronizeByClosestPoints(syncCurve, 20, syncCurves);
			IwBSplineCurve.SyncronizeKnotsOfCurves(syncCurves, 1e-06, 0.0);
			syncCurve.DisposeContents();
		}
		else
		{
			IwBSplineCurve.SyncronizeKnotsOfCurves(syncCurve, 1e-06, 0.0);
			syncCurves.Append(syncCurve);
		}

		if (syncCurves[0].NumberNaturalKnots != syncCurves[1].NumberNaturalKnots)
		{
			IwAssert.Fails();
		}
		IwBSplineSurface newSurface = null;
		IwBSplineSurface.CreateRuledSurfaceFromSynchCurves(syncCurves[0], syncCurves[1],
			IwSrfParamType.UDirection, out newSurface);
		syncCurves.DisposeContents();
		return newSurface;
	}

	internal IwBSplineSurface CreateAndTestRuledSurface(IwMTNCompositeFace cf, IwMTNCompositeEdge ce1,
		IwMTNCompositeEdge ce2)
	{
		// Both curves are copied, so the composite edges keep their own curves. For two closed
		// curves, the second is split and rejoined at the point closest to the first curve's
		// start. It is then reversed if its start tangent opposes the first's, so the rulings join
		// matching points.
		ce1.Curve.Copy(out IwCurve course1);
		ce2.Curve.Copy(out IwCurve course2);
		IwBSplineSurface trialSurface;
		IwBSplineCurve c1 = course1 as IwBSplineCurve;
		IwBSplineCurve c2 = null;
		if (ce1.IsClosed() && ce2.IsClosed())
		{
			c1.EvaluatePointNormalized(0.0, out IwVector3d pointOnC1);
			double intersectionParam = course2.ClosestPoint(pointOnC1);
			(course2 as IwBSplineCurve).CreateBySplitAndJoinClosed(intersectionParam, out IwCurve temporCurve);
			course2.Dispose();
			c2 = temporCurve as IwBSplineCurve;
			IwExtent1d int1 = c2.NaturalInterval;
			c2.Evaluate1st(int1.Min, true, out IwVector3d loc1, out IwVector3d tan1);
			IwExtent1d int2 = c1.NaturalInterval;
			c1.Evaluate1st(int2.Min, true, out IwVector3d loc2, out IwVector3d tan2);
			if (tan2.Dot(tan1) < 0)
				c2.ReverseParameterization();
			trialSurface = CreateRuledFromOrientedCurves(c1, c2);
			c1.Dispose();
			c2.Dispose();
			if (!ArePointsOnSurfaceAndTrim(cf, trialSurface))
			{
				trialSurface.Dispose();
				return null;
			}

			return trialSurface;
		}
		// Opposite borders of one loop run in opposite directions, so reversing the second curve
		// lines its parameters up with the first's.
		c2 = course2 as IwBSplineCurve;
		c2.ReverseParameterization();
		trialSurface = CreateRuledFromOrientedCurves(c1, c2);
		if (!ArePointsOnSurfaceAndTrim(cf, trialSurface))
		{
			trialSurface.Dispose();
			return null;
		}
		
		return trialSurface;
	}

	/// <summary>
	/// Tries a straight sweep of each boundary curve in order along the common direction, keeping
	/// the first that fits. If none fits and a ruled surface is possible, two boundary curves are
	/// ruled together. For a four-sided composite, borders 0 and 2 are tried, then borders 1 and 3.
	/// </summary>
	internal void TryToBuildRuledSurface(
		IwMTNCompositeFace cf)
	{
		IwTArray<IwMTNCompositeEdge> orderedCurves = new IwTArray<IwMTNCompositeEdge>();
		cf.GetOrderdCompositeEdges(orderedCurves);
		if (HasLinearDirection(cf, out IwVector3d linearDirn, out bool possibleRuledSurface))
		{
			foreach (IwMTNCompositeEdge ce in orderedCurves)
			{
				IwBSplineSurface sweepSurface = CreateAndTestLinearSweep(cf, ce, linearDirn);
				if (sweepSurface != null)
				{
					cf.Surface = sweepSurface;
					break;
				}
			}
		}

		if (cf.Surface == null && possibleRuledSurface)
		{
			if (orderedCurves.Size == 2)
			{
				IwBSplineSurface test = CreateAndTestRuledSurface(cf, orderedCurves[0], orderedCurves[1]);
				if (test != null)
				{
					cf.Surface = test;
					return;
				}
			}
			if (orderedCurves.Size == 3)
			{
				IwBSplineSurface test = CreateAndTestRuledSurface(cf, orderedCurves[0], orderedCurves[1]);
				if (test == null)
					test = CreateAndTestRuledSurface(cf, orderedCurves[1], orderedCurves[2]);
				if (test == null)
					test = CreateAndTestRuledSurface(cf, orderedCurves[2], orderedCurves[0]);
			}
			if (orderedCurves.Size == 4)
			{
				IwBSplineSurface test = CreateAndTestRuledSurface(cf, orderedCurves[0], orderedCurves[2]);
				if (test == null)
					test = CreateAndTestRuledSurface(cf, orderedCurves[1], orderedCurves[3]);
				if (test != null)
				{
					cf.Surface = test;
					return;
				}
			}
		}
	}

	/// <summary>
	/// Needs at least 20 vertices surrounded only by quads. A sphere is fitted to them with equal
	/// weights, and the composite gets the sphere only if every vertex lies within 10 times
	/// BrepGeometryTolerance of it.
	/// </summary>
	internal void TryToBuildSphereSurface(
		IwMTNCompositeFace cf)
	{
		IwTArray<IwPolyVertex> quadVertsInCompFace = new IwTArray<IwPolyVertex>();
		GetQuadVerticesOfFaces(cf.FacesOfComposite, quadVertsInCompFace);

		if (quadVertsInCompFace.Size < 20)
			return;

		IwTArray<IwVector3d> ptList = new IwTArray<IwVector3d>();
		IwTArray<double> wghtList = new IwTArray<double>();
		foreach (var vert in quadVertsInCompFace)
		{
			ptList.Add(vert.Point);
			wghtList.Add(1.0);
		}

		ImplicitSphere sph = IwGeometryUtilities.BestFitSphere(ptList, wghtList);
		IwPeriodicUVDomain sphuvdom =
			new IwPeriodicUVDomain(new IwExtent2d(new IwVector2d(0, -90), new IwVector2d(360, 90)));
		IwSphere sphsrf = new IwSphere(sph.Origin, IwVector3d.UnitX, IwVector3d.UnitY, sphuvdom, sph.Radius, false,
			false);

		double maxDist = 0;
		foreach (var vert in quadVertsInCompFace)
		{
			sphsrf.DropPoint(vert.Point, out IwVector2d param);
			sphsrf.EvaluatePoint(param, out IwVector3d newPt);
			maxDist = Math.Max(vert.Point.DistanceBetween(newPt), maxDist);
			if (maxDist > BrepGeometryTolerance * 10)
				return;
		}
		if (maxDist < BrepGeometryTolerance * 10)
			cf.Surface = sphsrf;
	}

	/// <summary>
	/// This routine is a basic attempt to see if composite faces are planar, using a cross product between
	/// unique edges and then an average of vertex normals and an average of face normals.  However, for
	/// subdivision swiss cheese massive face counts, the attempt is to use the first two checks protected eith
	/// face count checks (10 to 20 depending on check).
	/// </summary>
	/// <param name="cf"></param>
	internal void TryToBuildPlanarSurface(IwMTNCompositeFace cf)
	{
		IwTArray<IwPolyVertex> quadVertsInCompFace = new IwTArray<IwPolyVertex>();
		IwVector3d avgNormal = IwVector3d.Zero;
		IwVector3d avgPoint = IwVector3d.Zero;
		GetQuadVerticesOfFaces(cf.FacesOfComposite, quadVertsInCompFace);

		IwTArray<IwVector3d> pointsInPlane = new IwTArray<IwVector3d>();
		IwVector3d origin;
		IwVector3d xAxis;

		{
			// Small composites average area-weighted face normals and face points. Larger ones sum
			// unit cross products of the edge pairs at each quad vertex, skipping nearly parallel
			// pairs whose squared length is at most 1E-24.
			if (quadVertsInCompFace.Size <= 10)
			{
				foreach (var face in cf.FacesOfComposite)
				{
					IwVector3d fNormal = face.GetNormal(true);
					avgPoint += face.GetPoint(true);
					double area = face.ComputeArea();
						avgNormal += fNormal * area;
				}
				avgPoint /= cf.FacesOfComposite.Size;
			}
			else
			{
				IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
				foreach (var vert in quadVertsInCompFace)
				{
					avgPoint += vert.Point;
					pointsInPlane.Add(vert.Point);
					vert.GetStartingPolyEdges(startingPolyEdges);
					foreach (IwPolyEdge edge in startingPolyEdges)
					{
						IwVector3d dir1 = edge.CCWVector;
						IwVector3d dir2 = edge.CWPolyEdge.CWVector;
						IwVector3d newVec = dir1 * dir2;
						if (newVec.LengthSquared() > 1E-24)
						{
							newVec.Unitize();
							avgNormal += newVec;
						}
					}
				}
				avgPoint /= quadVertsInCompFace.Size;
			}

			if (avgNormal.LengthSquared() > 1E-24)
			{
				avgNormal.Unitize();
				// xAxis starts from X or Y, whichever is less aligned with the normal, and is made
				// perpendicular to the normal.
				xAxis = Math.Abs(avgNormal.x) <= Math.Abs(avgNormal.y) ? new IwVector3d(1, 0, 0) : new IwVector3d(0, 1, 0);
				xAxis = xAxis - avgNormal * avgNormal.Dot(xAxis);
				xAxis.Unitize();
				origin = avgPoint;
			}
			else if (pointsInPlane.Size > 10)
			{
				ImplicitPlane plane = IwGeometryUtilities.BestFitPlane(pointsInPlane, null);
				avgNormal = plane.Axis;
				origin = plane.Origin;
				xAxis = plane.XAxis;
			}
			else
				return;
		}

		IwBSPlane planeSrf = null;
		if (xAxis.Length() < 1E-12)
		{
			planeSrf = new IwBSPlane(origin, avgNormal);
		}
		else
		{
			IwVector3d yAxis = avgNormal * xAxis;
			yAxis.Unitize();
			IwAxis2Placement placement = new IwAxis2Placement(origin, xAxis, yAxis);
			// The plane extent comes from pointsInPlane, which is filled only in the
			// larger-composite branch.
			IwExtent2d planeExtent = new IwExtent2d();
			planeExtent.Init();
			foreach (var point in pointsInPlane)
			{
				IwVector2d uv = placement.InvertPoint2d(point);
				planeExtent.AddPoint2d(uv);
			}
			planeSrf = new IwBSPlane(origin, xAxis, yAxis, new IwVector2d(1, 1), planeExtent);
		}
		double maxDist = 0;
		IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
		GetPointsOfFaces(cf.FacesOfComposite, points);

		// Larger composites test only their quad vertices against the plane, while small ones test
		// every vertex. Either test stops at the first deviation over 10 times
		// BrepGeometryTolerance.
		if (quadVertsInCompFace.Size > 10)
		{
			foreach (var vert in quadVertsInCompFace)
			{
				planeSrf.DropPoint(vert.Point, out IwVector2d param);
				planeSrf.EvaluatePoint(param, out IwVector3d newPt);
				maxDist = Math.Max(vert.Point.DistanceBetween(newPt), maxDist);
				if (maxDist > BrepGeometryTolerance * 10)
					return;
			}
		}
		else
		{
			foreach (var vert in points)
			{
				planeSrf.DropPoint(vert, out IwVector2d param);
				planeSrf.EvaluatePoint(param, out IwVector3d newPt);
				maxDist = Math.Max(vert.DistanceBetween(newPt), maxDist);
				if (maxDist > BrepGeometryTolerance * 10)
					return;
			}
		}
		// min max param space of planeSrf
		IwExtent2d range = new IwExtent2d();
		// The plane is trimmed to the parameter range of all the composite's vertices.
		range.Init();
		foreach (var vert in points)
		{
			planeSrf.DropPoint(vert, out IwVector2d param);
			range.AddPoint2d(param);
		}
		planeSrf.TrimWithDomain(range);
		if (maxDist < BrepGeometryTolerance * 10)
			cf.Surface = planeSrf;
	}

	internal void CreateAnalyticSurfaces()
	{
		IwTArray<IwMTNCompositeFace> cfs = GetCompositeFaces();
		int cfCount = cfs.Size;
		// Each iteration writes only its own composite's Surface. Composites with fewer than ten
		// faces are skipped, and the planar fit is tried before the ruled one.
		Parallel.For(0, cfCount, ParallelOptions, (i) =>
		{
			var cf = cfs[i];
			if (cf.FacesOfComposite.Size < 10)
			{
				return;
			}
			TryToBuildPlanarSurface(cf);
			if (cf.Surface == null)
				TryToBuildRuledSurface(cf);
		});
	}

	#endregion

	#region utiltiy methods for lists IwPolyFace
	/// <summary>
	/// Output is reset and then holds each distinct vertex once, in first-seen order.
	/// </summary>
	internal void GetVerticesOfFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyVertex> vertsInCompFace)
	{
		HashSet<IwPolyVertex> vertsInCompFaceSet = new HashSet<IwPolyVertex>();
		IwTArray<IwPolyVertex> faceVerts = new IwTArray<IwPolyVertex>();
		vertsInCompFace.ReSet();
		foreach (IwPolyFace face in faces)
		{
			face.GetPolyVertices(faceVerts);
			foreach (var vert in faceVerts)
			{
				if (!vertsInCompFaceSet.Contains(vert))
				{
					vertsInCompFaceSet.Add(vert);
					vertsInCompFace.Add(vert);
				}
			}
		}
	}
	internal void GetQuadFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyFace> quadFaces)
	{
		quadFaces.ReSet();
		foreach (IwPolyFace face in faces)
		{
			if (face.GetNumberOfPolyEdges() == 4)
			{
				quadFaces.Add(face);
			}
		}
	}
	/// <summary>
	/// Keeps only vertices whose every adjacent face, including faces outside the list, is a quad
	/// in the list. Vertices on the region border or next to a triangle are therefore excluded.
	/// </summary>
	internal void GetQuadVerticesOfFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyVertex> quadVertsInCompFace)
	{
		quadVertsInCompFace.ReSet();
		IwTArray<IwPolyVertex> vertsInCompFace = new IwTArray<IwPolyVertex>();
		GetVerticesOfFaces(faces, vertsInCompFace);
		HashSet<IwPolyFace> quadFaceSet = new HashSet<IwPolyFace>();
		foreach (var face in faces)
		{
			if (face.GetNumberOfPolyEdges() == 4)
			{
				quadFaceSet.Add(face);
			}
		}
		IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
		foreach (var vert in vertsInCompFace)
		{
			vert.GetPolyFaces(polyFaces);
			bool testVert = true;
			foreach (var face in polyFaces)
			{
				if (!quadFaceSet.Contains(face))
				{
					testVert = false;
				}
			}
			if (testVert)
			{
				quadVertsInCompFace.Add(vert);
			}
		}
	}

	/// <summary>
	/// Same walk as GetVerticesOfFaces, but it stores the points of the distinct vertices.
	/// </summary>
	internal void GetPointsOfFaces(IwTArray<IwPolyFace> faces, IwTArray<IwVector3d> pointsInCompFace)
	{
		HashSet<IwPolyVertex> vertsInCompFaceSet = new HashSet<IwPolyVertex>();
		IwTArray<IwPolyVertex> faceVerts = new IwTArray<IwPolyVertex>();
		pointsInCompFace.ReSet();
		foreach (IwPolyFace face in faces)
		{
			face.GetPolyVertices(faceVerts);
			foreach (var vert in faceVerts)
			{
				if (!vertsInCompFaceSet.Contains(vert))
				{
					vertsInCompFaceSet.Add(vert);
					pointsInCompFace.Add(vert.Point);
				}
			}
		}
	}
	#endregion

	#region input edge detection
	/// <summary>
	/// This routine uses an average angle between edge and face given a trancendent hardness level.
	/// </summary>
	/// <param name="polyBrep">Polygonal brep to test for crease edges.</param>
	/// <param name="angleOfEdgeDeg">The maximum angle between average faces to declare an edge a crease.</param>
	/// <param name="angleOfPlanarity">The maximum shared angle across an edge to declare a plane.</param>
	/// <param name="edgesFound">these edges in the array have the potential to obtain a surface and begin the sweep/wrap.</param>
	static internal void InputEdgesDetectionByFaceAngleAndPlanarity(IwPolyBrep polyBrep, double angleOfEdgeDeg,
		double angleOfPlanarity, IwTArray<IwPolyEdge> edgesFound)
	{
		// Finds crease edges in three passes. The first visits each manifold pair once using
		// marks: a material change makes an edge found at once, and an angle across the edge of at
		// least angleOfEdgeDeg makes it a candidate. The second drops candidates where the edge or
		// its CCW neighbour, on either side, has a positive CCW angle under 1 degree. The third
		// keeps a candidate only if another remaining candidate meets it at either end at more
		// than 90 degrees.
		HashSet<IwPolyEdge> nearPlanarEdges = new HashSet<IwPolyEdge>();
		edgesFound.ReSet();
		IwTArray<IwPolyEdge> angleEdges = new IwTArray<IwPolyEdge>();
		// A new mark pass starts before edges are tested with IsMarked, so each pair is handled
		// once.
		polyBrep.NewMark();
		IwTArray<IwPolyEdge> polyEdges = polyBrep.GetPolyEdges();
		IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();
		
		foreach (var edge in polyEdges)
		{
			if (edge.IsMarked())
				continue;
			edge.Mark();
			// Non-manifold edges and all their radials are marked and skipped, so they never
			// become crease candidates.
			if (!edge.IsManifold())
			{
				edge.GetAllRadials(radialEdges);
				foreach (var re in radialEdges)
					re.Mark();
				continue;
			}
			edge.Radial.Mark();
			double radialMaxAngleDeg = edge.GetRadialAngleInDegrees();
			if (radialMaxAngleDeg < angleOfPlanarity)
			{
				nearPlanarEdges.Add(edge);
				nearPlanarEdges.Add(edge.Radial);
			}
			if (edge.PolyFace.MaterialID != edge.Radial.PolyFace.MaterialID)
			{
				edgesFound.Add(edge);
				continue;
			}

			if (radialMaxAngleDeg >= angleOfEdgeDeg)
			{
				angleEdges.Add(edge);
				edge.GetAllRadials(radialEdges);
				foreach (var re in radialEdges)
					re.Mark();
			}
		}
		HashSet<IwPolyEdge> finalEdges = new HashSet<IwPolyEdge>();

		//this loop builds another iteration that eliminates shallow, steep transitions to where they do not count.
		double farAngleDeg = 1.0;
		foreach (IwPolyEdge edge in angleEdges)
		{
			double EdgeAngle = edge.CalculatePositiveCCWAngleDeg();
			double CcwEdgeAngle = edge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
			if(EdgeAngle < farAngleDeg || CcwEdgeAngle < farAngleDeg )
				continue;
			if (edge.Radial != null && edge.Radial.PolyFace != null)
			{
				double RadialEdgeAngle = edge.Radial.CalculatePositiveCCWAngleDeg();
				double RadialCcwEdgeAngle = edge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
				if (RadialEdgeAngle < farAngleDeg || RadialCcwEdgeAngle < farAngleDeg)
					continue;
			}
			finalEdges.Add(edge);
			if(edge.Radial != null)
				finalEdges.Add(edge);
		}

		// this loop sets the isseed value for the hole border edges when the smooth edge is out of plane
		// while the rings of edges are planethe edges rotate around the hole but not off center, like a Mobeus
		// band
		HashSet<IwPolyEdge> borderEdges = new HashSet<IwPolyEdge>();
		IwTArray<IwPolyEdge> edgesFromVert = new();
		// Two collinear crease edges meeting at a vertex point 180 degrees apart and so keep each
		// other. An isolated crease edge with no partner at either end is dropped.
		foreach (var afe in finalEdges)
		{
			bool foundOne = false;
			afe.StartVertex.GetStartingPolyEdges(edgesFromVert);
			foreach (var cfv in edgesFromVert)
			{
				if (cfv != afe && (finalEdges.Contains(cfv) || finalEdges.Contains(cfv.Radial)))
				{
					if (cfv.CCWVector.AngleBetweenInDegrees(afe.CCWVector) > 90)
					{
						foundOne = true;
						break;
					}
				}
			}
			if (!foundOne)
			{
				afe.EndVertex.GetStartingPolyEdges(edgesFromVert);
				foreach (var cfv in edgesFromVert)
				{
					if (cfv.Radial != afe && (finalEdges.Contains(cfv) || finalEdges.Contains(cfv.Radial)))
					{
						if (cfv.CCWVector.AngleBetweenInDegrees(afe.CWVector) > 90)
						{
							foundOne = true;
							break;
						}
					}
				}
			}
			// Both half-edges are added once per pair, and the combined result follows the
			// material edges already in edgesFound.
			if(foundOne && !borderEdges.Contains(afe) && !borderEdges.Contains(afe.Radial))
			{
				borderEdges.Add(afe);
				borderEdges.Add(afe.Radial);
			}
		}

		foreach (IwPolyEdge edge in borderEdges)
			edgesFound.Add(edge);
	}
	#endregion
	#endregion

	#region build final brep
	/// <summary>
	/// Returns null unless the composite has a surface and every composite edge has a curve. Copies
	/// of the curves, all in the same orientation, and a copy of the surface are trimmed using the
	/// loop counts in compositeEdgeLoops. The composite keeps its own curves and surface.
	/// </summary>
	internal IwBrep BuildCFBrep(IwMTNCompositeFace cf)
	{
		IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
		IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
		IwTArray<IwOrientationType> orn = new IwTArray<IwOrientationType>();
		if (cf.Surface == null)
			return null;
		bool allCurvesCreated = true;
		foreach (var e in cf.CompositeEdges)
		{
			if (e.Curve == null)
			{
				allCurvesCreated = false;
				break;
			}
			e.Curve.Copy(out IwCurve curve);
			curves.Add(curve);
			orn.Add(IwOrientationType.SameOrientation);
		}
		if(allCurvesCreated == false)
			return null;
		cf.Surface.Copy(out IwSurface surf);
		IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(BrepGeometryTolerance, cf.compositeEdgeLoops,
			curves, orn, points, surf, surf.NaturalUVDomain, IwOrientationType.SameOrientation, false, true,
			true, out IwBrep brep);
		return brep;
	}

	/// <summary>
	/// FinalBrep is rebuilt from the trimmed faces of every composite with a surface, at 10 times
	/// BrepGeometryTolerance, and then sewn into connected faces.
	/// </summary>
	internal void BuildBrepFaces()
	{
		FinalBrep = new IwBrep();
		FinalBrep.SetTolerance(BrepGeometryTolerance * 10, false);
		foreach (var cf in GetCompositeFaces())
		{
			var brep = BuildCFBrep(cf);
			if (brep != null)
			{
				IwTArray<IwFace> faces = brep.GetFaces();
				brep.CopyFaces(faces, FinalBrep);
			}
		}
		FinalBrep.SewFaces(FinalBrep.Tolerance, out int faceMaxCnt, out int faceSweepCnt, out double sewMaxDist,
			out double sewTotalDist);
	}
	#endregion
}
