/*
 * Writes STEP text to temporary files, parses them with StepFileParser and checks the resolved
 * entity graph and the length unit it reports. The last test round-trips entities built by
 * StepFileData.CreateEntities through the writer and back through the parser. Each test owns one
 * temporary path and deletes it in a finally block, whatever the assertions do.
 */
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.StepFileReader;
using Xunit;

namespace Teltazo.Tests.Kernel
{
	/// <summary>
	/// The STEP reader: STEP text into entities, references resolved, the length unit read from
	/// the complex representation context; and the writer's entities read back.
	/// </summary>
	public class StepReaderTests
	{
		/// <summary>
		/// A minimal part: #4 references the point and the two directions, and #5 to #7 are complex
		/// unit instances. #9 is a complex context naming those units and the uncertainty #8, and
		/// #10 ties placement #4 to context #9.
		/// </summary>
		private const string SmallPart =
			"ISO-10303-21;\r\nHEADER;\r\nFILE_DESCRIPTION(('test'),'2;1');\r\n" +
			"FILE_NAME('part.stp','2026-01-01T00:00:00',('a'),('b'),'p','s','');\r\n" +
			"FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\r\nENDSEC;\r\nDATA;\r\n" +
			"#1=CARTESIAN_POINT('',(1.,2.,3.));\r\n" +
			"#2=DIRECTION('',(0.,0.,1.));\r\n" +
			"#3=DIRECTION('',(1.,0.,0.));\r\n" +
			"#4=AXIS2_PLACEMENT_3D('',#1,#2,#3);\r\n" +
			"#5=(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT(.MILLI.,.METRE.));\r\n" +
			"#6=(NAMED_UNIT(*)PLANE_ANGLE_UNIT()SI_UNIT($,.RADIAN.));\r\n" +
			"#7=(NAMED_UNIT(*)SI_UNIT($,.STERADIAN.)SOLID_ANGLE_UNIT());\r\n" +
			"#8=UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE(1.E-05),#5,'distance_accuracy_value','');\r\n" +
			"#9=(GEOMETRIC_REPRESENTATION_CONTEXT(3)GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT((#8))" +
			"GLOBAL_UNIT_ASSIGNED_CONTEXT((#5,#6,#7))REPRESENTATION_CONTEXT('Context #1','3D'));\r\n" +
			"#10=SHAPE_REPRESENTATION('part',(#4),#9);\r\n" +
			"ENDSEC;\r\nEND-ISO-10303-21;\r\n";

		private static string TempStepFile(string text)
		{
			// A fresh GUID in the name keeps concurrent runs apart. With null text, only the path
			// is returned and no file is created, so the writer can produce that file itself.
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kpers3-" + System.Guid.NewGuid().ToString("N") + ".stp");
			if (text != null)
				File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void ParseStepFile_ResolvesReferencesAndReadsLengthUnitFromComplexContext()
		{
			string path = TempStepFile(SmallPart);
			try
			{
				StepFileData data = new StepFileParser().ParseStepFile(path);

				Axis2Placement3D placement = data.Entities.OfType<Axis2Placement3D>().Single();
				Assert.Equal(1.0, placement.Location.X);
				Assert.Equal(3.0, placement.Location.Z);
				ShapeRepresentation shape = data.Entities.OfType<ShapeRepresentation>().Single();
				// Same, not Equal: the reference #4 must resolve to the very object parsed for
				// that entity.
				Assert.Same(placement, Assert.Single(shape.Items));
				// The tolerance reaches the shape through context #9, from the uncertainty measure
				// #8.
				Assert.Equal(1E-05, shape.Tolerance);
				Assert.Equal(new[] { IwUnits.Millimeters }, data.GetLengthUnits());
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void ParseStepFile_ReadsKiloPrefixedLengthUnit()
		{
			// Only the SI prefix changes here, so the reported unit must follow the prefix.
			string path = TempStepFile(SmallPart.Replace("SI_UNIT(.MILLI.,.METRE.)", "SI_UNIT(.KILO.,.METRE.)"));
			try
			{
				StepFileData data = new StepFileParser().ParseStepFile(path);

				Assert.Equal(new[] { IwUnits.Kilometers }, data.GetLengthUnits());
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void CreateEntities_WrittenAndReadBack_KeepsInchUnitAndFreeCurve()
		{
			StepFileData written = new StepFileData();
			written.Header = new StepHeader { Name = "line.stp" };
			IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
			curves.Add(new IwLine(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), 3));
			// Builds the entities for one line, with inches as the length unit and no surfaces,
			// assembly instances or breps.
			written.CreateEntities(curves, new IwTArray<IwSurface>(), new IwTArray<IwAssemblyInstance>(), new IwTArray<IwBrep>(), IwUnits.Inches);
			string path = TempStepFile(null);
			try
			{
				new StepFileParser().WriteStepFile(written, path);
				StepFileData read = new StepFileParser().ParseStepFile(path);

				Assert.Equal(new[] { IwUnits.Inches }, read.GetLengthUnits());
				GeometricSet set = read.Entities.OfType<GeometricSet>().Single();
				Assert.IsType<Line>(Assert.Single(set.Elements));
				// The product is read back named Geometry, not the header name set above.
				Assert.Equal("Geometry", read.Entities.OfType<Product>().Single().Name);
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
