// Stand-in for ACadSharp's entities (DWG/DXF), which NuGet doesn't serve here: the entity types that
// 011's CadDrawingImporter converts, with only the members it uses. Circles, arcs and ellipses give
// their outline points in world coordinates (PolygonalVertexes). Inserts cannot be exploded here, so
// the importer reports them as unsupported.
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	public abstract class Entity
	{
		public Layer Layer { get; set; }
		public bool IsInvisible { get; set; }

		/// <summary>The DXF name of the entity type, e.g. LINE.</summary>
		public abstract string ObjectName { get; }

		/// <summary>Maps an object (OCS) point to world coordinates by the DXF arbitrary-axis rule.</summary>
		internal static XYZ ToWorld(XYZ point, XYZ normal)
		{
			var z = normal.Length > 0 ? normal / normal.Length : new XYZ(0, 0, 1);
			var x = Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? XYZ.Cross(new XYZ(0, 1, 0), z) : XYZ.Cross(new XYZ(0, 0, 1), z);
			x /= x.Length;
			var y = XYZ.Cross(z, x);
			return x * point.X + y * point.Y + z * point.Z;
		}
	}

	/// <summary>An entity type this stand-in does not model; only its DXF name is kept.</summary>
	internal sealed class UnknownEntity : Entity
	{
		public UnknownEntity(string objectName)
		{
			ObjectName = objectName;
		}

		public override string ObjectName { get; }
	}

	public class Line : Entity
	{
		public override string ObjectName => "LINE";
		public XYZ StartPoint { get; set; }
		public XYZ EndPoint { get; set; }
	}

	public class Point : Entity
	{
		public override string ObjectName => "POINT";
		public XYZ Location { get; set; }
	}

	public class Circle : Entity
	{
		public override string ObjectName => "CIRCLE";

		/// <summary>The centre in object coordinates.</summary>
		public XYZ Center { get; set; }
		public double Radius { get; set; }
		public XYZ Normal { get; set; } = new XYZ(0, 0, 1);

		/// <summary>Points evenly spaced around the whole circle, in world coordinates.</summary>
		public virtual IEnumerable<XYZ> PolygonalVertexes(int count)
		{
			for (var i = 0; i < count; i++)
				yield return PointAt(2 * Math.PI * i / count);
		}

		protected XYZ PointAt(double angle) =>
			ToWorld(new XYZ(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z), Normal);
	}

	public class Arc : Circle
	{
		public override string ObjectName => "ARC";

		/// <summary>Start and end angles in radians, counter-clockwise about the normal.</summary>
		public double StartAngle { get; set; }
		public double EndAngle { get; set; }

		/// <summary>The swept angle from start to end, in radians (0 to 2π).</summary>
		public double Sweep => EndAngle >= StartAngle ? EndAngle - StartAngle : EndAngle - StartAngle + 2 * Math.PI;

		/// <summary>Points from the start to the end of the arc, both included, in world coordinates.</summary>
		public override IEnumerable<XYZ> PolygonalVertexes(int count)
		{
			count = Math.Max(2, count);
			for (var i = 0; i < count; i++)
				yield return PointAt(StartAngle + Sweep * i / (count - 1));
		}
	}

	public class Ellipse : Entity
	{
		public override string ObjectName => "ELLIPSE";

		/// <summary>The centre in world coordinates.</summary>
		public XYZ Center { get; set; }

		/// <summary>The end of the major axis, relative to the centre.</summary>
		public XYZ MajorAxisEndPoint { get; set; }
		public double RadiusRatio { get; set; } = 1;
		public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
		public double StartParameter { get; set; }
		public double EndParameter { get; set; } = 2 * Math.PI;
		public bool IsFullEllipse => Math.Abs(Math.Abs(EndParameter - StartParameter) - 2 * Math.PI) < 1e-9;

		/// <summary>The outline in world coordinates: count points round a full ellipse, count + 1 along a part.</summary>
		public IEnumerable<XYZ> PolygonalVertexes(int count)
		{
			count = Math.Max(2, count);
			var end = EndParameter >= StartParameter ? EndParameter : EndParameter + 2 * Math.PI;
			var minor = XYZ.Cross(Normal / Normal.Length, MajorAxisEndPoint) * RadiusRatio;
			var points = IsFullEllipse ? count : count + 1;
			for (var i = 0; i < points; i++)
			{
				var t = StartParameter + (end - StartParameter) * i / count;
				yield return Center + MajorAxisEndPoint * Math.Cos(t) + minor * Math.Sin(t);
			}
		}
	}

	public class Spline : Entity
	{
		public override string ObjectName => "SPLINE";
		public int Degree { get; set; }
		public bool IsClosed { get; set; }
		public bool IsPeriodic { get; set; }
		public List<double> Knots { get; } = new List<double>();
		public double KnotTolerance { get; set; } = 1e-10;
		public List<XYZ> ControlPoints { get; } = new List<XYZ>();
		public List<double> Weights { get; } = new List<double>();
		public List<XYZ> FitPoints { get; } = new List<XYZ>();

		/// <summary>True when there are as many knots as control points plus order.</summary>
		public bool HasValidKnotCount => Knots.Count == ControlPoints.Count + Degree + 1;
	}

	public class LwPolyline : Entity
	{
		public class Vertex
		{
			public XY Location { get; set; }
			public double Bulge { get; set; }
		}

		public override string ObjectName => "LWPOLYLINE";
		public List<Vertex> Vertices { get; } = new List<Vertex>();
		public bool IsClosed { get; set; }
		public double Elevation { get; set; }
		public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
	}

	public class Vertex2D
	{
		public XYZ Location { get; set; }
		public double Bulge { get; set; }
	}

	public class Vertex3D
	{
		public XYZ Location { get; set; }
	}

	public class Polyline2D : Entity
	{
		public override string ObjectName => "POLYLINE";
		public List<Vertex2D> Vertices { get; } = new List<Vertex2D>();
		public bool IsClosed { get; set; }
		public double Elevation { get; set; }
		public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
	}

	public class Polyline3D : Entity
	{
		public override string ObjectName => "POLYLINE";
		public List<Vertex3D> Vertices { get; } = new List<Vertex3D>();
		public bool IsClosed { get; set; }
	}

	/// <summary>A polyface face: 1-based vertex indexes, negative for an invisible edge, 0 for none.</summary>
	public class VertexFaceRecord
	{
		public short Index1 { get; set; }
		public short Index2 { get; set; }
		public short Index3 { get; set; }
		public short Index4 { get; set; }
	}

	public class PolyfaceMesh : Entity
	{
		public override string ObjectName => "POLYLINE";
		public List<Vertex3D> Vertices { get; } = new List<Vertex3D>();
		public List<VertexFaceRecord> Faces { get; } = new List<VertexFaceRecord>();
	}

	/// <summary>An M-by-N grid of vertices in row order.</summary>
	public class PolygonMesh : Entity
	{
		public override string ObjectName => "POLYLINE";
		public List<Vertex3D> Vertices { get; } = new List<Vertex3D>();
		public short MVertexCount { get; set; }
		public short NVertexCount { get; set; }
	}

	public class Mesh : Entity
	{
		public override string ObjectName => "MESH";
		public List<XYZ> Vertices { get; } = new List<XYZ>();
		public List<int[]> Faces { get; } = new List<int[]>();
	}

	public class Face3D : Entity
	{
		public override string ObjectName => "3DFACE";
		public XYZ FirstCorner { get; set; }
		public XYZ SecondCorner { get; set; }
		public XYZ ThirdCorner { get; set; }
		public XYZ FourthCorner { get; set; }
	}

	public class Solid : Entity
	{
		public override string ObjectName => "SOLID";

		/// <summary>The corners in object coordinates.</summary>
		public XYZ FirstCorner { get; set; }
		public XYZ SecondCorner { get; set; }
		public XYZ ThirdCorner { get; set; }
		public XYZ FourthCorner { get; set; }
		public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
	}

	/// <summary>A block reference.</summary>
	public class Insert : Entity
	{
		public override string ObjectName => "INSERT";
		public string BlockName { get; set; }

		/// <summary>Placing a block's entities is not part of this stand-in.</summary>
		public IEnumerable<Entity> Explode()
		{
			throw new NotSupportedException($"Block references ({BlockName}) cannot be exploded by this ACadSharp stand-in.");
		}
	}
}
