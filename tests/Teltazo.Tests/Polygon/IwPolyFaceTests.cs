using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Xunit;

namespace Teltazo.Tests.Polygon
{
	/// <summary>
	/// A face's properties as IwPolyBrep.ComputeProperties takes them for a face its planar
	/// triangulation left whole (a folded rim face of a Power Shell result), and a
	/// face's vertices as the quad paving's clean-up counts them.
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

		/// <summary>
		/// Two triangles of one face that touch at a point, P, which the face passes twice: its
		/// vertices are the five distinct ones, fewer than its six edges, as the quad paving's
		/// clean-up (IwQuadTessellator.PaveUVFacesWithQuads) tells such a face by.
		/// </summary>
		[Fact]
		public void GetPolyVertices_OfAFacePassingAVertexTwice_ListsItOnce()
		{
			var brep = new IwPolyBrep(1e-6);
			var points = new IwTArray<IwVector3d>();
			var vertices = new IwTArray<IwPolyVertex>();
			var p = new IwPolyVertex(new IwVector3d(1, 1, 0), 1e-6);
			foreach (var (x, y) in new[] { (0.0, 0.0), (2.0, 0.0), (1.0, 1.0), (2.0, 2.0), (0.0, 2.0), (1.0, 1.0) })
			{
				points.Add(new IwVector3d(x, y, 0));
				vertices.Add(x == 1.0 ? p : new IwPolyVertex(new IwVector3d(x, y, 0), 1e-6));
			}
			IwPolyFace face = brep.CreateFaceAndGlueEdges(points, vertices, out IwTArray<IwPolyEdge> _);

			Assert.Equal(6, face.GetNumberOfPolyEdges());
			Assert.Equal(5, face.GetPolyVertices().Size);
		}
	}
}
