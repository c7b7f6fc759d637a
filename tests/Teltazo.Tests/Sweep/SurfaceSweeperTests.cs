using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Xunit;

namespace Teltazo.Tests.Sweep
{
	/// <summary>
	/// Rail sweeps as the program runs them: the two-rail sweep that IwMTNCompositeFace builds a
	/// four-sided face with, the N-rail sweep and the single-rail sweep of the wrap-around command.
	/// </summary>
	public class SurfaceSweeperTests
	{
		static IwBSplineCurve Curve(int degree, params double[] xyz)
		{
			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			for (int i = 0; i < xyz.Length; i += 3)
				points.Add(new IwVector3d(xyz[i], xyz[i + 1], xyz[i + 2]));
			IwBSplineCurve.CreateControlPointCurve(3, degree, points, null, false, out IwBSplineCurve curve);
			return curve;
		}

		static IwVector3d At(IwBSplineSurface surface, double u, double v)
		{
			IwExtent2d d = surface.NaturalUVDomain;
			surface.EvaluatePoint(new IwVector2d(d.Min.x + u * (d.Max.x - d.Min.x), d.Min.y + v * (d.Max.y - d.Min.y)), out IwVector3d p);
			return p;
		}

		static void Near(IwVector3d expected, IwVector3d actual, double tolerance)
		{
			Assert.True(expected.DistanceBetween(actual) < tolerance, $"({actual.x}, {actual.y}, {actual.z}) is not ({expected.x}, {expected.y}, {expected.z})");
		}

		// An arch over x = 0..5 at y = 0, 1.5 high at its middle.
		static IwBSplineCurve Arch() => Curve(2, 0, 0, 0, 2.5, 0, 3, 5, 0, 0);

		[Fact]
		public void TwoRailSweep_SpansTheRails_AndScalesTheProfileOnlyAcrossThem()
		{
			IwTArray<IwBSplineCurve> profiles = new IwTArray<IwBSplineCurve>();
			profiles.Add(Arch());
			// The rails open from 5 to 8 apart.
			IwBSplineSurface surface = IwSurfaceSweeper.CreateBasicTwoRailSweepWith3DTol(profiles,
				Curve(1, 0, 0, 0, 0, 10, 0), Curve(1, 5, 0, 0, 8, 10, 0), 1e-3, 0, 0);

			Assert.NotNull(surface);
			Near(new IwVector3d(0, 0, 0), At(surface, 0, 0), 1e-6);
			Near(new IwVector3d(0, 10, 0), At(surface, 1, 0), 1e-6);
			Near(new IwVector3d(5, 0, 0), At(surface, 0, 1), 1e-6);
			Near(new IwVector3d(8, 10, 0), At(surface, 1, 1), 1e-6);
			// Halfway the rails are 6.5 apart; the arch keeps its height.
			Near(new IwVector3d(3.25, 5, 1.5), At(surface, 0.5, 0.5), 1e-3);
		}

		[Fact]
		public void NRailSweep_BlendsNeighbouringProfiles()
		{
			IwNRailSweeper sweeper = new IwNRailSweeper(1e-3, 1.0);
			sweeper.SetBlendDegree(1);
			IwTArray<IwBSplineCurve> rails = new IwTArray<IwBSplineCurve>();
			rails.Add(Curve(1, 0, 0, 0, 0, 10, 0));
			rails.Add(Curve(1, 5, 0, 0, 8, 10, 0));
			IwTArray<IwBSplineCurve> profiles = new IwTArray<IwBSplineCurve>();
			profiles.Add(Arch());
			profiles.Add(Curve(2, 0, 10, 0, 4, 10, 0, 8, 10, 0));
			IwTArray<double> bias = new IwTArray<double>();
			bias.Add(1.0);
			bias.Add(1.0);
			IwTArray<int> none = new IwTArray<int>();
			Assert.Equal(IwStatus.Success, sweeper.SetUpNRailSweepCurves(rails, new IwTArray<IwSurface>(), IwRailRotationType.NoRotation,
				new IwVector3d(0, 1, 0), new IwTArray<IwRailMorphingType>(), none, none, new IwTArray<double>(), none, profiles, bias, bias, 2, true));
			IwBSplineSurface surface = null;
			Assert.Equal(IwStatus.Success, sweeper.CreateRailSweep(ref surface, true));

			Near(new IwVector3d(8, 10, 0), At(surface, 1, 1), 1e-6);
			// Halfway between the arch and the flat profile the linear blend is half as high.
			Near(new IwVector3d(3.25, 5, 0.75), At(surface, 0.5, 0.5), 1e-3);
		}

		static IwBSplineCurve Circle(double radius, double z)
		{
			IwAxis2Placement frame = new IwAxis2Placement(new IwVector3d(0, 0, z), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
			IwBSplineCurve.CreateCircleSegment(3, frame, radius, 0.0, 360.0, IwNurbCircleParam.Quadric, out IwBSplineCurve circle);
			return circle;
		}

		// Skinning rational circles, exactly (tolerance 0) and approximately: the inner sections stay circles of their radius.
		// Four equal circles lie on a cylinder, so the approximation can drop knots across them.
		[Theory]
		[InlineData(0.0, 12.0)]
		[InlineData(1e-3, 10.0)]
		public void Skinning_KeepsRationalSectionsRound(double tolerance, double innerRadius)
		{
			IwTArray<IwBSplineCurve> sections = new IwTArray<IwBSplineCurve>();
			sections.Add(Circle(10, 0));
			sections.Add(Circle(innerRadius, 4));
			sections.Add(Circle(innerRadius, 8));
			sections.Add(Circle(10, 12));
			IwBSplineSurface.CreateSkinnedSurface(sections, false, IwSrfParamType.UDirection, tolerance, null, null, false, null, null, out IwBSplineSurface surface);

			Assert.NotNull(surface);
			// u runs along the sections: the end sections are circles of radius 10 at z = 0 and 12.
			Near(new IwVector3d(10, 0, 0), At(surface, 0, 0), 1e-3);
			Near(new IwVector3d(10, 0, 12), At(surface, 0, 1), 1e-3);
			for (int i = 1; i < 8; i++)
			{
				IwVector3d p = At(surface, i / 8.0, 1);
				Near(new IwVector3d(p.x, p.y, 12), p, 1e-3);
				Assert.InRange(System.Math.Sqrt(p.x * p.x + p.y * p.y), 10 - 1e-3, 10 + 1e-3);
			}
			// The surface passes through the inner sections: at their height the points lie on a circle of their radius.
			for (int j = 1; j < 60; j++)
			{
				IwVector3d p = At(surface, 0.37, j / 60.0);
				if (System.Math.Abs(p.z - 4) < 1e-2 || System.Math.Abs(p.z - 8) < 1e-2)
					Assert.InRange(System.Math.Sqrt(p.x * p.x + p.y * p.y), innerRadius - 2e-2, innerRadius + 2e-2);
			}
		}

		// With a loose tolerance knots are removed and the sections refitted; the surface stays within the tolerance
		// of the waisted body r = 10 + 2 sin(z / 3) that the nine sections lie on.
		[Fact]
		public void Skinning_WithinTolerance_StaysOnTheSections()
		{
			IwTArray<IwBSplineCurve> sections = new IwTArray<IwBSplineCurve>();
			for (int k = 0; k < 9; k++)
				sections.Add(Circle(10 + 2 * System.Math.Sin(k * 0.5), k * 1.5));
			IwBSplineSurface.CreateSkinnedSurface(sections, false, IwSrfParamType.UDirection, 0.3, null, null, false, null, null, out IwBSplineSurface surface);

			for (int j = 0; j <= 40; j++)
				for (int i = 0; i <= 8; i++)
				{
					IwVector3d p = At(surface, i / 8.0, j / 40.0);
					Assert.InRange(System.Math.Sqrt(p.x * p.x + p.y * p.y), 10 + 2 * System.Math.Sin(p.z / 3) - 0.3, 10 + 2 * System.Math.Sin(p.z / 3) + 0.3);
				}
		}

		[Fact]
		public void SingleRailSweep_TurnsTheProfileWithTheRail()
		{
			IwAxis2Placement frame = new IwAxis2Placement(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
			IwBSplineCurve.CreateCircleSegment(3, frame, 10.0, 0.0, 90.0, IwNurbCircleParam.Quadric, out IwBSplineCurve quarter);
			IwSurfaceSweeper sweeper = new IwSurfaceSweeper(1e-4, 2.0, 0.0, 0.0);
			sweeper.SetSurfaceInterpolation(IwSurfaceInterpolationType.UniformAddaptive);
			sweeper.SetDoOneIteration(true);
			IwTArray<IwBSplineCurve> rails = new IwTArray<IwBSplineCurve>();
			rails.Add(quarter);
			IwTArray<IwRailRotationType> rotation = new IwTArray<IwRailRotationType>();
			rotation.Add(IwRailRotationType.WithCurve);
			IwTArray<IwBSplineCurve> profiles = new IwTArray<IwBSplineCurve>();
			// An arch standing across the rail start, 1 high at the rail.
			profiles.Add(Curve(2, 9, 0, 0, 10, 0, 2, 11, 0, 0));
			IwTArray<double> bias = new IwTArray<double>();
			bias.Add(1.0);
			IwTArray<IwSurface> noSurfaces = new IwTArray<IwSurface>();
			noSurfaces.Add(null);
			Assert.Equal(IwStatus.Success, sweeper.SetUpSweepCurves(rails, rotation, new IwVector3d(0, 1, 0), noSurfaces, profiles, bias, bias));
			IwBSplineSurface surface = null;
			Assert.Equal(IwStatus.Success, sweeper.CreateRailSweep(ref surface, false));

			// u runs along the rail: a quarter turn on, the arch stands across the rail end.
			Near(new IwVector3d(9, 0, 0), At(surface, 0, 0), 1e-6);
			Near(new IwVector3d(0, 9, 0), At(surface, 1, 0), 1e-6);
			Near(new IwVector3d(0, 11, 0), At(surface, 1, 1), 1e-6);
			// Halfway the arch top is over the rail at 45 degrees.
			double c = 10.0 * System.Math.Sqrt(0.5);
			Near(new IwVector3d(c, c, 1), At(surface, 0.5, 0.5), 1e-3);
		}
	}
}
