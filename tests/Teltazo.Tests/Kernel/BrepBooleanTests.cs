using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// The brep boolean as the feature executive applies a cut to its brep: a rectangle swept
	/// through a box and subtracted from it (IwMerge.ManifoldBoolean).
	/// </summary>
	public class BrepBooleanTests
	{
		[Fact]
		public void BoxMinusPrismThroughIt_IsABoxWithAThroughHole()
		{
			IwBrep box = new IwBrep();
			box.SetTolerance(1e-4, false);
			new IwPrimitiveCreation(box.InfiniteRegion).CreateBox(10.0, 10.0, 10.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));

			// A 3 x 3 rectangle on the box's bottom face, its sides on whole units.
			var profile = new IwTArray<IwCurve>();
			IwVector3d[] corners = { new(2, 3, 0), new(5, 3, 0), new(5, 6, 0), new(2, 6, 0) };
			for (int i = 0; i < 4; i++)
				profile.Add(new IwLine(3, corners[i], corners[(i + 1) % 4]));
			var shapes = new IwFeatureShapeSet(profile, new IwAxis2Placement(new IwVector3d(0, 0, 0)), IwShapeSweepType.Parallel,
				new IwVector3d(0, 0, 1), 0.0, 0.0);
			var executive = new IwFeatureExecutive(box, Guid.NewGuid());
			executive.AddShapeSet(shapes);
			var extent = new IwExtent3d();
			box.CalculateBoundingBox(ref extent);

			IwBrep result = null;
			executive.BuildSweepThroughBox(1e-4, extent, shapes, true, true, ref result);

			Assert.NotNull(result);
			Assert.True(result.IsManifoldSolid());
			Assert.Equal(6 + 4, result.GetFaces().Size);
			result.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 1.0, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			Assert.Equal(1000.0 - 3 * 3 * 10, dVolume, 6);
		}

		/// <summary>
		/// Two 10 x 10 x 10 boxes, the second moved by (5, 5, 5), combined as the boolean command
		/// (018 BrepBooleanCmd) combines its bodies: one closed solid with the faces, edges and
		/// vertices of the union, difference or intersection, and nothing left of the removed faces.
		/// </summary>
		[Theory]
		[InlineData(IwBooleanOperationType.Union, 12, 30, 20, 1875.0)]
		[InlineData(IwBooleanOperationType.Difference, 9, 21, 14, 875.0)]
		[InlineData(IwBooleanOperationType.Intersection, 6, 12, 8, 125.0)]
		public void TwoOverlappingBoxes_GiveOneClosedSolid(IwBooleanOperationType operation, int faces, int edges, int vertices, double volume)
		{
			IwBrep Box(double corner)
			{
				IwBrep brep = new IwBrep();
				new IwPrimitiveCreation(brep.InfiniteRegion).CreateBox(10.0, 10.0, 10.0, new IwAxis2Placement(new IwVector3d(corner, corner, corner)));
				return brep;
			}
			IwBrep box = Box(0.0);

			new IwMerge(box, Box(5.0), box.Tolerance, IwMath.DegreesToRadians(10)).ManifoldBoolean(operation, out IwBrep result);

			Assert.True(result.IsManifoldSolid());
			Assert.Equal((faces, edges, vertices), (result.GetFaces().Size, result.GetEdges().Size, result.GetVertices().Size));
			result.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 1.0, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			Assert.Equal(volume, dVolume, 6);
		}

		/// <summary>
		/// A sphere r 5 and a cylinder r 5 h 10 standing on its centre are tangent along the equator:
		/// the merge takes the upper half-sphere and the cylinder's side for coincident
		/// faces, and only the edges lying on both may be imprinted. The union is the lower
		/// half-sphere under the cylinder.
		/// </summary>
		[Fact]
		public void SphereUnionCylinderStandingOnItsCentre_IsTheHalfSphereUnderTheCylinder()
		{
			IwBrep sphere = new IwBrep();
			new IwPrimitiveCreation(sphere.InfiniteRegion).CreateSphere(5.0, 0.0, 360.0, 0.0, 0.0, false, 0.0,
				new IwAxis2Placement(new IwVector3d(0, 0, 0)), true);
			IwBrep cylinder = new IwBrep();
			new IwPrimitiveCreation(cylinder.InfiniteRegion).CreateCone(10.0, 5.0, 5.0, 0.0, 360.0, false, 0.0,
				new IwAxis2Placement(new IwVector3d(0, 0, 0)), true);

			new IwMerge(sphere, cylinder, sphere.Tolerance, IwMath.DegreesToRadians(10)).ManifoldBoolean(IwBooleanOperationType.Union, out IwBrep result);

			Assert.True(result.IsManifoldSolid());
			result.ComputePreciseProperties(0.01, new IwVector3d(7, -5, 3), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
				out double _, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
			Assert.Equal(2.0 / 3.0 * Math.PI * 125.0 + Math.PI * 25.0 * 10.0, dVolume, 0.05);
		}

		/// <summary>
		/// A sphere r 5 minus a box 10 whose corner is at its centre is 7/8 of the
		/// sphere. The cut runs along a meridian into the pole, and the trim curve of that edge on
		/// the sphere is made by dropping points onto it: the point at the pole must not go to u 0,
		/// or the trim runs along the pole and the face neither tessellates nor bounds its area.
		/// </summary>
		[Fact]
		public void SphereMinusBoxCornerAtItsCentre_IsSevenEighthsOfTheSphere()
		{
			IwBrep sphere = new IwBrep();
			new IwPrimitiveCreation(sphere.InfiniteRegion).CreateSphere(5.0, 0.0, 360.0, 0.0, 0.0, false, 0.0,
				new IwAxis2Placement(new IwVector3d(0, 0, 0)), true);
			IwBrep box = new IwBrep();
			new IwPrimitiveCreation(box.InfiniteRegion).CreateBox(10.0, 10.0, 10.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));

			new IwMerge(sphere, box, sphere.Tolerance, IwMath.DegreesToRadians(10)).ManifoldBoolean(IwBooleanOperationType.Difference, out IwBrep result);

			Assert.True(result.IsManifoldSolid());
			double dExpected = 7.0 / 8.0 * 4.0 / 3.0 * Math.PI * 125.0;
			result.ComputePreciseProperties(0.001, new IwVector3d(7, -5, 3), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
				out double _, out double dPreciseVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
			Assert.Equal(dExpected, dPreciseVolume, 0.1);
			result.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.1, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			Assert.Equal(dExpected, dVolume, 0.1);
		}

		/// <summary>
		/// Two cylinders r 5 h 30 crossing at right angles through one centre, made as
		/// the cylinder command makes them (CreateBrepCylinderCmd: the cone in the identity frame,
		/// then moved by the centre of its middle), the second turned a quarter about y. Their
		/// sides meet in two ellipses crossing where the sides touch; the intersection is the
		/// Steinmetz solid 16/3 r^3, the union the two cylinders less it and the difference the
		/// first less it, in two pieces touching at (0, +-5, 0).
		/// </summary>
		[Theory]
		[InlineData(IwBooleanOperationType.Intersection, 16.0 / 3.0 * 125.0)]
		[InlineData(IwBooleanOperationType.Union, 2 * Math.PI * 25.0 * 30.0 - 16.0 / 3.0 * 125.0)]
		[InlineData(IwBooleanOperationType.Difference, Math.PI * 25.0 * 30.0 - 16.0 / 3.0 * 125.0)]
		public void TwoEqualCylindersCrossingAtRightAngles_GiveTheSteinmetzSolid(IwBooleanOperationType operation, double volume)
		{
			IwBrep Cylinder(bool turned)
			{
				IwBrep brep = new IwBrep();
				new IwPrimitiveCreation(brep.InfiniteRegion).CreateCone(30.0, 5.0, 5.0, 0.0, 360.0, false, 0.0, new IwAxis2Placement(false), true);
				brep.Transform(new IwAxis2Placement(new IwVector3d(0, 0, -15)));
				IwAxis2Placement turn = new IwAxis2Placement(false);
				if (turned)
					turn.RotateAboutAxisDegrees(90, IwVector3d.UnitY);
				brep.Transform(turn);
				return brep;
			}
			IwBrep upright = Cylinder(false);

			new IwMerge(upright, Cylinder(true), upright.Tolerance, IwMath.DegreesToRadians(10)).ManifoldBoolean(operation, out IwBrep result);

			Assert.True(result.IsManifoldSolid());
			result.ComputePreciseProperties(0.001, new IwVector3d(0, 0, 0), new IwMassPropertyBehavior(1.0, 0, 0, 0, 0, 0), false,
				out double _, out double dVolume, out double _, out IwVector3d _, new IwTArray<IwVector3d>());
			Assert.Equal(volume, dVolume, 0.5);
		}

		/// <summary>
		/// The boolean finds where a face's boundary crosses the other body's face by intersecting
		/// that boundary with the surface (IwSurfaceIntersector.intersect2SurfaceUVBoundaryCurves).
		/// A boundary of the Power Shell cavity rising through a box's top face near its vertex at
		/// z = 9.994 was missed: the Newton solve stopped with the two points 1e-10 to
		/// 2e-9 apart, and the crossing was dropped as not on the surface.
		/// </summary>
		[Fact]
		public void CubicRisingThroughTheTopFaceOfABox_CrossesIt()
		{
			IwBrep box = new IwBrep();
			box.SetTolerance(1e-6, false);
			new IwPrimitiveCreation(box.InfiniteRegion).CreateBox(10.0, 10.0, 10.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));
			IwFace top = null;
			foreach (IwFace face in box.GetFaces())
			{
				var faceBox = new IwExtent3d();
				face.CalculateBoundingBox(ref faceBox);
				if (faceBox.Min.z > 9.99)
					top = face;
			}
			var points = new IwTArray<IwVector3d>();
			points.Add(new IwVector3d(2.525347300229628, 1.01770276512468, 9.993849545099582));
			points.Add(new IwVector3d(2.5479875159052887, 1.0198821583146964, 10.003523273128515));
			points.Add(new IwVector3d(2.5914973022074035, 1.0295251131630163, 10.025749802801247));
			points.Add(new IwVector3d(2.640123212664902, 1.061306860946086, 10.063406045962335));
			points.Add(new IwVector3d(2.675164295988684, 1.0948114484419822, 10.096405646967701));
			IwBSplineCurve.CreateControlPointCurve(3, 3, points, null, false, out IwBSplineCurve curve);

			var crossings = new IwSolutionArray();
			top.Surface.GlobalCurveIntersect(top.Surface.NaturalUVDomain, curve, curve.NaturalInterval, 1e-6, crossings);

			Assert.Single(crossings);
			curve.EvaluatePoint(crossings[0].m_vStart[0], out IwVector3d crossing);
			Assert.Equal(10.0, crossing.z, 9);
		}

		/// <summary>
		/// The brep cutter (018 BrepCutterCmd, IwMerge.BrepCutter) keeping the stock inside the
		/// cutter. Stocks a sphere r 5 at the origin and a 10-box at (10, 10, 10); the cutter a
		/// 10-box at (4, 4, 4), whose box overlaps the sphere's but whose nearest corner is 4 * 3^0.5
		/// from its centre, so it misses the sphere and meets the 10-box in the 4-box at (10, 10, 10).
		/// </summary>
		[Fact]
		public void CutterMissingTheFirstStock_KeepsItsPartInsideTheSecondStock()
		{
			IwBrep sphere = new IwBrep();
			new IwPrimitiveCreation(sphere.InfiniteRegion).CreateSphere(5.0, 0.0, 360.0, 0.0, 0.0, false, 0.0,
				new IwAxis2Placement(new IwVector3d(0, 0, 0)), true);
			IwBrep Box(double corner)
			{
				IwBrep brep = new IwBrep();
				new IwPrimitiveCreation(brep.InfiniteRegion).CreateBox(10.0, 10.0, 10.0, new IwAxis2Placement(new IwVector3d(corner, corner, corner)));
				return brep;
			}
			var stocks = new IwTArray<IwBrep>();
			stocks.Add(sphere);
			stocks.Add(Box(10.0));
			var cutters = new IwTArray<IwBrep>();
			cutters.Add(Box(4.0));
			var stockInside = new IwTArray<IwBrep>();

			IwMerge.BrepCutter(false, true, false, stocks, cutters, new IwTArray<IwBrep>(), stockInside, new IwTArray<IwBrep>());

			Assert.Equal(1, stockInside.Size);
			var extent = new IwExtent3d();
			stockInside[0].CalculateBoundingBox(ref extent);
			Assert.Equal((10.0, 10.0, 10.0), (Math.Round(extent.Min.x, 6), Math.Round(extent.Min.y, 6), Math.Round(extent.Min.z, 6)));
			Assert.Equal((14.0, 14.0, 14.0), (Math.Round(extent.Max.x, 6), Math.Round(extent.Max.y, 6), Math.Round(extent.Max.z, 6)));
		}
}
}
