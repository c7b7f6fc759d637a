using System;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Commands
{
	/// <summary>
	/// The brep primitive commands, made in an open document, build their solids (GetPrimitiveBrep,
	/// which the command's execution places in its result object) through the kernel's revolved
	/// primitives: each is one closed solid whose volume is the formula's.
	/// </summary>
	public class PrimitiveCommandTests
	{
		// An open document as the program makes one (PlatformContext under the open-context
		// container), with repaints off as in the headless workers.
		private static PartHistoryContainer OpenPart()
		{
			GlobalCore.RepaintAllViewsDisabled = true;
			Global.OpenContextContainer = new PlatformContextContainer("Commands");
			var context = new PlatformContext();
			Global.OpenContextContainer.AddChild(context);
			Global.OpenContext = context;
			return context.GetPartForGeometryCreation();
		}

		// Volume from the tessellation, as the kernel's tests take it; facets of at most a
		// quarter unit keep the chord error within a few parts in a thousand.
		private static double Volume(IwBrep brep)
		{
			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double _, out double dVolume, out IwVector3d _,
				new IwTArray<IwVector3d>());
			return dVolume;
		}

		/// <summary>
		/// The bounds the MCP helper reads of a box object (get_object_bounds: AssemblyTransforms'
		/// authored local bounds, the brep's box of its vertices, edges and faces) are its sides.
		/// </summary>
		[Fact]
		public void Box_BoundsAreItsSides()
		{
			var box = new CreateBrepBoxCmd(OpenPart())
			{
				XLength = new Distance(10), YWidth = new Distance(20), ZHeight = new Distance(30)
			};
			var boxObject = new VPGARealBrepObject(box);
			boxObject.SetBrepPreservingMaterials(box.GetPrimitiveBrep());

			IwVector3d size = AssemblyTransforms.AuthoredLocalBounds(boxObject).DiagonalVector;

			Assert.Equal(10, size.x, 9);
			Assert.Equal(20, size.y, 9);
			Assert.Equal(30, size.z, 9);
		}

		[Fact]
		public void Cone_IsAClosedSolidWithTheFrustumVolume()
		{
			var cone = new CreateBrepConeCmd(OpenPart())
			{
				BottomRadius = new Distance(5), TopRadius = new Distance(2), Height = new Distance(10)
			};

			IwBrep brep = cone.GetPrimitiveBrep();

			Assert.True(brep.IsManifoldSolid());
			Assert.Equal(3, brep.GetFaces().Size);
			Assert.Equal(Math.PI * 10 / 3 * (25 + 10 + 4), Volume(brep), 0.002 * Math.PI * 10 / 3 * 39);
		}

		[Fact]
		public void SphereQuarter_IsClosedByItsTwoEndFacesWithAQuarterOfTheVolume()
		{
			var sphere = new CreateBrepSphereCmd(OpenPart())
			{
				SphereRadius = new Distance(5), EndAngleDegrees = new Angle(AngleUnits.Degrees, 90)
			};

			IwBrep brep = sphere.GetPrimitiveBrep();

			Assert.True(brep.IsManifoldSolid());
			Assert.Equal(3, brep.GetFaces().Size);
			double dExpected = 4.0 / 3.0 * Math.PI * 125 / 4;
			Assert.Equal(dExpected, Volume(brep), 0.002 * dExpected);
		}

		[Fact]
		public void Torus_IsAClosedSolidWithTheTorusVolume()
		{
			var torus = new CreateBrepTorusCmd(OpenPart())
			{
				MajorRadius = new Distance(10), MinorRadius = new Distance(2)
			};

			IwBrep brep = torus.GetPrimitiveBrep();

			Assert.True(brep.IsManifoldSolid());
			double dExpected = 2 * Math.PI * Math.PI * 10 * 4;
			Assert.Equal(dExpected, Volume(brep), 0.003 * dExpected);
		}

		/// <summary>
		/// Placed by its start face (XYZ), the torus moves back along X by its major radius, so the
		/// start of its ring lies on the placement's point: the solid's centre is where the placed
		/// frame's origin is, at (-10, 0, 0) for major radius 10, and at the height it has unmoved.
		/// </summary>
		[Fact]
		public void TorusPlacedByItsStartFace_IsMovedBackAlongXByItsMajorRadius()
		{
			var part = OpenPart();
			var unmoved = new CreateBrepTorusCmd(part)
			{
				MajorRadius = new Distance(10), MinorRadius = new Distance(2),
				RelativePosition = IwRelativeTorusPosition.CenterOfBottom
			};
			var torus = new CreateBrepTorusCmd(part)
			{
				MajorRadius = new Distance(10), MinorRadius = new Distance(2),
				RelativePosition = IwRelativeTorusPosition.CenterOfStartFace
			};

			IwVector3d centre = Centre(torus.GetPrimitiveBrep());

			Assert.Equal(-10, centre.x, 6);
			Assert.Equal(0, centre.y, 6);
			Assert.Equal(Centre(unmoved.GetPrimitiveBrep()).z, centre.z, 6);
			Assert.Equal(torus.GetPrimitivePlacementAfterPositioning().Origin.x, centre.x, 6);
		}

		private static IwVector3d Centre(IwBrep brep)
		{
			var extent = new IwExtent3d();
			brep.CalculateBoundingBox(ref extent);
			return (extent.Min + extent.Max) * 0.5;
		}

		/// <summary>
		/// A quarter turn of the torus, capped: the side face runs once round its periodic minor
		/// circle, so the two uses of its seam edge need trims a period apart.
		/// </summary>
		[Fact]
		public void PartialTorus_IsClosedByItsEndCapsWithItsFractionOfTheVolume()
		{
			var torus = new CreateBrepTorusCmd(OpenPart())
			{
				MajorRadius = new Distance(10), MinorRadius = new Distance(2),
				EndAngleDegrees = new Angle(AngleUnits.Degrees, 90)
			};

			IwBrep brep = torus.GetPrimitiveBrep();

			Assert.True(brep.IsManifoldSolid());
			double dExpected = 2 * Math.PI * Math.PI * 10 * 4 / 4;
			Assert.Equal(dExpected, Volume(brep), 0.003 * dExpected);
		}

		/// <summary>
		/// Without cap ends a partial cone is the open sheet of its surfaces: the sector faces at
		/// top and bottom and the slanted face, and no faces where the turn starts and ends.
		/// </summary>
		[Fact]
		public void PartialConeWithoutCapEnds_IsAnOpenSheet()
		{
			var cone = new CreateBrepConeCmd(OpenPart())
			{
				BottomRadius = new Distance(5), TopRadius = new Distance(2), Height = new Distance(10),
				EndAngleDegrees = new Angle(AngleUnits.Degrees, 90), CapEnds = false
			};

			IwBrep brep = cone.GetPrimitiveBrep();

			Assert.False(brep.IsManifoldSolid());
			Assert.Equal(3, brep.GetFaces().Size);
		}

		/// <summary>
		/// The offset distance moves the sphere's surface outwards: a radius 5 sphere offset by 1
		/// has the volume of a radius 6 sphere.
		/// </summary>
		[Fact]
		public void OffsetSphere_HasTheVolumeOfTheLargerRadius()
		{
			var sphere = new CreateBrepSphereCmd(OpenPart())
			{
				SphereRadius = new Distance(5), OffsetDistance = new Distance(1)
			};

			IwBrep brep = sphere.GetPrimitiveBrep();

			Assert.True(brep.IsManifoldSolid());
			double dExpected = 4.0 / 3.0 * Math.PI * 216;
			Assert.Equal(dExpected, Volume(brep), 0.002 * dExpected);
		}
	}
}
