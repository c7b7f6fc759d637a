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
	}
}
