using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Xunit;

namespace Teltazo.Tests.Tessellation
{
	/// <summary>
	/// Properties of a brep taken from its tessellation (IwBrep.ComputeProperties through
	/// ConvertToPolyBrep), for a box away from the origin of computation, so that every face,
	/// the swept profile face included, adds to the signed volume and the barycentre.
	/// </summary>
	public class BrepTessellationTests
	{
		[Fact]
		public void OffsetBox_TessellatedAreaVolumeAndBarycentre_AreThoseOfTheBox()
		{
			IwBrep brep = new IwBrep();
			new IwPrimitiveCreation(brep.InfiniteRegion).CreateBox(2.0, 3.0, 4.0, new IwAxis2Placement(new IwVector3d(1, -2, 3)));

			brep.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 1.0, out double dArea, out double dVolume, out IwVector3d vBarycentre, new IwTArray<IwVector3d>());
			Assert.Equal(52.0, dArea, 6);
			Assert.Equal(24.0, dVolume, 6);
			Assert.Equal(2.0, vBarycentre.x, 6);
			Assert.Equal(-0.5, vBarycentre.y, 6);
			Assert.Equal(5.0, vBarycentre.z, 6);
		}
	}
}
