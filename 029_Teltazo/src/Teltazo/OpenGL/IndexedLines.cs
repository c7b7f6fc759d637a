/*
 * Draws pairs of vertices as solid 3D tubes or as arrows, building each shape from a GLU quadric
 * placed along one segment at a time. Cylinder mode and arrow mode exclude each other, and they
 * share the single quadric in m_quadric. Whichever Enable call finds that quadric null creates it;
 * the Disable calls and Dispose delete it. DrawAsCylinders and DrawAsArrows walk the vertex array
 * two entries at a time and hand each segment to RenderCylinder or RenderCone. Each of those
 * translates to the segment start and rotates the local z axis onto the segment direction. The
 * tube radius is m_cylinderRadius times m_cylinderScaleFactor, and m_numSides sets the slice count
 * of every cylinder and disk.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
	public class IndexedLines : ShadedVertexArray
	{
		public float m_lastSize;

		public float m_lastScale;

		public unsafe GLUquadric* m_quadric;

		public bool m_drawAsCylinders;

		public bool m_drawAsArrows;

		public bool m_twoArrows;

		public float m_cylinderRadius;

		public float m_cylinderScaleFactor;

		public int m_numSides;

		/// <summary>
		/// Treats vertices as independent pairs (0,1), (2,3) and so on, each drawn as a capped
		/// cylinder. With 5 vertices it draws pairs (0,1) and (2,3) and leaves vertex 4 alone; with
		/// 0 or 1 vertices it draws nothing.
		/// </summary>
		public void DrawAsCylinders(DrawableInstance inst)
		{
			unsafe
			{
				int i = 0;
				if (m_vertices.Size - 1 > 0)
				{
					do
					{
						IwVector3f iwVector3f = m_vertices[i].position;
						IwVector3f iwVector3f2 = m_vertices[i + 1].position;
						RenderCylinder(iwVector3f, iwVector3f2, true, m_quadric);
						i += 2;
					}
					while (i < m_vertices.Size - 1);
				}
			}
		}

		/// <summary>
		/// Does nothing while arrow mode is on, so the two modes stay exclusive; 100000 is
		/// GLU_SMOOTH, which asks for per-vertex normals on the quadric.
		/// </summary>
		public void EnableCylinderDrawing()
		{
			if (!m_drawAsArrows)
			{
				m_drawAsCylinders = true;
				m_drawAsArrows = false;
				unsafe
				{
					if (m_quadric == null)
					{
						GLUquadric* gLUquadric2 = Module1.gluNewQuadric();
						m_quadric = gLUquadric2;
						Module1.gluQuadricNormals(gLUquadric2, 100000);
					}
				}
			}
		}

		/// <summary>
		/// Deletes the shared quadric unless arrow mode still uses it, so the next Enable call
		/// creates a new one.
		/// </summary>
		public void DisableCylinderDrawing()
		{
			m_drawAsCylinders = false;
			unsafe
			{
				if (m_quadric != null && !m_drawAsArrows)
				{
					Module1.gluDeleteQuadric(m_quadric);
					m_quadric = null;
				}
			}
		}

		/// <summary>
		/// Draws the first pair and the last pair differently from the middle pairs. With 6
		/// vertices, (0,1) becomes a cylinder or a reversed cone, (2,3) becomes a cylinder, and
		/// (4,5) becomes a cone pointing at vertex 5. Exactly 2 vertices give a single cone; fewer
		/// give nothing.
		/// </summary>
		public void DrawAsArrows(DrawableInstance inst)
		{
			unsafe
			{
				int size = m_vertices.Size;
				IwVector3f iwVector3f = default(IwVector3f);
				IwVector3f iwVector3f2 = default(IwVector3f);
				if (size == 2)
				{
					IwVector3f position = m_vertices[0].position;
					iwVector3f = position;
					IwVector3f position2 = m_vertices[1].position;
					iwVector3f2 = position2;
					RenderCone(iwVector3f, iwVector3f2, m_quadric);
					return;
				}
				if (size <= 2)
				{
					return;
				}
				if (!m_twoArrows)
				{
					IwVector3f position3 = m_vertices[0].position;
					iwVector3f = position3;
					IwVector3f position4 = m_vertices[1].position;
					iwVector3f2 = position4;
					RenderCylinder(iwVector3f, iwVector3f2, true, m_quadric);
				}
				else
				{
					// With arrows on both ends, the first segment is a cone running from vertex 1
					// to vertex 0, so its tip sits on vertex 0.
					IwVector3f position5 = m_vertices[1].position;
					iwVector3f = position5;
					IwVector3f position6 = m_vertices[0].position;
					iwVector3f2 = position6;
					RenderCone(iwVector3f, iwVector3f2, m_quadric);
				}
				int i = 2;
				int num = size - 2;
				if (2 < num)
				{
					do
					{
						IwVector3f position7 = m_vertices[i].position;
						iwVector3f = position7;
						IwVector3f position8 = m_vertices[i + 1].position;
						iwVector3f2 = position8;
						RenderCylinder(iwVector3f, iwVector3f2, true, m_quadric);
						i += 2;
					}
					while (i < num);
				}
				// The final pair always starts at size - 2, whatever the middle loop covered.
				IwVector3f position9 = m_vertices[num].position;
				iwVector3f = position9;
				IwVector3f position10 = m_vertices[size - 1].position;
				iwVector3f2 = position10;
				RenderCone(iwVector3f, iwVector3f2, m_quadric);
			}
		}

		/// <summary>
		/// Clears cylinder mode so that only one mode is active, and reuses the quadric if one
		/// already exists.
		/// </summary>
		public void EnableArrowDrawing([MarshalAs(UnmanagedType.U1)] bool pointOnBothEnds)
		{
			m_drawAsArrows = true;
			m_twoArrows = pointOnBothEnds;
			m_drawAsCylinders = false;
			unsafe
			{
				if (m_quadric == null)
				{
					GLUquadric* gLUquadric2 = Module1.gluNewQuadric();
					m_quadric = gLUquadric2;
					Module1.gluQuadricNormals(gLUquadric2, 100000);
				}
			}
		}

		/// <summary>
		/// Deletes the quadric with no check on cylinder mode, because arrow mode cleared that flag
		/// and EnableCylinderDrawing refuses to set it while arrows are on.
		/// </summary>
		public void DisableArrowDrawing()
		{
			m_drawAsArrows = false;
			unsafe
			{
				if (m_quadric != null)
				{
					Module1.gluDeleteQuadric(m_quadric);
					m_quadric = null;
				}
			}
		}

		/// <summary>
		/// GLU cylinders grow along local +z, so the matrix is translated to start and rotated
		/// until z points at end; the length is the segment's Euclidean length. The rotation is
		/// undone by the push/pop pair.
		/// </summary>
		public unsafe void RenderCylinder(IwVector3f start, IwVector3f end, [MarshalAs(UnmanagedType.U1)] bool drawEndCaps, GLUquadric* quadric)
		{
			float angle;
			float num = start.x;
			float num2 = end.x - num;
			float num3 = start.y;
			float num4 = end.y - num3;
			float z = start.z;
			float num5 = end.z - z;
			double radius = (double)m_cylinderScaleFactor * m_cylinderRadius;
			double num6 = num4;
			double num7 = num2;
			double num8 = num5;
			float num9 = Module1.sqrtf((float)(num7 * num7 + num6 * num6 + num8 * num8));
			Module1.glPushMatrix();
			Module1.glTranslatef(num, num3, z);
			float x;
			float y;
			// Horizontal segment: rotate z onto x, then spin about x by -atan(dy/dx) degrees
			// (57.29578 is 180/π). For example, end - start = (-1,0,0) gives 0 + 180 = 180°, which
			// points along -x.
			if (global::System.Math.Abs(num5) == 0f)
			{
				Module1.glRotatef(90f, 0f, 1f, 0f);
				angle = Module1.atanf((float)((double)num4 / (double)num2)) * -57.29578f;
				if (num2 < 0f)
				{
					angle += 180f;
				}
				x = 1f;
				y = 0f;
			}
			else
			{
				// General case: tilt by acos(dz/L) about the axis dz·(-dy, dx, 0). Negating the
				// angle when dz < 0 cancels the axis flip. For example, (0,3,4) gives L=5, an
				// angle of 36.87° and an axis of (-12,0,0), which carries z onto (0,0.6,0.8).
				angle = Module1.acosf((float)((double)num5 / (double)num9)) * 57.29578f;
				if (num5 < 0f)
				{
					angle = 0f - angle;
				}
				x = (float)((double)(0f - num4) * (double)num5);
				y = (float)((double)num5 * (double)num2);
			}
			Module1.glRotatef(angle, x, y, 0f);
			// 100020 and 100021 are GLU_OUTSIDE and GLU_INSIDE. The start cap is drawn
			// inside-facing, so its normal points back along -z, and the end cap outside-facing at
			// z = L.
			Module1.gluQuadricOrientation(quadric, 100020);
			Module1.gluCylinder(quadric, radius, radius, num9, m_numSides, 1);
			if (drawEndCaps)
			{
				Module1.gluQuadricOrientation(quadric, 100021);
				Module1.gluDisk(quadric, 0.0, radius, m_numSides, 1);
				Module1.glTranslatef(0f, 0f, num9);
				Module1.gluQuadricOrientation(quadric, 100020);
				Module1.gluDisk(quadric, 0.0, radius, m_numSides, 1);
			}
			Module1.glPopMatrix();
		}

		/// <summary>
		/// Same placement as RenderCylinder, but the shape tapers from a base of twice the tube
		/// radius to a point at end. For example, radius 0.5 and scale 2 give a tube of 1.0 and a
		/// cone base of 2.0; only the base gets a disk.
		/// </summary>
		public unsafe void RenderCone(IwVector3f start, IwVector3f end, GLUquadric* quadric)
		{
			float angle;
			float num = start.x;
			float num2 = end.x - num;
			float num3 = start.y;
			float num4 = end.y - num3;
			float z = start.z;
			float num5 = end.z - z;
			double num6 = (double)m_cylinderScaleFactor * m_cylinderRadius;
			double num7 = num4;
			double num8 = num2;
			double num9 = num5;
			float num10 = Module1.sqrtf((float)(num8 * num8 + num7 * num7 + num9 * num9));
			Module1.glPushMatrix();
			Module1.glTranslatef(num, num3, z);
			float x;
			float y;
			if (global::System.Math.Abs(num5) == 0f)
			{
				Module1.glRotatef(90f, 0f, 1f, 0f);
				angle = Module1.atanf((float)((double)num4 / (double)num2)) * -57.29578f;
				if (num2 < 0f)
				{
					angle += 180f;
				}
				x = 1f;
				y = 0f;
			}
			else
			{
				angle = Module1.acosf((float)((double)num5 / (double)num10)) * 57.29578f;
				if (num5 < 0f)
				{
					angle = 0f - angle;
				}
				x = (float)((double)(0f - num4) * (double)num5);
				y = (float)((double)num5 * (double)num2);
			}
			Module1.glRotatef(angle, x, y, 0f);
			Module1.gluQuadricOrientation(quadric, 100020);
			double radius = num6 * 2.0;
			Module1.gluCylinder(quadric, radius, 0.0, num10, m_numSides, 1);
			Module1.gluQuadricOrientation(quadric, 100021);
			Module1.gluDisk(quadric, 0.0, radius, m_numSides, 1);
			Module1.glTranslatef(0f, 0f, num10);
			Module1.glPopMatrix();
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
				unsafe
				{
					GLUquadric* quadric2 = m_quadric;
					if (quadric2 != null)
					{
						Module1.gluDeleteQuadric(quadric2);
						m_quadric = null;
					}
				}
			}
			finally
			{
				base.Dispose(true);
			}
		}
	}
}
