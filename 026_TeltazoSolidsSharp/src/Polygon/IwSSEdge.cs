/*
 * Represents one directed half-edge of a polygon mesh. Each edge knows its start vertex, its face,
 * the next and previous edges around that face, and its mate on the adjacent face, so end points,
 * directions and corner angles are all read through those links. Sharpness values drive the crease
 * tests, and an edge with no mate marks a boundary.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon {
	public class IwSSEdge 
	{
		#region CLASS Variables

		public  long				m_history;
		protected internal IwSSEdgeAttr	m_attribute;
		protected internal IwSSEdge	m_mateEdge; 
		protected internal IwSSEdge	m_CCWE;			// really next
 		protected internal IwSSEdge	m_CWE;			// really previous
		public IwSSVertex				m_vertex;			// start
		protected internal IwSSFace	m_pFace;

 		public  int					m_long;

		protected internal IwSSQuadSideType 
									m_side;

		public double				sharpness;
		public double				prevEdgeSharpness;
		public double				nextEdgeSharpness;
		public double				m_knot;

		private IIdentifiable		m_controlMeshParent;

		#endregion
	
		public IwSSEdge() 
		{
		}
		/// <summary>
		/// An edge with no mate lies on the boundary and is sharp at every level. Otherwise
		/// next=false asks for sharpness &gt; 0 and next=true for sharpness &gt;= 1, so 0.5 is
		/// sharp only in the first case.
		/// </summary>
		public bool IsSharp(bool next = false) 
		{
			if (Mate == null)
				return true;

			if (!next) 
			{
				return (sharpness>0);
			} 

			return (sharpness>=1);
		}
		/// <summary>
		/// Uses the same thresholds as IsSharp but has no boundary shortcut.
		/// </summary>
		public bool IsSharpButNotLamina(bool next) 
		{
			if (!next) 
			{
				return (sharpness>0);
			} 

			return (sharpness>=1);
		}

		public IIdentifiable ControlMeshParent
		{
			get
			{
				return m_controlMeshParent;
			}
			protected internal set
			{
				m_controlMeshParent = value;
			}
		}

		public IwSSVertex StartVertex
		{
			get
			{
				return m_vertex;
			}
		}

		public IwVector3d StartPoint
		{
			get
			{
				return m_vertex.m_point;
			}
		}

		/// <summary>
		/// The end vertex is the start vertex of the next edge around the face.
		/// </summary>
		public IwSSVertex EndVertex
		{
			get
			{
				return m_CCWE.m_vertex;
			}
		}

		public IwVector3d EndPoint
		{
			get
			{
				return m_CCWE.m_vertex.m_point;
			}
		}
		public IwVector3d MidPoint
		{
			get
			{
				return (StartPoint + EndPoint) / 2;
			}
		}
		public IwVector3d CCWVector
		{
			get
			{
				return (EndPoint-StartPoint);
			}
		}
		public IwSSEdge CCWE
		{
			get
			{
				return m_CCWE;
			}
		}

		public IwSSEdge CWE
		{
			get
			{
				return m_CWE;
			}
		}

		public IwSSEdge Mate
		{
			get
			{
				return m_mateEdge;
			}
		}

		public IwSSFace Face
		{
			get
			{
				return m_pFace;
			}
		}
		public IwSSEdgeAttr Attribute
		{
			set
			{
				m_attribute = value;
			}

			get
			{
				return m_attribute;
			}
		}
		/// <summary>
		/// Parameter 0 gives the start point, 1 the end point and 0.5 the midpoint.
		/// </summary>
		public IwVector3d Evaluate(double parameter)
		{
			return StartPoint + parameter*CCWVector;
		}
		/// <summary>
		/// Measures the face corner at the start vertex, between this edge and the previous edge's
		/// start. It returns 0 when either side is shorter than about 1e-12.
		/// </summary>
		public double CalculateSectorAngle() 
		{
			IwVector3d	ccwVector = CCWVector;
			IwVector3d	cweVector = CWE.StartPoint - StartPoint;

			if (cweVector.LengthSquared() < 1e-24) 
				return 0;

			if ((EndPoint-StartPoint).LengthSquared() < 1e-24) 
				return 0;

			return ccwVector.AngleBetweenInDegrees(cweVector);
		}
		public void Draw()
		{
			IwVector3d	p0 = StartVertex.m_point;
			IwVector3d	p1 = EndVertex.m_point;

			Gfx.DrawLine(p0, p1);
			Gfx.DrawPoint(p0);
		}
		public void DrawAndShow() 
		{
			Gfx.Cyan();
			Draw();

			Gfx.Show(false);
		}
	}
}
