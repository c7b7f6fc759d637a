using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Xunit;

namespace Teltazo.Tests.Tessellation
{
	/// <summary>
	/// A disc bounded by one closed edge (IwPrimitiveCreation.CreateCircle): its trim curve is made
	/// when the face is tessellated, on the edge's parameters, and the tessellated area is the
	/// disc's.
	/// </summary>
	public class DiscTessellationTests
	{
		[Fact]
		public void CircleDisc_HasTheAreaOfTheDisc()
		{
			IwBrep disc = IwPrimitiveCreation.CreateCircle(1e-6, 5.0, new IwAxis2Placement(new IwVector3d(0, 0, 0)));

			disc.ComputeProperties(new IwVector3d(0, 0, 0), 0.0, 0.25, out double dArea, out double _, out IwVector3d _,
				new IwTArray<IwVector3d>());
			Assert.Equal(Math.PI * 25, dArea, 0.001 * Math.PI * 25);
		}
	}
}
