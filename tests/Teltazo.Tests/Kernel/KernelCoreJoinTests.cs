/*
 * Checks separate kernel behaviours, each test standing alone with no shared state. The numeric
 * integrators are checked against closed-form results, and point and curvature solves against a
 * plane, a cylinder, a torus and a bilinear square. A point solve runs over a box brep. Material
 * definitions are checked for change-notification batching and double-sided rendering, tags for
 * nesting, a 2D extent for corner touching, and enums for members that must alias each other or
 * keep fixed values.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// The integrators, the point/surface foot equations, the PBR material notifications, nested
	/// tags and the enum joins that the kernel's callers rest on.
	/// </summary>
	public class KernelCoreJoinTests
	{
		/// <summary>
		/// The integrand is sin t, so over [0, π] the exact integral is -cos π + cos 0 = 2.
		/// </summary>
		private sealed class SineIFEO : IwIntegFuncEvalObj
		{
			public override void Evaluate(double dT, out double rdResult) { rdResult = Math.Sin(dT); }
		}

		/// <summary>y1' = y2, y2' = -y1, y3' = 1 (indexed from 1, as the integrator hands them).</summary>
		private sealed class OscillatorODE : IwODEIntegFuncEvalObj
		{
			/// <summary>
			/// The assertions show that y[k] of the caller's zero-based array arrives here as
			/// component k + 1.
			/// </summary>
			public override void Evaluate(double dT, IwTArray<double> rYValues, IwTArray<double> rDyDxValues)
			{
				rDyDxValues[1] = rYValues[2];
				rDyDxValues[2] = -rYValues[1];
				rDyDxValues[3] = 1.0;
			}
		}

		[Theory]
		[InlineData(IwIntegratorAlgorithmType.RombergIntegration)]
		[InlineData(IwIntegratorAlgorithmType.SimpsonsIntegration)]
		public void Integrator_IntegratesSineOverHalfPeriod(IwIntegratorAlgorithmType eAlgorithm)
		{
			// Both algorithms run to a tolerance of 1e-10 and must match the exact value 2 to nine
			// decimal places.
			new IwIntegrator(new SineIFEO()).IntegrateIt(0.0, Math.PI, eAlgorithm, 1e-10, out double dIntegral);
			Assert.Equal(2.0, dIntegral, 9);
		}

		[Fact]
		public void ODEIntegrator_FollowsTheOscillatorToAQuarterPeriod()
		{
			var y = new IwTArray<double>(3, 3);
			// With the start state (0, 1, 0), the solution is Y1 = sin t, Y2 = cos t and Y3 = t,
			// so at π/2 it is (1, 0, π/2).
			y[1] = 1.0;
			// Each component gets a scale of 1 for the integrator's error control.
			var scale = new IwTArray<double>(3, 3);
			for (int i = 0; i < 3; i++)
				scale[i] = 1.0;
			// The integrator advances y in place from t = 0 to π/2 with a first step of π/4 and
			// returns the number of good steps in lGood.
			new IwODEIntegrator(new OscillatorODE(), 10000, 1e-24).RungeKuttaODEIntegrate(y, 0.0, Math.PI / 2, 1e-10, Math.PI / 4, 0.0, out int lGood, out _, scale);
			Assert.Equal(1.0, y[0], 8);
			Assert.Equal(0.0, y[1], 8);
			Assert.Equal(Math.PI / 2, y[2], 12);
			Assert.True(lGood > 1);
		}

		[Fact]
		public void SurfaceLocalPointSolve_Normalize_FindsTheFootOnAPlane()
		{
			var plane = new IwBSPlane(new IwVector3d(0, 0, 0), new IwVector3d(0, 0, 1));
			var domain = new IwExtent2d(new IwVector2d(-100, -100), new IwVector2d(100, 100));
			var test = new IwVector3d(1, 2, 5);
			IwSolution solution = new IwSolution();
			// The plane is z = 0, so the foot of (1, 2, 5) is (1, 2, 0). The solve starts from uv
			// (0, 0), inside the ±100 domain.
			plane.LocalPointSolve(domain, IwSolverOperationType.Normalize, test, new IwVector2d(0, 0), out bool bFound, ref solution);
			Assert.True(bFound);
			plane.EvaluatePoint(new IwVector2d(solution.m_vStart[0], solution.m_vStart[1]), out IwVector3d foot);
			Assert.True(foot.DistanceBetween(new IwVector3d(1, 2, 0)) < 1e-6, foot.ToString());
		}

		[Fact]
		public void SurfaceEvaluateGeometric_WideCylinder_KeepsTheTwoPrincipalCurvaturesApart()
		{
			// A cylinder of radius 1000 bends by 1/1000 around its axis and not at all along it.
			var cylinder = new IwCylinder(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0), 1000.0, 0.0, 360.0, 10.0, false, false);
			// Only k1 and k2 are kept. Their order and signs are not fixed, so the checks compare
			// their difference and the smaller magnitude: one must be 1/1000 and the other 0.
			cylinder.EvaluateGeometric(new IwVector2d(45.0, 5.0), false, false, out _, out _, out double k1, out double k2, out _, out _, out _, out _);
			Assert.True(Math.Abs(Math.Abs(k1 - k2) - 0.001) < 1e-9, k1 + " " + k2);
			Assert.True(Math.Min(Math.Abs(k1), Math.Abs(k2)) < 1e-9, k1 + " " + k2);
		}

		[Fact]
		public void TorusBoundingBox_OfAFullRingBand_HoldsThePointHalfWayRound()
		{
			// u runs the whole ring, v only a quarter of the tube: the box must still hold the ring.
			var torus = new IwTorus(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0),
				new IwPeriodicUVDomain(new IwVector2d(0, 0), new IwVector2d(360, 90)), 10.0, 2.0, false);
			var domain = new IwExtent2d(new IwVector2d(0, 0), new IwVector2d(360, 90));
			var box = new IwExtent3d();
			// Bounding the whole domain must also cover the interior point at u = 90, v = 45, not
			// just the domain's edges.
			torus.CalculateBoundingBox(domain, ref box);
			torus.EvaluatePoint(new IwVector2d(90, 45), out IwVector3d point);
			Assert.True(new IwExtent3d(point).IsContainedBy(box));
		}

		[Fact]
		public void IsoBoundaryOffset_OnASquare_StepsInsideByTheDistance()
		{
			// A 10 by 10 square on u, v in [0, 1]: 2 inside the u = 0 side is u = 0.2.
			IwBSplineSurface.CreateBilinearSurface(new IwVector3d(0, 0, 0), new IwVector3d(10, 0, 0), new IwVector3d(0, 10, 0), new IwVector3d(10, 10, 0), out IwBSplineSurface surface);
			var boundary = new IwSurfaceIsoBoundary(surface, 1e-6, 0);
			// 2 inside a side 10 long is a fifth of the way across the unit parameter range, so 2
			// / 10 = 0.2.
			boundary.ComputeOffsetIsoParameter(2.0, 5, out double dIsoParameter);
			Assert.Equal(0.2, dIsoParameter, 6);
		}

		[Fact]
		public void TopologySolver_BrepPointSolve_FindsTheTopFaceOfABoxBelowThePoint()
		{
			IwBrep brep = new IwBrep();
			new IwPrimitiveCreation(brep.InfiniteRegion).CreateBox(2.0, 2.0, 2.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));
			// The box's top height is read from its vertices, so the test does not depend on where
			// the placement puts the box.
			double dTop = double.MinValue;
			foreach (IwVertex vertex in brep.GetVertices())
				dTop = Math.Max(dTop, vertex.Point.z);
			var solutions = new IwSolutionArray(8);
			// A point above the middle of the box: the nearest place on the brep is on its top face.
			IwVector3d point = new IwVector3d(0.0, 0.0, 10.0);
			// Adding one eighth of each of the eight corners' x and y moves the point over the
			// box's centre, while z stays at 10.
			foreach (IwVertex vertex in brep.GetVertices())
				point = new IwVector3d(point.x + vertex.Point.x / 8.0, point.y + vertex.Point.y / 8.0, point.z);
			IwTopologySolver.BrepPointSolve(brep, point, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, 1e-6, 1.7976931348623158e+307, null, solutions);
			Assert.True(solutions.Size > 0);
			Assert.IsType<IwFace>(solutions[0].m_apObjects[0]);
			// The minimum distance straight down to the top face is 10 minus the top z.
			Assert.Equal(10.0 - dTop, solutions[0].m_vStart.m_dSolutionValue, 6);
		}

		[Fact]
		public void MaterialDefinition_DeferredNotificationsRaiseChangedOnceAtTheEnd()
		{
			var definition = new IwMaterialDefinition("m");
			int lCount = 0;
			definition.Changed += (s, e) => lCount++;
			// Scopes nest: nothing fires until the outer scope is disposed. The two NotifyChanged
			// calls then raise Changed once, and later calls fire at once.
			using (definition.DeferChangeNotifications())
			{
				using (definition.DeferChangeNotifications())
					definition.NotifyChanged();
				definition.NotifyChanged();
				Assert.Equal(0, lCount);
			}
			Assert.Equal(1, lCount);
			definition.NotifyChanged();
			Assert.Equal(2, lCount);
		}

		[Fact]
		public void MaterialDefinition_RendersDoubleSidedUnlessAuthored_AndACopyKeepsThePbrValues()
		{
			var definition = new IwMaterialDefinition("m");
			Assert.True(definition.ResolveDoubleSidedForRendering());
			// Setting the flag explicitly both overrides the double-sided default and marks it as
			// authored; the copy constructor keeps both, along with the base colour.
			definition.SetDoubleSided(false);
			Assert.False(definition.ResolveDoubleSidedForRendering());
			Assert.True(definition.DoubleSidedExplicitlyAuthored);
			definition.BaseColorFactor = new IwVector4d(0.1, 0.2, 0.3, 0.5);
			var copy = new IwMaterialDefinition(definition);
			Assert.False(copy.ResolveDoubleSidedForRendering());
			Assert.Equal(0.5, copy.BaseColorFactor.Value.w, 12);
		}

		[Fact]
		public void TagAttribute_NestingMovesThePrimaryTagDown()
		{
			Guid face = Guid.NewGuid(), extrude = Guid.NewGuid();
			var tag = new IwTagAttribute(IwTagAttribute.TypeTag.CreatedBy, face, 7);
			// The new GUID, ordinal 2 and type 1 become the primary tag; the earlier ordinal 7 and
			// face GUID move to the secondary slots.
			tag.AddNestingToTag(extrude, 2, 1);
			Assert.Equal(extrude, tag.FirstGUID);
			Assert.Equal(2, tag.FirstOrdinal);
			Assert.Equal(1, tag.FirstTagType);
			Assert.Equal(7, tag.SecondOrdinal);
			Assert.Equal(face, tag.m_gSecondaryGUID);
		}

		[Fact]
		public void Extent2d_CornerTouchIsTellApartFromASharedSide()
		{
			var a = new IwExtent2d(new IwVector2d(0, 0), new IwVector2d(1, 1));
			// Meeting only at corner (1, 1) counts as a corner touch; sharing the side x = 1 from
			// y = 0 to 1 does not.
			Assert.True(a.IsTouchingOnePointAt2DCorner(new IwExtent2d(new IwVector2d(1, 1), new IwVector2d(2, 2))));
			Assert.False(a.IsTouchingOnePointAt2DCorner(new IwExtent2d(new IwVector2d(1, 0), new IwVector2d(2, 1))));
		}

		[Fact]
		public void EnumJoins_KeepStoredNumbersAndAppendNewStates()
		{
			// Aliased members must stay equal, PartialSuccess must keep the number 2, and Drop
			// must come after RayfireWithNormal.
			Assert.Equal(IwStatus.Success, IwStatus.ProceedStatus);
			Assert.Equal(2, (int)IwStatus.PartialSuccess);
			Assert.Equal(IwSolverOperationType.Minimize, IwSolverOperationType.Closest);
			Assert.Equal(IwSolverOperationType.Drop, IwSolverOperationType.Locate);
			Assert.True(IwSolverOperationType.Drop > IwSolverOperationType.RayfireWithNormal);
			Assert.Equal(IwContinuityType.MathContinuityInfinity, IwContinuityType.Continuous);
			Assert.Equal(IwOrientationType.SameOrientation, IwOrientationType.CounterClockwise);
			Assert.Equal(IwPointClassType.Unknown, IwPointClassType.External);
		}
	}
}
