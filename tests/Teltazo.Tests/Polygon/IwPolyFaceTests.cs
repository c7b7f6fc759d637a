using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Xunit;

namespace Teltazo.Tests.Polygon
{
	/// <summary>
	/// A face's properties as IwPolyBrep.ComputeProperties takes them for a face its planar
	/// triangulation left whole (a folded rim face of a Power Shell result, issue 64).
	/// </summary>
	public class IwPolyFaceTests
	{
		[Fact]
		public void ComputeProperties_OfAQuadFace_CountsItsTriangles()
		{
			IwPolyBrep.CreateBox(1e-6, 2, 2, 2, new IwAxis2Placement(new IwVector3d(0, 0, 0)), out IwPolyBrep box, null);
			IwPolyFace quad = box.GetPolyFaces()[0];

			quad.ComputeProperties(new IwVector3d(-1, -1, -1), 0.0, out double area, out double _, out IwVector3d _, new IwTArray<IwVector3d>());

			Assert.Equal(4.0, area, 9);
		}
	}
}
