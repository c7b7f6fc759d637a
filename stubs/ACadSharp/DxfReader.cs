// Stand-in for ACadSharp's readers (DWG/DXF), which NuGet doesn't serve here: the factory and reader
// that 011's CadDrawingImporter calls. It reads ASCII DXF: the $INSUNITS header value, the layer table
// and the entities LINE, POINT, CIRCLE, ARC, ELLIPSE, SPLINE, LWPOLYLINE, POLYLINE (2D, 3D, polyface
// and polygon mesh), 3DFACE, SOLID and INSERT; any other entity is kept by name only. Binary DXF and
// DWG files are refused with NotSupportedException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.IO
{
	/// <summary>
	/// Reads a DXF file as pairs of lines, a group code and then its value, and holds at most one
	/// group pushed back so that a record reader can stop at the next code-0 group without losing
	/// it. Read scans for SECTION groups and hands HEADER, TABLES and ENTITIES to their own loops.
	/// Each entity record is gathered whole before it becomes an object, and a POLYLINE then pulls
	/// in its following VERTEX records up to SEQEND. An entity on a layer that the table did not
	/// list gets a new layer, created at that point.
	/// </summary>
	public interface ICadReader : IDisposable
	{
		CadDocument Read();
	}

	public static class CadReaderFactory
	{
		public static ICadReader CreateReader(string fileName)
		{
			if (Path.GetExtension(fileName).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
				return new DxfReader(fileName);
			throw new NotSupportedException("Only ASCII DXF files can be read by this ACadSharp stand-in; DWG is not supported.");
		}
	}

	public class DxfReader : ICadReader
	{
		private readonly TextReader reader;
		private (int Code, string Value) pending;
		private bool hasPending;

		public DxfReader(string fileName)
		{
			reader = new StreamReader(fileName);
		}

		public CadDocument Read()
		{
			// A binary DXF file is refused here, unlike ACadSharp's DxfReader, which reads binary
			// DXF as well as ASCII.
			if (reader.Peek() == 'A' && (reader.ReadLine() ?? "").StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
				throw new NotSupportedException("Binary DXF is not supported by this ACadSharp stand-in.");
			var document = new CadDocument();
			var layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
			while (Next(out var code, out var value))
			{
				if (code != 0 || value != "SECTION")
					continue;
				Next(out _, out var section);
				if (section == "HEADER")
					ReadHeader(document);
				else if (section == "TABLES")
					ReadLayers(layers);
				else if (section == "ENTITIES")
					ReadEntities(document, layers);
			}
			return document;
		}

		public void Dispose() => reader.Dispose();

		private bool Next(out int code, out string value)
		{
			if (hasPending)
			{
				(code, value) = pending;
				hasPending = false;
				return true;
			}
			var codeLine = reader.ReadLine();
			var valueLine = reader.ReadLine();
			code = 0;
			value = null;
			if (codeLine == null)
				return false;
			if (valueLine == null || !int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
				throw new InvalidDataException($"Malformed DXF group code '{codeLine.Trim()}'.");
			value = valueLine.Trim();
			return true;
		}

		private void PushBack(int code, string value)
		{
			pending = (code, value);
			hasPending = true;
		}

		/// <summary>Reads the groups of one record, up to the next group with code 0 (which is left unread).</summary>
		private List<(int Code, string Value)> ReadRecord()
		{
			var groups = new List<(int, string)>();
			while (Next(out var code, out var value))
			{
				if (code == 0)
				{
					PushBack(code, value);
					break;
				}
				groups.Add((code, value));
			}
			return groups;
		}

		private void ReadHeader(CadDocument document)
		{
			while (Next(out var code, out var value) && !(code == 0 && value == "ENDSEC"))
			{
				if (code == 9 && value == "$INSUNITS" && Next(out _, out var units))
					document.Header.InsUnits = (UnitsType)Int(units);
			}
		}

		private void ReadLayers(Dictionary<string, Layer> layers)
		{
			while (Next(out var code, out var value) && !(code == 0 && value == "ENDSEC"))
			{
				if (code != 0 || value != "LAYER")
					continue;
				var record = ReadRecord();
				var name = Text(record, 2);
				if (name == null)
					continue;
				// A negative colour number marks a layer that is turned off.
				layers[name] = new Layer(name) { IsOn = Int(Text(record, 62) ?? "7") >= 0 };
			}
		}

		private void ReadEntities(CadDocument document, Dictionary<string, Layer> layers)
		{
			while (Next(out var code, out var type) && !(code == 0 && type == "ENDSEC"))
			{
				if (code != 0)
					continue;
				var record = ReadRecord();
				var entity = type switch
				{
					"LINE" => new Line { StartPoint = Xyz(record, 10), EndPoint = Xyz(record, 11) },
					"POINT" => new Point { Location = Xyz(record, 10) },
					"CIRCLE" => new Circle { Center = Xyz(record, 10), Radius = Real(record, 40), Normal = Normal(record) },
					"ARC" => new Arc
					{
						Center = Xyz(record, 10), Radius = Real(record, 40), Normal = Normal(record),
						StartAngle = Real(record, 50) * Math.PI / 180, EndAngle = Real(record, 51) * Math.PI / 180
					},
					"ELLIPSE" => new Ellipse
					{
						Center = Xyz(record, 10), MajorAxisEndPoint = Xyz(record, 11), Normal = Normal(record),
						RadiusRatio = Real(record, 40, 1), StartParameter = Real(record, 41), EndParameter = Real(record, 42, 2 * Math.PI)
					},
					"SPLINE" => ReadSpline(record),
					"LWPOLYLINE" => ReadLwPolyline(record),
					"POLYLINE" => ReadPolyline(record),
					"3DFACE" => new Face3D { FirstCorner = Xyz(record, 10), SecondCorner = Xyz(record, 11), ThirdCorner = Xyz(record, 12), FourthCorner = Xyz(record, 13) },
					"SOLID" => new Solid
					{
						FirstCorner = Xyz(record, 10), SecondCorner = Xyz(record, 11), ThirdCorner = Xyz(record, 12), FourthCorner = Xyz(record, 13),
						Normal = Normal(record)
					},
					"INSERT" => new Insert { BlockName = Text(record, 2) },
					_ => (Entity)new UnknownEntity(type)
				};
				var layerName = Text(record, 8) ?? "0";
				if (!layers.TryGetValue(layerName, out var layer))
					layers[layerName] = layer = new Layer(layerName);
				entity.Layer = layer;
				entity.IsInvisible = Int(Text(record, 60) ?? "0") == 1;
				document.Entities.Add(entity);
				// Entities flagged as paper space (67 = 1) are not part of model space.
				if (Int(Text(record, 67) ?? "0") != 1)
					document.ModelSpace.Entities.Add(entity);
			}
		}

		private static Spline ReadSpline(List<(int Code, string Value)> record)
		{
			var flags = Int(Text(record, 70) ?? "0");
			var spline = new Spline
			{
				Degree = Int(Text(record, 71) ?? "3"),
				IsClosed = (flags & 1) != 0,
				IsPeriodic = (flags & 2) != 0,
				KnotTolerance = Real(record, 42, 1e-10),
			};
			spline.Knots.AddRange(Reals(record, 40));
			spline.Weights.AddRange(Reals(record, 41));
			spline.ControlPoints.AddRange(Points(record, 10));
			spline.FitPoints.AddRange(Points(record, 11));
			return spline;
		}

		private static LwPolyline ReadLwPolyline(List<(int Code, string Value)> record)
		{
			var polyline = new LwPolyline
			{
				IsClosed = (Int(Text(record, 70) ?? "0") & 1) != 0,
				Elevation = Real(record, 38),
				Normal = Normal(record),
			};
			LwPolyline.Vertex vertex = null;
			foreach (var (code, value) in record)
			{
				if (code == 10)
					polyline.Vertices.Add(vertex = new LwPolyline.Vertex { Location = new XY(Double(value), 0) });
				else if (code == 20 && vertex != null)
					vertex.Location = new XY(vertex.Location.X, Double(value));
				else if (code == 42 && vertex != null)
					vertex.Bulge = Double(value);
			}
			return polyline;
		}

		/// <summary>Reads a POLYLINE and its VERTEX records up to SEQEND.</summary>
		private Entity ReadPolyline(List<(int Code, string Value)> record)
		{
			var vertices = new List<List<(int Code, string Value)>>();
			while (Next(out var code, out var type))
			{
				if (code == 0 && type == "VERTEX")
				{
					vertices.Add(ReadRecord());
					continue;
				}
				// The SEQEND record that closes the vertices is skipped; anything else is left to be read.
				if (code == 0 && type == "SEQEND")
					ReadRecord();
				else
					PushBack(code, type);
				break;
			}

			var flags = Int(Text(record, 70) ?? "0");
			var closed = (flags & 1) != 0;
			if ((flags & 64) != 0)
			{
				var mesh = new PolyfaceMesh();
				foreach (var vertex in vertices)
				{
					// A vertex flagged 128 without 64 is a face record.
					var vertexFlags = Int(Text(vertex, 70) ?? "0");
					if ((vertexFlags & 128) != 0 && (vertexFlags & 64) == 0)
						mesh.Faces.Add(new VertexFaceRecord
						{
							Index1 = (short)Int(Text(vertex, 71) ?? "0"), Index2 = (short)Int(Text(vertex, 72) ?? "0"),
							Index3 = (short)Int(Text(vertex, 73) ?? "0"), Index4 = (short)Int(Text(vertex, 74) ?? "0")
						});
					else
						mesh.Vertices.Add(new Vertex3D { Location = Xyz(vertex, 10) });
				}
				return mesh;
			}
			if ((flags & 16) != 0)
			{
				var mesh = new PolygonMesh { MVertexCount = (short)Int(Text(record, 71) ?? "0"), NVertexCount = (short)Int(Text(record, 72) ?? "0") };
				mesh.Vertices.AddRange(vertices.Select(vertex => new Vertex3D { Location = Xyz(vertex, 10) }));
				return mesh;
			}
			if ((flags & 8) != 0)
			{
				var polyline3D = new Polyline3D { IsClosed = closed };
				polyline3D.Vertices.AddRange(vertices.Select(vertex => new Vertex3D { Location = Xyz(vertex, 10) }));
				return polyline3D;
			}
			var polyline = new Polyline2D { IsClosed = closed, Elevation = Xyz(record, 10).Z, Normal = Normal(record) };
			polyline.Vertices.AddRange(vertices.Select(vertex => new Vertex2D { Location = Xyz(vertex, 10), Bulge = Real(vertex, 42) }));
			return polyline;
		}

		private static string Text(List<(int Code, string Value)> record, int code) =>
			record.FirstOrDefault(group => group.Code == code).Value;

		private static double Real(List<(int Code, string Value)> record, int code, double fallback = 0) =>
			Text(record, code) is { } text ? Double(text) : fallback;

		private static IEnumerable<double> Reals(List<(int Code, string Value)> record, int code) =>
			record.Where(group => group.Code == code).Select(group => Double(group.Value));

		private static XYZ Xyz(List<(int Code, string Value)> record, int code) =>
			new XYZ(Real(record, code), Real(record, code + 10), Real(record, code + 20));

		private static XYZ Normal(List<(int Code, string Value)> record) =>
			new XYZ(Real(record, 210), Real(record, 220), Real(record, 230, 1));

		/// <summary>The points of repeated x (code), y (code + 10), z (code + 20) groups, in order.</summary>
		private static IEnumerable<XYZ> Points(List<(int Code, string Value)> record, int code)
		{
			var xs = Reals(record, code).ToList();
			var ys = Reals(record, code + 10).ToList();
			var zs = Reals(record, code + 20).ToList();
			for (var i = 0; i < xs.Count; i++)
				yield return new XYZ(xs[i], i < ys.Count ? ys[i] : 0, i < zs.Count ? zs[i] : 0);
		}

		private static double Double(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

		private static int Int(string text) => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
	}
}
