/*
 * Builds a horizontal or vertical offset constraint between two vertices and draws it. The
 * constructor keeps only one axis of the placement position, measured from the two vertices'
 * midpoint. GenerateGraphics then rebuilds Curves from the current vertex positions plus that
 * offset, so the dimension line keeps its distance from them as they move.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

using IwSketch = Teltazo.SolidsSharp.Sketch.IwSketch;

namespace Teltazo.SketchingKernel
{
	public class IwHVOffsetConstraint : IwSketchConstraint
	{
		public IwVector3d offsetVector;

		public IwHVOffsetConstraint(IwSketch sketch,IwSketchVertex vert0, IwSketchVertex vert1, IwVector3d pos,IwConstraintType type,double value) : base(sketch)
		{
			m_sketchExec = sketch;
			this.m_type = type;
			this.m_onlyOneThingConstrained = false;
			m_value = value;

			IwVector3d middle = (vert0.Point+vert1.Point) / 2.0;

			// Any type other than HorizontalOffset is treated as vertical. Example: vertices
			// (0,0,0) and (4,2,0) with pos (1,6,0), horizontal: the midpoint's y is 1, so
			// offsetVector is (0,5,0).
			if (type == IwConstraintType.HorizontalOffset)
			{
				double offset = pos.y - middle.y;
				offsetVector = new IwVector3d(0.0,offset,0.0);
			}
			else
			{
				double offset = pos.x - middle.x;
				offsetVector = new IwVector3d(offset, 0.0, 0.0);
			}

			if (sketch.ConstraintIdMapper != null)
				sketch.ConstraintIdMapper.AssignID(this);

			m_verts.Add(vert0);
			vert0.SketchConstraints.Add(this);

			m_verts.Add(vert1);
			vert1.SketchConstraints.Add(this);
		}

		public void GenerateGraphics(double pixelSize)
		{
			switch(ConstraintType)
			{
				case IwConstraintType.HorizontalOffset:
				{
					Curves.ReSet();
					IwVector3d pos0 = Vertices[0].Point;
					IwVector3d pos1 = Vertices[1].Point;
					IwVector3d middle = (pos0 + pos1)/2.0 + this.offsetVector;

					// Both ends move to the shifted midpoint's y, so the drawn line is horizontal
					// and its length is the x difference. Extension lines join these ends to the
					// real vertices. In the example above, the ends are (0,6) and (4,6).
					pos0.y = middle.y;
					pos1.y = middle.y;

					IwBSplineCurve curve0;
					IwBSplineCurve.CreateLineSegment(3, pos0, pos1, out curve0);
					Curves.Add(curve0);

					CreateArrow(pos0, pos1, pixelSize);
					CreateArrow(pos1, pos0, pixelSize);

					IwBSplineCurve ext0;
					IwBSplineCurve.CreateLineSegment(3, pos0, Vertices[0].Point, out ext0);
					Curves.Add(ext0);

					IwBSplineCurve ext1;
					IwBSplineCurve.CreateLineSegment(3, pos1, Vertices[1].Point, out ext1);
					Curves.Add(ext1);
					break;
				}

				case IwConstraintType.VerticalOffset:
				{
					Curves.ReSet();
					// The constructor adds vert0 and then vert1, so FirstElement and LastElement
					// match indices 0 and 1 used for the extension lines. The steps mirror the
					// horizontal case on x.
					IwVector3d pos0 = Vertices.FirstElement.Point;
					IwVector3d pos1 = Vertices.LastElement.Point;
					IwVector3d middle = (pos0 + pos1)/2.0 + this.offsetVector;

					pos0.x = middle.x;
					pos1.x = middle.x;

					IwBSplineCurve curve0;
					IwBSplineCurve.CreateLineSegment(3, pos0, pos1, out curve0);
					Curves.Add(curve0);

					CreateArrow(pos0, pos1, pixelSize);
					CreateArrow(pos1, pos0, pixelSize);

					IwBSplineCurve ext0;
					IwBSplineCurve.CreateLineSegment(3, pos0, Vertices[0].Point, out ext0);
					Curves.Add(ext0);

					IwBSplineCurve ext1;
					IwBSplineCurve.CreateLineSegment(3, pos1, Vertices[1].Point, out ext1);
					Curves.Add(ext1);
					break;
				}
			}
		}
	}
}
