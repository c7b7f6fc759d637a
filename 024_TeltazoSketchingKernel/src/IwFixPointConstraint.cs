/*
 * Fixes one sketch vertex to the point pt: the constraint stores that point, marks itself as
 * constraining a single item, takes an ID when the sketch has an ID mapper, and links itself to
 * the vertex.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

using IwSketch = Teltazo.SolidsSharp.Sketch.IwSketch;

namespace Teltazo.SketchingKernel
{
	public class IwFixPointConstraint : IwSketchConstraint
	{
		public IwVector3d point;
		public IwFixPointConstraint(IwSketch sketch, IwSketchVertex vert,IwVector3d pt) : base(sketch)
		{
			m_sketchExec = sketch;
			this.m_type = IwConstraintType.FixPoint;
			this.m_onlyOneThingConstrained = true;
			
			this.point = pt;


			if (sketch.ConstraintIdMapper != null)
				sketch.ConstraintIdMapper.AssignID(this);

			m_verts.Add(vert);
			vert.SketchConstraints.Add(this);

		}
	}
}
