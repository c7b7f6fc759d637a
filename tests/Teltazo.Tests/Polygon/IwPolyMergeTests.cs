using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Xunit;

namespace Teltazo.Tests.Polygon
{
	/// <summary>
	/// Polygon booleans (IwPolyMerge) of two 2 x 2 x 2 boxes overlapping in a unit cube: each
	/// result is closed and has the volume the operation gives.
	/// </summary>
	public class IwPolyMergeTests
	{
		[Theory]
		[InlineData(IwPolyBooleanOperationType.Union, 15.0)]
		[InlineData(IwPolyBooleanOperationType.Intersection, 1.0)]
		[InlineData(IwPolyBooleanOperationType.Difference, 7.0)]
		public void ManifoldBoolean_OfOverlappingBoxes_IsClosedWithTheExpectedVolume(IwPolyBooleanOperationType operation, double volume)
		{
			IwPolyBrep.CreateBox(1e-6, 2, 2, 2, new IwAxis2Placement(new IwVector3d(0, 0, 0)), out IwPolyBrep first, null);
			IwPolyBrep.CreateBox(1e-6, 2, 2, 2, new IwAxis2Placement(new IwVector3d(1, 1, 1)), out IwPolyBrep second, null);

			new IwPolyMerge(first, second, 1e-6, 20 * Math.PI / 180, false).ManifoldBoolean(operation, out IwPolyBrep result);

			Assert.Empty(result.GetLaminaEdges());
			Assert.Equal(volume, Volume(result), 9);
		}

		// Divergence theorem over the faces (fanned from their first point).
		private static double Volume(IwPolyBrep brep)
		{
			double volume = 0.0;
			foreach (IwPolyFace face in brep.GetPolyFaces())
			{
				IwTArray<IwVector3d> points = face.GetPoints();
				for (int i = 1; i + 1 < points.Size; i++)
				{
					volume += points[0].Dot(points[i] * points[i + 1]) / 6.0;
				}
			}
			return volume;
		}
	}
}
