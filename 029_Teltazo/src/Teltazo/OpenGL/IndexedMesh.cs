/*
 * Keeps one drawable for each primitive kind (points, plain and shaded lines, and plain, colored
 * and shaded triangles) and fills their vertex arrays from point, normal and color arrays passed
 * in through IMesh. The value in m_meshType chooses which drawable Clear, GetVertices,
 * GetVertexPosition and CopyVerticesIntoFrom work on. Points map to m_points, edges to m_lines and
 * triangles to m_shadedTriangles, and the normal and face queries always read m_shadedTriangles.
 * DrawInternal renders every drawable in a fixed order between enabling and disabling the vertex
 * array client state. Dispose releases all six drawables even if one of them throws.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
	public class IndexedMesh : IMesh
	{
		/// <summary>
		/// Refreshed from m_drawables[0] by GetVertices, GetVertexPosition and
		/// CopyVerticesIntoFrom; Clear reads it as stored, so it acts on whatever type was last
		/// copied here.
		/// </summary>
		public MeshPrimitiveType m_meshType;

		public readonly IndexedPoints m_points;

		public readonly IndexedLines m_lines;

		public readonly IndexedShadedLines m_shadedLines;

		public readonly IndexedTriangles m_triangles;

		public readonly IndexedColoredTriangles m_coloredTriangles;

		public readonly IndexedShadedTriangles m_shadedTriangles;

		/// <summary>
		/// Resets only the drawables of the current type; for edges both plain and shaded lines are
		/// reset, and any other type value leaves everything untouched.
		/// </summary>
		public override void Clear()
		{
			MeshPrimitiveType meshType = m_meshType;
			switch (meshType)
			{
			case MeshPrimitiveType.MeshPoint:
				m_points.Reset();
				break;
			case MeshPrimitiveType.MeshEdge:
				m_lines.Reset();
				m_shadedLines.Reset();
				break;
			case MeshPrimitiveType.MeshTriangle:
				m_triangles.Reset();
				m_coloredTriangles.Reset();
				m_shadedTriangles.Reset();
				break;
			}
		}

		/// <summary>
		/// Replaces only the point array, whatever m_meshType holds, and gives every point the
		/// fixed color (0,1,0); an empty input leaves the array empty.
		/// </summary>
		public override void SetVertices(IwTArray<IwVector3f> points)
		{
			m_points.m_vertices.ReSet();
			int size = points.Size;
			int i = 0;
			if (0 < size)
			{
				do
				{
					IwVector3f position = points[i];
					VertexPC item = default(VertexPC);
					item.position.x = position.x;
					item.position.y = position.y;
					item.position.z = position.z;
					IwVector3f color = new IwVector3f(0f, 1f, 0f);
					item.color = color;
					m_points.m_vertices.Add(item);
					i++;
				}
				while (i < size);
			}
		}

		/// <summary>
		/// Always the point count, even for edge or triangle meshes.
		/// </summary>
		public override int GetVertexCount()
		{
			return m_points.m_vertices.Size;
		}

		/// <summary>
		/// Needs at least one entry in m_drawables and returns null for a type outside the three
		/// cases. A triangle mesh reports the shaded-triangle positions, so 6 shaded vertices give
		/// 6 points no matter what the plain or colored arrays hold.
		/// </summary>
		public override IwTArray<IwVector3f> GetVertices()
		{
			IwTArray<IwVector3f> result = null;
			MeshPrimitiveType meshPrimitiveType = (m_meshType = m_drawables[0].m_meshType);
			IwVector3f iwVector3f = default(IwVector3f);
			switch (meshPrimitiveType)
			{
			case MeshPrimitiveType.MeshPoint:
			{
				int size3 = m_points.m_vertices.Size;
				result = new IwTArray<IwVector3f>(size3);
				result.SetSize(size3);
				int i = 0;
				if (0 < size3)
				{
					do
					{
						VertexPC vertexPC4 = m_points.m_vertices[i];
						float x2 = vertexPC4.position.x;
						iwVector3f.x = x2;
						VertexPC vertexPC2 = m_points.m_vertices[i];
						float y2 = vertexPC2.position.y;
						iwVector3f.y = y2;
						VertexPC vertexPC = m_points.m_vertices[i];
						float z2 = vertexPC.position.z;
						iwVector3f.z = z2;
						result[i] = iwVector3f;
					}
					while (++i < size3);
				}
				break;
			}
			case MeshPrimitiveType.MeshEdge:
			{
				int size2 = m_lines.m_vertices.Size;
				result = new IwTArray<IwVector3f>(size2);
				result.SetSize(size2);
				int i = 0;
				if (0 < size2)
				{
					do
					{
						VertexP vertexP4 = m_lines.m_vertices[i];
						float x = vertexP4.position.x;
						iwVector3f.x = x;
						VertexP vertexP2 = m_lines.m_vertices[i];
						float y = vertexP2.position.y;
						iwVector3f.y = y;
						VertexP vertexP = m_lines.m_vertices[i];
						float z = vertexP.position.z;
						iwVector3f.z = z;
						result[i] = iwVector3f;
					}
					while (++i < size2);
				}
				break;
			}
			case MeshPrimitiveType.MeshTriangle:
			{
				int size = m_shadedTriangles.m_vertices.Size;
				result = new IwTArray<IwVector3f>(size);
				result.SetSize(size);
				int i = 0;
				if (0 < size)
				{
					do
					{
						VertexPN vertexPN4 = m_shadedTriangles.m_vertices[i];
						float x3 = vertexPN4.position.x;
						iwVector3f.x = x3;
						VertexPN vertexPN2 = m_shadedTriangles.m_vertices[i];
						float y3 = vertexPN2.position.y;
						iwVector3f.y = y3;
						VertexPN vertexPN = m_shadedTriangles.m_vertices[i];
						float z3 = vertexPN.position.z;
						iwVector3f.z = z3;
						result[i] = iwVector3f;
					}
					while (++i < size);
				}
				break;
			}
			}
			return result;
		}

		/// <summary>
		/// Passing false does nothing, so sphere mode can't be switched off through this method.
		/// </summary>
		public override void DrawPointsAsSpheres([MarshalAs(UnmanagedType.U1)] bool shouldEnable)
		{
			if (shouldEnable)
			{
				m_points.EnableSphereDrawing();
			}
		}

		/// <summary>
		/// The explicit cast throws for a mesh of another type, so the early return only catches a
		/// null sourceMesh. The meshType argument, not m_meshType, picks the array, and vertices
		/// are appended after the existing ones.
		/// </summary>
		public override void CopyVerticesIntoFrom(IMesh sourceMesh, MeshPrimitiveType meshType, [MarshalAs(UnmanagedType.U1)] bool flushBuffer)
		{
			IndexedMesh indexedMesh = (IndexedMesh)sourceMesh;
			if (indexedMesh == null)
			{
				return;
			}
			m_meshType = m_drawables[0].m_meshType;
			switch (meshType)
			{
			case MeshPrimitiveType.MeshPoint:
				m_points.m_vertices.Append(indexedMesh.m_points.m_vertices);
				break;
			case MeshPrimitiveType.MeshEdge:
				m_lines.m_vertices.Append(indexedMesh.m_lines.m_vertices);
				break;
			case MeshPrimitiveType.MeshTriangle:
				m_shadedTriangles.m_vertices.Append(indexedMesh.m_shadedTriangles.m_vertices);
				break;
			}
		}

		/// <summary>
		/// vertexID indexes the array for the current type with no range check here; an unlisted
		/// type yields the default (0,0,0).
		/// </summary>
		public override IwVector3f GetVertexPosition(int vertexID)
		{
			IwVector3f iwVector3f = default(IwVector3f);
			MeshPrimitiveType meshPrimitiveType = (m_meshType = m_drawables[0].m_meshType);
			switch (meshPrimitiveType)
			{
			case MeshPrimitiveType.MeshPoint:
			{
				VertexPC vertexPC = m_points.m_vertices[vertexID];
				iwVector3f = vertexPC.position;
				break;
			}
			case MeshPrimitiveType.MeshEdge:
			{
				VertexP vertexP = m_lines.m_vertices[vertexID];
				iwVector3f = vertexP.position;
				break;
			}
			case MeshPrimitiveType.MeshTriangle:
			{
				VertexPN vertexPN = m_shadedTriangles.m_vertices[vertexID];
				iwVector3f = vertexPN.position;
				break;
			}
			}
			return new IwVector3f(iwVector3f.x, iwVector3f.y, iwVector3f.z);
		}

		/// <summary>
		/// One normal per shaded-triangle vertex, so this equals the shaded vertex count.
		/// </summary>
		public override int GetNumberOfVertexNormals()
		{
			return m_shadedTriangles.m_vertices.Size;
		}

		public override IwVector3f GetVertexNormal(int vertexID)
		{
			VertexPN vertexPN = m_shadedTriangles.m_vertices[vertexID];
			IwVector3f normal = vertexPN.normal;
			return new IwVector3f(normal.x, normal.y, normal.z);
		}

		public override IwTArray<IwVector3f> GetVertexNormals()
		{
			int size = m_shadedTriangles.m_vertices.Size;
			IwTArray<IwVector3f> iwTArray = new IwTArray<IwVector3f>(size);
			iwTArray.SetSize(size);
			IwVector3f iwVector3f = default(IwVector3f);
			int i = 0;
			if (0 < size)
			{
				do
				{
					VertexPN vertexPN4 = m_shadedTriangles.m_vertices[i];
					float x = vertexPN4.normal.x;
					iwVector3f.x = x;
					VertexPN vertexPN2 = m_shadedTriangles.m_vertices[i];
					float y = vertexPN2.normal.y;
					iwVector3f.y = y;
					VertexPN vertexPN = m_shadedTriangles.m_vertices[i];
					float z = vertexPN.normal.z;
					iwVector3f.z = z;
					iwTArray[i] = iwVector3f;
				}
				while (++i < size);
			}
			return iwTArray;
		}

		/// <summary>
		/// Returns 2·n entries: positions first, then the normals in the same order. With 3
		/// vertices the layout is [p0,p1,p2,n0,n1,n2], so normal k sits at k + n.
		/// </summary>
		public override IwTArray<IwVector3f> GetVerticesAndNormals()
		{
			int size = m_shadedTriangles.m_vertices.Size;
			int size2 = size * 2;
			IwTArray<IwVector3f> iwTArray = new IwTArray<IwVector3f>(size2);
			iwTArray.SetSize(size2);
			IwVector3f iwVector3f = default(IwVector3f);
			int i = 0;
			if (0 < size)
			{
				do
				{
					VertexPN vertexPN4 = m_shadedTriangles.m_vertices[i];
					float x = vertexPN4.position.x;
					iwVector3f.x = x;
					VertexPN vertexPN5 = m_shadedTriangles.m_vertices[i];
					float y = vertexPN5.position.y;
					iwVector3f.y = y;
					VertexPN vertexPN6 = m_shadedTriangles.m_vertices[i];
					float z = vertexPN6.position.z;
					iwVector3f.z = z;
					iwTArray[i] = iwVector3f;
					VertexPN vertexPN3 = m_shadedTriangles.m_vertices[i];
					float x2 = vertexPN3.normal.x;
					iwVector3f.x = x2;
					VertexPN vertexPN2 = m_shadedTriangles.m_vertices[i];
					float y2 = vertexPN2.normal.y;
					iwVector3f.y = y2;
					VertexPN vertexPN = m_shadedTriangles.m_vertices[i];
					float z2 = vertexPN.normal.z;
					iwVector3f.z = z2;
					iwTArray[i + size] = iwVector3f;
				}
				while (++i < size);
			}
			return iwTArray;
		}

		/// <summary>
		/// Rebuilds the shaded lines from scratch, reading points as (i, i+1) pairs, so the input
		/// needs an even count. Both vertices of a pair take the normal at normals[i], and the loop
		/// bound is re-read from points.Size on every pass.
		/// </summary>
		public override void AddEdges(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals)
		{
			m_shadedLines.Reset();
			int size = points.Size;
			int i = 0;
			if (0 < size)
			{
				do
				{
					int num = i + 1;
					VertexPN item = default(VertexPN);
					VertexPN item2 = default(VertexPN);
					IwVector3f iwVector3f3 = points[i];
					IwVector3f iwVector3f4 = points[i];
					IwVector3f iwVector3f5 = points[i];
					IwVector3f position = new IwVector3f(iwVector3f5.x, iwVector3f4.y, iwVector3f3.z);
					item.position = position;
					IwVector3f iwVector3f6 = points[num];
					IwVector3f iwVector3f7 = points[num];
					IwVector3f iwVector3f8 = points[num];
					IwVector3f position2 = new IwVector3f(iwVector3f8.x, iwVector3f7.y, iwVector3f6.z);
					item2.position = position2;
					IwVector3f iwVector3f9 = normals[i];
					IwVector3f iwVector3f10 = normals[i];
					IwVector3f iwVector3f11 = normals[i];
					IwVector3f normal = new IwVector3f(iwVector3f11.x, iwVector3f10.y, iwVector3f9.z);
					item.normal = normal;
					IwVector3f iwVector3f12 = normals[i];
					IwVector3f iwVector3f13 = normals[i];
					IwVector3f iwVector3f14 = normals[i];
					IwVector3f normal2 = new IwVector3f(iwVector3f14.x, iwVector3f13.y, iwVector3f12.z);
					item2.normal = normal2;
					m_shadedLines.m_vertices.Add(item);
					m_shadedLines.m_vertices.Add(item2);
					i += 2;
				}
				while (i < points.Size);
			}
		}

		/// <summary>
		/// Sizes the line array to points.Size first and then writes by index, so it overwrites the
		/// previous contents in place rather than appending. Each step reads points i and i+1, so
		/// an even count is expected.
		/// </summary>
		public override void AddEdges(IwTArray<IwVector3f> points)
		{
			m_lines.m_vertices.SetSize(points.Size);
			int size = points.Size;
			int i = 0;
			if (0 < size)
			{
				do
				{
					int num = i + 1;
					VertexP item = default(VertexP);
					VertexP item2 = default(VertexP);
					IwVector3f iwVector3f = points[i];
					IwVector3f iwVector3f2 = points[i];
					IwVector3f iwVector3f3 = points[i];
					IwVector3f position = new IwVector3f(iwVector3f3.x, iwVector3f2.y, iwVector3f.z);
					item.position = position;
					IwVector3f iwVector3f4 = points[num];
					IwVector3f iwVector3f5 = points[num];
					IwVector3f iwVector3f6 = points[num];
					IwVector3f position2 = new IwVector3f(iwVector3f6.x, iwVector3f5.y, iwVector3f4.z);
					item2.position = position2;
					m_lines.m_vertices[i] = item;
					m_lines.m_vertices[num] = item2;
					i += 2;
				}
				while (i < points.Size);
			}
		}

		/// <summary>
		/// Each edge stores two vertices: 8 stored vertices give 8 when the flag is false and 4
		/// when it is true.
		/// </summary>
		public override int GetEdgeCount([MarshalAs(UnmanagedType.U1)] bool divideByVerticesPerEdge)
		{
			if (!divideByVerticesPerEdge)
			{
				return m_lines.m_vertices.Size;
			}
			return m_lines.m_vertices.Size / 2;
		}

		public override void DrawEdgesAsCylinders([MarshalAs(UnmanagedType.U1)] bool shouldEnable)
		{
			if (shouldEnable)
			{
				m_lines.EnableCylinderDrawing();
			}
			else
			{
				m_lines.DisableCylinderDrawing();
			}
		}

		public override void DrawEdgesAsArrows([MarshalAs(UnmanagedType.U1)] bool shouldEnable, [MarshalAs(UnmanagedType.U1)] bool pointOnBothEnds)
		{
			if (shouldEnable)
			{
				m_lines.EnableArrowDrawing(pointOnBothEnds);
			}
			else
			{
				m_lines.DisableArrowDrawing();
			}
		}

		/// <summary>
		/// Stored as float on the lines drawable, where it is multiplied by the scale factor to get
		/// the tube radius.
		/// </summary>
		public override void SetCylinderRadius(double radius)
		{
			m_lines.m_cylinderRadius = (float)radius;
		}

		public override void SetCylinderScaleFactor(double scale)
		{
			m_lines.m_cylinderScaleFactor = (float)scale;
		}

		/// <summary>
		/// Replaces the shaded-triangle array; normals must hold at least points.Size entries, one
		/// per vertex at the same index.
		/// </summary>
		public override void AddTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals)
		{
			m_shadedTriangles.m_vertices.ReSet();
			int size = points.Size;
			int i = 0;
			if (0 < size)
			{
				do
				{
					VertexPN item = default(VertexPN);
					IwVector3f iwVector3f = points[i];
					IwVector3f iwVector3f2 = points[i];
					IwVector3f iwVector3f3 = points[i];
					IwVector3f position = new IwVector3f(iwVector3f3.x, iwVector3f2.y, iwVector3f.z);
					item.position = position;
					IwVector3f iwVector3f4 = normals[i];
					IwVector3f iwVector3f5 = normals[i];
					IwVector3f iwVector3f6 = normals[i];
					IwVector3f normal = new IwVector3f(iwVector3f6.x, iwVector3f5.y, iwVector3f4.z);
					item.normal = normal;
					m_shadedTriangles.m_vertices.Add(item);
					i++;
				}
				while (i < size);
			}
		}

		/// <summary>
		/// Fills m_triangles, which GetVertices, GetFaceCount and the normal queries never read;
		/// those all use m_shadedTriangles.
		/// </summary>
		public override void AddTriangles(IwTArray<IwVector3f> points)
		{
			m_triangles.m_vertices.ReSet();
			int size = points.Size;
			int i = 0;
			if (0 < size)
			{
				do
				{
					VertexP item = default(VertexP);
					IwVector3f iwVector3f = points[i];
					IwVector3f iwVector3f2 = points[i];
					IwVector3f iwVector3f3 = points[i];
					IwVector3f position = new IwVector3f(iwVector3f3.x, iwVector3f2.y, iwVector3f.z);
					item.position = position;
					m_triangles.m_vertices.Add(item);
					i++;
				}
				while (i < size);
			}
		}

		/// <summary>
		/// Fills m_shadedTriangles with positions and normals exactly as the two-array AddTriangles
		/// does, replacing its earlier contents.
		/// </summary>
		public override void AddUVTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector2f> uvPoints)
		{
			m_shadedTriangles.m_vertices.ReSet();
			int size = points.Size;
			int i = 0;
			if (0 < size)
			{
				do
				{
					VertexPN item = default(VertexPN);
					IwVector3f iwVector3f = points[i];
					IwVector3f iwVector3f2 = points[i];
					IwVector3f iwVector3f3 = points[i];
					IwVector3f position = new IwVector3f(iwVector3f3.x, iwVector3f2.y, iwVector3f.z);
					item.position = position;
					IwVector3f iwVector3f4 = normals[i];
					IwVector3f iwVector3f5 = normals[i];
					IwVector3f iwVector3f6 = normals[i];
					IwVector3f normal = new IwVector3f(iwVector3f6.x, iwVector3f5.y, iwVector3f4.z);
					item.normal = normal;
					m_shadedTriangles.m_vertices.Add(item);
					i++;
				}
				while (i < size);
			}
		}

		/// <summary>
		/// Replaces the colored-triangle array; colors[i] supplies the color of points[i].
		/// </summary>
		public override void AddColoredTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> colors)
		{
			m_coloredTriangles.m_vertices.ReSet();
			int size = points.Size;
			int i = 0;
			if (0 < size)
			{
				do
				{
					VertexPC item = default(VertexPC);
					IwVector3f iwVector3f = points[i];
					IwVector3f iwVector3f2 = points[i];
					IwVector3f iwVector3f3 = points[i];
					IwVector3f position = new IwVector3f(iwVector3f3.x, iwVector3f2.y, iwVector3f.z);
					item.position = position;
					IwVector3f iwVector3f4 = colors[i];
					IwVector3f iwVector3f5 = colors[i];
					IwVector3f iwVector3f6 = colors[i];
					IwVector3f color = new IwVector3f(iwVector3f6.x, iwVector3f5.y, iwVector3f4.z);
					item.color = color;
					m_coloredTriangles.m_vertices.Add(item);
					i++;
				}
				while (i < size);
			}
		}

		/// <summary>
		/// Counts shaded-triangle vertices; with the flag set, 12 vertices give 4 faces via integer
		/// division.
		/// </summary>
		public override int GetFaceCount([MarshalAs(UnmanagedType.U1)] bool divideByVerticesPerFace)
		{
			if (!divideByVerticesPerFace)
			{
				return m_shadedTriangles.m_vertices.Size;
			}
			return m_shadedTriangles.m_vertices.Size / 3;
		}

		/// <summary>
		/// When useMatrix is set, mV must point to a 4x4 float matrix that is multiplied onto the
		/// model-view matrix (5888 is GL_MODELVIEW) and undone by the final pop. 32884 is
		/// GL_VERTEX_ARRAY, enabled around every draw.
		/// </summary>
		private unsafe void DrawInternal(DrawableInstance inst, float* mV, [MarshalAs(UnmanagedType.U1)] bool useMatrix)
		{
			if (useMatrix)
			{
				Module1.glPushMatrix();
				Module1.glMatrixMode(5888);
				Module1.glMultMatrixf(mV);
			}
			Module1.glEnableClientState(32884);
			m_shadedLines.OnRender(inst);
			m_shadedTriangles.OnRender(inst);
			bool drawAsArrows = m_lines.m_drawAsArrows;
			// Lines drawn as arrows or cylinders, and points drawn as spheres, are rendered here.
			// The two checks below render the plain-mode case, so each of the two drawables
			// renders exactly once per call.
			if (drawAsArrows || m_lines.m_drawAsCylinders || m_points.m_drawAsSphere)
			{
				if (drawAsArrows || m_lines.m_drawAsCylinders)
				{
					m_lines.OnRender(inst);
				}
				if (m_points.m_drawAsSphere)
				{
					m_points.OnRender(inst);
				}
			}
			if (!m_points.m_drawAsSphere)
			{
				m_points.OnRender(inst);
			}
			if (!m_lines.m_drawAsArrows && !m_lines.m_drawAsCylinders)
			{
				m_lines.OnRender(inst);
			}
			// Plain and colored triangles are drawn last, after the shaded geometry, the lines and
			// the points.
			m_triangles.OnRender(inst);
			m_coloredTriangles.OnRender(inst);
			Module1.glDisableClientState(32884);
			if (useMatrix)
			{
				Module1.glPopMatrix();
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (!disposing)
			{
				base.Dispose(false);
				return;
			}
			try
			{
				// The base class goes first, then each drawable in a nested finally, so a throw
				// from one Dispose still lets the rest run; points are released last.
				base.Dispose(true);
			}
			finally
			{
				try
				{
					m_shadedTriangles.Dispose();
				}
				finally
				{
					try
					{
						m_coloredTriangles.Dispose();
					}
					finally
					{
						try
						{
							m_triangles.Dispose();
						}
						finally
						{
							try
							{
								m_shadedLines.Dispose();
							}
							finally
							{
								try
								{
									m_lines.Dispose();
								}
								finally
								{
									m_points.Dispose();
								}
							}
						}
					}
				}
			}
		}
	}
}
