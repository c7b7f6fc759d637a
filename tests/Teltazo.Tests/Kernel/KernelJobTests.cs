using System;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// The kernel's jobs through its own construction code: a solid box, its topology and its
	/// tessellated volume, precise mass properties, and a subdivision of the control cage the SubD
	/// executive starts from.
	/// </summary>
	public class KernelJobTests
	{
		[Fact]
		public void Box_HasSixFacesTwelveEdgesEightVertices_AndItsTessellatedVolume()
		{
			IwBrep brep = new IwBrep();
			new IwPrimitiveCreation(brep.InfiniteRegion).CreateBox(2.0, 3.0, 4.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));
			Assert.Equal(6, brep.GetFaces().Size);
			Assert.Equal(12, brep.GetEdges().Size);
			Assert.Equal(8, brep.GetVertices().Size);

			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 1.0, out double dArea, out double dVolume, out IwVector3d _, new IwTArray<IwVector3d>());
			Assert.Equal(2 * (2 * 3 + 2 * 4 + 3 * 4), dArea, 6);
			Assert.Equal(24.0, dVolume, 6);
		}

		/// <summary>
		/// The precise mass properties (the app's mass-properties panel) integrate each face over
		/// its trims, about a point outside the solid: planar faces for the box; for the sphere,
		/// curved faces, each bounded in its parameters by a pole where the boundary has no length.
		/// </summary>
		[Fact]
		public void Box_HasItsPreciseAreaAndVolume()
		{
			IwBrep brep = new IwBrep();
			new IwPrimitiveCreation(brep.InfiniteRegion).CreateBox(2.0, 3.0, 4.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));

			PreciseProperties(brep, out double dArea, out double dVolume);

			Assert.Equal(52.0, dArea, 6);
			Assert.Equal(24.0, dVolume, 6);
		}

		[Fact]
		public void Sphere_HasItsPreciseAreaAndVolume()
		{
			IwBrep brep = new IwBrep();
			new IwPrimitiveCreation(brep.InfiniteRegion).CreateSphere(3.0, 0.0, 360.0, 0.0, 0.0, false, 0.0,
				new IwAxis2Placement(new IwVector3d(0, 0, 0)), true);

			PreciseProperties(brep, out double dArea, out double dVolume);

			Assert.Equal(36.0 * Math.PI, dArea, 0.001 * 36.0 * Math.PI);
			Assert.Equal(36.0 * Math.PI, dVolume, 0.001 * 36.0 * Math.PI);
		}

		/// <summary>
		/// A plate 30 x 20 x 5 with a hole r 4 through it, swept from the rectangle's sides and the
		/// circle (four quarter arcs) as the sketch's Extrude sweeps them: the hole's wall runs round
		/// the circle in v. Its precise volume is the plate less the hole about any point.
		/// </summary>
		[Fact]
		public void PlateWithAHole_HasItsPreciseVolumeAboutAnyPoint()
		{
			var curves = new IwTArray<IwCurve>();
			IwVector3d[] corners = { new IwVector3d(0, 0, 0), new IwVector3d(30, 0, 0), new IwVector3d(30, 20, 0), new IwVector3d(0, 20, 0) };
			for (int i = 0; i < 4; i++)
				curves.Add(new IwLine(3, corners[i], corners[(i + 1) % 4]));
			IwBSplineCurve.CreateCircleSegment(3, new IwAxis2Placement(new IwVector3d(15, 10, 0)), 4, 0, 360, IwNurbCircleParam.Quadric, out IwBSplineCurve circle);
			curves.Add(circle);
			IwBrep brep = new IwBrep();
			new IwPrimitiveCreation(brep.InfiniteRegion).CreateLinearSweep(curves, new IwVector3d(0, 0, 1), 5, 1, true);

			PreciseProperties(brep, out double _, out double dVolume);
			brep.ComputePreciseProperties(0.01, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
				out double _, out double dVolumeAboutCorner, out double _, out IwVector3d _, new IwTArray<IwVector3d>());

			double dExpected = 30 * 20 * 5 - Math.PI * 4 * 4 * 5;
			Assert.Equal(dExpected, dVolume, 0.001 * dExpected);
			Assert.Equal(dExpected, dVolumeAboutCorner, 0.001 * dExpected);
		}

		/// <summary>
		/// The loft of a circle r 5 on XY up to a circle r 3 at z 10, as the Loft command lofts the
		/// sketches' circles: its side runs round the circles (four equal arcs) in v. About a point
		/// far along its axis its precise area and volume are the frustum's.
		/// </summary>
		[Fact]
		public void LoftOfTwoCircles_HasItsPreciseAreaAndVolumeAboutAFarPoint()
		{
			var circles = new IwTArray<IwCurve>();
			foreach (var (dRadius, dZ) in new[] { (5.0, 0.0), (3.0, 10.0) })
			{
				IwBSCircle.CreateCanonical(new IwAxis2Placement(new IwVector3d(0, 0, dZ)), dRadius, out IwBSCircle circle);
				circles.Add(circle);
			}
			IwBrep brep = new IwBrep();
			using (IwLoftCurvesNMO loft = new IwLoftCurvesNMO(circles, 3, true))
				loft.ExecuteCommand(brep);

			brep.ComputePreciseProperties(0.01, new IwVector3d(0, 0, 200), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
				out double dArea, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());

			double dExpectedArea = Math.PI * (8 * Math.Sqrt(104) + 25 + 9), dExpectedVolume = Math.PI * 10 * (25 + 15 + 9) / 3;
			Assert.Equal(dExpectedArea, dArea, 0.001 * dExpectedArea);
			Assert.Equal(dExpectedVolume, dVolume, 0.001 * dExpectedVolume);
		}

		/// <summary>
		/// An extruded circle r 5 converted to analytics (as an assembly transform converts a body):
		/// its circle edge gets an analytic circle, whose curve can then be replaced (as filleting
		/// replaces an edge's curve), leaving the edge a whole circle of length 10 pi.
		/// </summary>
		[Fact]
		public void ExtrudedCircle_ConvertedToAnalytics_LetsItsCircleEdgeTakeANewCurve()
		{
			IwBSCircle.CreateCanonical(new IwAxis2Placement(new IwVector3d(0, 0, 0)), 5.0, out IwBSCircle circle);
			var curves = new IwTArray<IwCurve>();
			curves.Add(circle);
			IwBrep brep = new IwBrep();
			new IwPrimitiveCreation(brep.InfiniteRegion).CreateLinearSweep(curves, new IwVector3d(0, 0, 1), 10, 1, true);

			brep.ConvertSurfacesToAnalytics();
			IwEdge edge = brep.GetEdges().Single(e => e.Curve is IwCircle);
			edge.Curve.Copy(out IwCurve copy);
			edge.Replace3DCurve(copy);

			Assert.Same(copy, edge.Curve);
			edge.ComputePreciseProperties(1e-6, new IwVector3d(0, 0, 0), 0.0, out double dLength, out double _, out double _, new IwTArray<IwVector3d>());
			Assert.Equal(10 * Math.PI, dLength, 1e-4);
		}

		/// <summary>
		/// The six faces of a cube of side 10, each made from its own surface and sewn as the IGES
		/// reader sews them (IwSew.TrimmedSurfaceSewing at a millionth of the diagonal): once every
		/// edge is closed the shells and regions are sorted out, so the result is one closed solid
		/// of the cube's area and volume.
		/// </summary>
		[Fact]
		public void SixFacesOfACubeSewnAsTrimmedSurfaces_AreOneClosedSolidOfItsAreaAndVolume()
		{
			IwVector3d P(double x, double y, double z) => new IwVector3d(10 * x, 10 * y, 10 * z);
			IwVector3d[][] squares =
			{
				new[] { P(0, 0, 0), P(0, 1, 0), P(1, 0, 0), P(1, 1, 0) }, new[] { P(0, 0, 1), P(1, 0, 1), P(0, 1, 1), P(1, 1, 1) },
				new[] { P(0, 0, 0), P(1, 0, 0), P(0, 0, 1), P(1, 0, 1) }, new[] { P(0, 1, 0), P(0, 1, 1), P(1, 1, 0), P(1, 1, 1) },
				new[] { P(0, 0, 0), P(0, 0, 1), P(0, 1, 0), P(0, 1, 1) }, new[] { P(1, 0, 0), P(1, 1, 0), P(1, 0, 1), P(1, 1, 1) },
			};
			IwBrep brep = new IwBrep();
			brep.SetTolerance(10 * Math.Sqrt(3) * 1e-6);
			foreach (IwVector3d[] q in squares)
			{
				IwBSplineSurface.CreateBilinearSurface(q[0], q[1], q[2], q[3], out IwBSplineSurface surface);
				brep.CreateFaceFromSurface(surface, surface.NaturalUVDomain, out _);
			}

			IwSew.TrimmedSurfaceSewing(brep, brep.Tolerance, out int _);

			Assert.True(brep.IsManifoldSolid());
			PreciseProperties(brep, out double dArea, out double dVolume);
			Assert.Equal(600.0, dArea, 6);
			Assert.Equal(1000.0, dVolume, 6);
		}

		private static void PreciseProperties(IwBrep brep, out double rdArea, out double rdVolume)
		{
			brep.ComputePreciseProperties(0.01, new IwVector3d(7, -5, 3), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
				out rdArea, out rdVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
		}

		[Fact]
		public void SubdividingTheDefaultCage_OnceGivesFourFacesForEachQuad()
		{
			IwPolyBrep cage = new IwPolyBrep(0.001);
			new IwPolyModelerPrimitives(cage).CreateBox(100, 100, 100, 1, 1, 1, new IwAxis2Placement(false));
			Assert.Equal(6, cage.GetPolyFaces().Size);

			using IwSSExec exec = IwSSExec.SubdivideControlMeshReturnExec(1, IwSubdivisionSurfaceType.PixarCatmulClark, cage, false);
			var faces = new IwTArray<IwSSFace>();
			exec.GetSSBrep().GetSSFaces(faces);
			Assert.Equal(24, faces.Size);
		}

		/// <summary>
		/// The subdivision the shell offset runs on its meshes (edges to at most 0.5), on a quad
		/// whose two edges at one corner are the only long ones: every piece faces the quad's way.
		/// </summary>
		[Fact]
		public void SubdividingAQuadWithTwoLongEdgesAtACorner_KeepsEveryPieceFacingItsWay()
		{
			string obj = "v 0 0 0\nv 0.6 0 0\nv 0.6 0.6 0\nv 0.2 0.4 0\nf 1 2 3 4\n";
			IwMesh.ReadFromWavefrontObjFile(null, 1e-6, false, out IwMesh mesh, new IwTArray<IwMaterialDefinition>(), new System.IO.MemoryStream(Encoding.ASCII.GetBytes(obj)));
			IwMesh pieces = mesh.SubdivideTriangleMesh(0.5);

			var points = new IwTArray<IwVector3d>();
			var indices = new IwTArray<int>();
			Assert.Equal(4, pieces.NumberOfFaces);
			for (int f = 0; f < pieces.NumberOfFaces; f++)
			{
				pieces.GetFacePointsAndIndices(f, points, indices);
				Assert.True(IwVector3d.Cross(points[1] - points[0], points[2] - points[0]).z > 0);
			}
		}

		/// <summary>
		/// The closest point on a mesh whose first face is a pentagon (left out of the face tree)
		/// and whose second is a unit triangle at the origin: 0.5 above the triangle lies within a
		/// search radius of 1, and the closest point is straight below it on face 1.
		/// </summary>
		[Fact]
		public void ClosestPoint_OnATriangleAfterAPentagon_IsFoundWithinTheRadius()
		{
			string obj = "v 100 0 0\nv 101 0 0\nv 101.5 1 0\nv 100.5 2 0\nv 99.5 1 0\nv 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3 4 5\nf 6 7 8\n";
			IwMesh.ReadFromWavefrontObjFile(null, 1e-6, false, out IwMesh mesh, new IwTArray<IwMaterialDefinition>(), new System.IO.MemoryStream(Encoding.ASCII.GetBytes(obj)));

			bool found = mesh.CanGetClosestPointAndFaceOnMesh(new IwVector3d(0.2, 0.2, 0.5), 1.0, 1e-6, out IwVector3d closest, out int face);

			Assert.True(found);
			Assert.Equal(1, face);
			Assert.True(closest.DistanceBetween(new IwVector3d(0.2, 0.2, 0)) < 1e-9, closest.ToString());
		}

		/// <summary>
		/// The spatial grid the mesh jobs keep their points in (two voxels, a voxel split past one
		/// element): a second element spanning both voxels splits the first, and is still found in
		/// the second voxel.
		/// </summary>
		[Fact]
		public void GridElement_SpanningTwoVoxels_IsFoundInBothAfterTheFirstSplits()
		{
			var grid = new Teltazo.SolidsSharp.Performance.IwGridMultiLevel(new IwExtent3d(new IwVector3d(0, 0, 0), new IwVector3d(2, 1, 1)), 2, 1, 1, 1, 2);
			grid.AddElement(0, new IwExtent3d(new IwVector3d(0.1, 0.1, 0.1), new IwVector3d(0.2, 0.2, 0.2)));
			grid.AddElement(1, new IwExtent3d(new IwVector3d(0.5, 0.4, 0.4), new IwVector3d(1.5, 0.6, 0.6)));

			var found = new IwTArray<int>();
			grid.GetElementIndicesInBox(new IwExtent3d(new IwVector3d(1.3, 0.45, 0.45), new IwVector3d(1.4, 0.55, 0.55)), found);

			Assert.Contains(1, found);
		}

		/// <summary>
		/// The shell offset's slide of a vertex to the shell distance (-10), 5 under a plane: along
		/// the plane's normal it moves 5; along the plane it never gets farther, so it is not moved.
		/// </summary>
		[Fact]
		public void SlidingAnOffsetVertex_MovesItOnlyWhereItReachesTheShellDistance()
		{
			IwMesh plane = ObjMesh("v -1000 -1000 0\nv 1000 -1000 0\nv 1000 1000 0\nv -1000 1000 0\nf 1 2 3\nf 1 3 4\n");
			IwPolyBrep poly = ObjMesh("v 50 50 -5\nv 51 50 -5\nv 50 51 -5\nf 1 2 3\n").CreatePolyBrepFromMesh(true);
			var exec = new IwShellingExec(1.0) { ShellDistance = -10 };
			var smoother = new IwTrianglePolygonSmoothing(poly);
			IwPolyVertex vertex = poly.GetPolyVertices()[0];

			var moves = new System.Collections.Generic.List<int>();
			foreach (var slide in new[] { new IwVector3d(0, 0, 1), new IwVector3d(1, 0, 0) })
			{
				var slider = new IwOffsetDistanceSlider(slide);
				smoother.MeasurePointForSlider(vertex.Point, plane, exec.ShellDistance, false, slider);
				var move = new System.Collections.Generic.Dictionary<IwPolyVertex, double>();
				exec.FindOptimalSliderDistance(smoother, vertex, slider, plane, move);
				moves.Add(move.Count == 0 ? 0 : (int)Math.Round(move[vertex]));
			}
			Assert.Equal(new[] { 5, 0 }, moves);
		}

		/// <summary>
		/// The quad wrap's last step, projecting its vertices onto the offset mesh along their
		/// normals, on a triangle beside the mesh that no ray hits: its vertices stay where they are.
		/// </summary>
		[Fact]
		public void ProjectingAWrapOntoAMesh_LeavesVerticesItMissesWhereTheyAre()
		{
			IwMesh plane = ObjMesh("v -10 -10 0\nv 10 -10 0\nv 10 10 0\nv -10 10 0\nf 1 2 3\nf 1 3 4\n");
			IwPolyBrep poly = ObjMesh("v 50 50 5\nv 51 50 5\nv 50 51 5\nf 1 2 3\n").CreatePolyBrepFromMesh(true);

			poly.ProjectConstrainedVerticesToMesh(plane);

			Assert.Equal(new[] { 151.0, 15.0 }, new[] { poly.GetPolyVertices().Sum(v => v.Point.x), poly.GetPolyVertices().Sum(v => v.Point.z) });
		}

		/// <summary>
		/// A strut edge from a corner of the kernel's 10 x 10 rectangle sheet to a vertex inside it
		/// (both uses in the face's one loop), removed as the quad conversion removes its topological
		/// edges: the face keeps its 4 edges and its 10 x 10 extent.
		/// </summary>
		[Fact]
		public void RemovingAStrutEdgeInsideAFace_KeepsTheFaceOuterLoop()
		{
			IwBrep brep = IwPrimitiveCreation.CreateRectangle(1e-6, 10, 10, new IwAxis2Placement(new IwVector3d(0, 0, 0)));
			brep.EditingEnabled = true;
			IwFace face = brep.GetFaces()[0];
			IwVertex corner = brep.GetVertices().First(v => v.Point.Length() < 1e-9);
			brep.MakeVertexLoop(face, new IwVector3d(5, 5, 0), out IwLoop _, out IwVertex inside);
			var line = new IwLine(3, corner.Point, inside.Point);
			brep.MakeEdgeInFace(face, corner, inside, line, null, line.NaturalInterval,
				IwOrientationType.SameOrientation, 1e-6, out IwEdge _, out IwLoop _, out IwFace _);
			int strutEdges = face.GetEdges().Size;

			brep.RemoveTopologicalEdgesAndVertices(false);

			var extent = new IwExtent3d();
			face.CalculateBoundingBox(ref extent);
			Assert.Equal((5, 1, 4), (strutEdges, brep.GetFaces().Size, face.GetEdges().Size));
			Assert.Equal((10.0, 10.0), (Math.Round(extent.Max.x - extent.Min.x, 6), Math.Round(extent.Max.y - extent.Min.y, 6)));
		}

		private static IwMesh ObjMesh(string obj)
		{
			IwMesh.ReadFromWavefrontObjFile(null, 1e-6, true, out IwMesh mesh, new IwTArray<IwMaterialDefinition>(), new System.IO.MemoryStream(Encoding.ASCII.GetBytes(obj)));
			return mesh;
		}

		/// <summary>
		/// The quad wrap's fields (QuadWrapMesh's steps up to OptimizePositions) on a flat 40 x 40
		/// grid with quad size 4: a direction field with no singular face, and one lattice on which
		/// the two ends of every edge agree, about one lattice point per quad (11 x 11).
		/// </summary>
		[Fact]
		public void QuadWrapFields_OnAFlatGrid_FormOneLatticeOfTheQuadSize()
		{
			var obj = new StringBuilder();
			int n = 80;
			for (int j = 0; j <= n; j++) for (int i = 0; i <= n; i++) obj.AppendLine(FormattableString.Invariant($"v {i * 0.5} {j * 0.5} 0"));
			for (int j = 0; j < n; j++) for (int i = 0; i < n; i++) { int a = j * (n + 1) + i + 1; obj.AppendLine($"f {a} {a + 1} {a + n + 2}"); obj.AppendLine($"f {a} {a + n + 2} {a + n + 1}"); }
			IwMesh.ReadFromWavefrontObjFile(null, 1e-6, true, out IwMesh mesh, new IwTArray<IwMaterialDefinition>(), new System.IO.MemoryStream(Encoding.ASCII.GetBytes(obj.ToString())));
			new IwQuadWrapWithCurvature(mesh, 4, true, false, 0).CreateOneToOneNormalPointMapping(mesh);
			IwTArray<double> areas = IwMeshStats.ComputeDualVertexAreas(mesh);
			var res = new IwMultiResolutionHierarchy(mesh, IwMeshAdjacencyMatrix.CreateAdjacencyMatrixUniform(mesh), areas, 4);
			res.Build(true);
			res.ResetSolution();
			res.ClearConstraints();
			var optimizer = new IwWrapOptimizer(res, false) { OrientationSymmetry = 4, PositionSymmetry = 4 };
			optimizer.OptimizeOrientations(-1);
			var singular = new System.Collections.Generic.Dictionary<int, int>();
			optimizer.ComputeOrientationSingularities(singular);
			optimizer.OptimizePositions(-1);

			var lattice = new System.Collections.Generic.HashSet<(long, long)>();
			IwTArray<IwVector3d> V = mesh.VertexPoints, N = mesh.NormalVectors, Q = res.m_Q[0], O = res.m_O[0];
			int apart = 0;
			for (int i = 0; i < V.Size; i++)
			{
				lattice.Add(((long)Math.Round(O[i].x), (long)Math.Round(O[i].y)));
				for (int k = 0; k < res.m_adjs[0].GetValencyForIndex(i); k++)
				{
					int j = res.m_adjs[0].GetIndexForNeighbor(i, k);
					IwWrapOptimizer.compat_position_extrinsic_4(V[i], N[i], Q[i].Unitized(), O[i], 4, V[j], N[j], Q[j].Unitized(), O[j], 4, out IwVector3d a, out IwVector3d b);
					if ((a - b).Length() > 1e-6)
						apart++;
				}
			}
			Assert.Empty(singular);
			Assert.Equal(0, apart);
			Assert.InRange(lattice.Count, 100, 144);
		}

		/// <summary>
		/// The lamina topology of a strip of six unit quads whose lower side (x 0 to 6) lies on a
		/// model and meets a model vertex at x 2, with its faces listed from the fourth on, so the
		/// boundary is traced from x 3 forward and then back: the side is split at x 2 into two
		/// curves of 2 and 4 edges.
		/// </summary>
		[Fact]
		public void LaminaTopology_TracedBackOverAModelVertex_SplitsTheBoundaryThere()
		{
			var obj = new StringBuilder();
			for (int j = 0; j <= 1; j++) for (int i = 0; i <= 6; i++) obj.AppendLine($"v {i} {j} 0");
			foreach (int i in new[] { 4, 5, 6, 1, 2, 3 }) obj.AppendLine($"f {i} {i + 1} {i + 8} {i + 7}");
			var prep = new IwPrepareMeshOnBreps(ObjMesh(obj.ToString()), new IwTArray<IwBrep>(), 1e-6, 1e-3, 1, 1, 1);
			prep.PointClassificationsOnPoly = new IwDictionary<IwPolyVertex, LTClassification>();
			foreach (IwPolyVertex v in prep.OrganicMesh.GetPolyVertices().Where(v => v.Point.y == 0))
				prep.PointClassificationsOnPoly.Add(v, new LTClassification { EntityType = v.Point.x == 2 ? IwBrepEntityType.Vertex : IwBrepEntityType.Face });

			var topology = new IwLaminaTopologyOnPolyBrep(prep);

			Assert.Equal(new[] { 2, 4 }, topology.GetAllCurves().Select(c => c.EdgeList.Size).ToArray());
		}
	}
}
