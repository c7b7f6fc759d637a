/*
 * Writes a one-face brep to a temporary binary part file through IwBrepData and reads it back into
 * fresh arrays. It then checks that the units, the face, edge and vertex counts, the vertex
 * positions and the face's part-name attribute came through. The file is deleted in the finally
 * block whether or not an assertion fails.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// The kernel's own part file: a brep written through IwBrepData and read back keeps its
	/// topology, points, units and face attributes (attribute indices read before the attributes).
	/// </summary>
	public class BrepDataTests
	{
		[Fact]
		public void WritePartToFile_ThenReadPartFromFile_KeepsTopologyUnitsAndAttributes()
		{
			IwBSplineCurve.CreateLineSegment(3, new IwVector3d(0, 0, 0), new IwVector3d(2, 0, 0), out IwBSplineCurve bottom);
			IwBSplineCurve.CreateLineSegment(3, new IwVector3d(0, 1, 0), new IwVector3d(2, 1, 0), out IwBSplineCurve top);
			// Ruling the segment at y = 0 to the one at y = 1 gives a flat 2 by 1 patch, so its
			// face has four corners and four sides.
			IwBSplineSurface.CreateRuledSurface(bottom, top, IwSrfParamType.VDirection, out IwBSplineSurface surface);
			IwBrep brep = new IwBrep();
			brep.CreateFaceFromSurface(surface, surface.NaturalUVDomain, out IwFace face);
			face.AddAttribute(new IwStringAttribute(IwAttribute.StringId.IwPartName, "plate", IwAttributeBehaviorType.Copy));
			IwTArray<IwBrep> breps = new IwTArray<IwBrep>();
			breps.Add(brep);
			// A GUID in "N" form makes the file name unique, so test runs at the same time never
			// share a file.
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kpers3-" + System.Guid.NewGuid().ToString("N") + ".iwp");
			try
			{
				IwBrepData.WritePartToFile(path, new IwTArray<IwCurve>(), new IwTArray<IwSurface>(), new IwTArray<int>(),
					new IwTArray<IwAssemblyInstance>(), breps, IwUnits.Millimeters, IwFileType.BinaryFileType, 0, IwBrepData.CurrentVersion);

				IwTArray<IwBrep> read = new IwTArray<IwBrep>();
				// Units start as Inches, so the Millimeters assertion can only pass if the read
				// sets the units from the file.
				IwUnits units = IwUnits.Inches;
				IwBrepData.ReadPartFromFile(path, new IwTArray<IwCurve>(), new IwTArray<IwSurface>(), new IwTArray<int>(),
					new IwTArray<IwAssemblyInstance>(), read, ref units, IwFileType.BinaryFileType);

				Assert.Equal(IwUnits.Millimeters, units);
				IwBrep copy = Assert.Single(read);
				IwFace readFace = Assert.Single(copy.GetFaces());
				Assert.Equal(4, copy.GetEdges().Size);
				Assert.Equal(4, copy.GetVertices().Size);
				double x = 0.0;
				foreach (IwVertex vertex in copy.GetVertices())
					x += vertex.Point.x;
				// The corners lie at x = 0, 2, 0 and 2, so their x values sum to 4; this is
				// checked to 9 decimal places.
				Assert.Equal(4.0, x, 9);
				IwAttribute name = readFace.FindAttribute(IwAttribute.StringId.IwPartName);
				Assert.NotNull(name);
				// The attribute found on the read face must report exactly one user.
				Assert.Equal(1, name.GetNumberUsers());
			}
			finally
			{
				System.IO.File.Delete(path);
			}
		}
	}
}
