using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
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
	}
}
