using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Xunit;

namespace Teltazo.Tests.KernelApp
{
	/// <summary>
	/// The planar face-group command's deviation refresh: distances are measured from the
	/// distinct vertices of the chosen faces to the plane as the user left it.
	/// </summary>
	public class MeshFaceDeviationTests
	{
		/// <summary>
		/// Two triangles over the unit square; vertex 4 (only in face 1) is lifted 0.4 off z = 0.
		/// </summary>
		static IwMesh TwoTriangles()
		{
			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			points.Add(new IwVector3d(0, 0, 0));
			points.Add(new IwVector3d(1, 0, 0));
			points.Add(new IwVector3d(1, 1, 0));
			points.Add(new IwVector3d(0, 1, 0.4));
			IwTArray<int> counts = new IwTArray<int>();
			counts.Add(3);
			counts.Add(3);
			IwTArray<int> indices = new IwTArray<int>();
			foreach (int i in new[] { 1, 2, 3, 1, 3, 4 })
				indices.Add(i);
			IwTArray<int> materials = new IwTArray<int>();
			materials.Add(0);
			materials.Add(0);
			return IwMesh.CreateUsingWavefrontObjFormat(1e-6, new IwTArray<string>(), new IwTArray<int>(), new IwTArray<string>(),
				points, new IwTArray<IwVector3d>(), new IwTArray<IwVector3d>(), counts, materials, new IwTArray<int>(), indices,
				new IwTArray<int>(), new IwTArray<int>());
		}

		[Fact]
		public void ComputePlaneDeviations_MeasuresDistinctVerticesOfFacesAndKeepsPlane()
		{
			IwMesh mesh = TwoTriangles();
			ImplicitPlane plane = new ImplicitPlane { Origin = new IwVector3d(5, 5, 0), Axis = IwVector3d.UnitZ, XAxis = IwVector3d.UnitX };

			mesh.ComputePlaneDeviations(plane, new HashSet<int> { 0, 1 });

			Assert.Equal(0.4, plane.MaximumDistanceToSurface, 12);
			Assert.Equal(0.1, plane.AverageDistanceToSurface, 12);
			Assert.Equal(5.0, plane.Origin.x, 12);

			mesh.ComputePlaneDeviations(plane, new HashSet<int> { 0 });

			Assert.Equal(0.0, plane.MaximumDistanceToSurface, 12);
		}
	}
}
