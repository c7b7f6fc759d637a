/*
 * Binds the executive machinery to one IwBrep, which serves both as the top-level object for
 * constraints and as the id container for selections. Assigning Brep disposes the previous brep,
 * caches the new bounding box and invalidates the node. Every constructor chains through the
 * owner-only one, which creates the command stack.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class BrepExecutive : AbstractExecutive
	{
		IwBrep m_brep;

		IwExtent3d m_localBoundingBox;

		public override IwAObject GetTopLevelObject()
		{
			return Brep;
		}
		public IwBrep Brep				//a cached structure of topological component of IwBrep
		{
			get
			{
				return m_brep;
			}
			set
			{
        // The executive owns its brep: the old one is disposed on replacement and again in
        // Dispose.
        if (m_brep != null)
          m_brep.Dispose();

				m_brep = value;
				// A null brep leaves the previous bounding box in place.
				if (value != null)
				{
					IwExtent3d extents = new IwExtent3d();
					value.CalculateBoundingBox(ref extents); //we don't need to calculate it every time anymore
					this.LocalBoundingBox = extents;
				}
				this.Invalidate(ValidationTypes.ChildrenChanged | ValidationTypes.Name | ValidationTypes.PinsChanged | ValidationTypes.ViewsChanged | ValidationTypes.YawPitchRollChanged);
			}
		}

		public override IwExtent3d LocalBoundingBox
		{
			get
			{
				return m_localBoundingBox;
			}
			set
			{
				m_localBoundingBox = value;
			}
		}

		public override IIdentifiableContainer IdObjectContainer
		{
			get
			{
				return Brep;
			}
		}

		public BrepExecutive(Node owner, IwBrep brep) : this(owner)
		{
			this.Brep = brep;
		}

    public BrepExecutive(Node owner):base(owner)
    {
			this.CommandStack = new CommandStack(this);
			this.CurrentSelection = null;
    }

		/// <summary>
		/// Builds a new IwBrep from the source's brep instead of sharing the source's instance.
		/// </summary>
		public BrepExecutive(Node owner, BrepExecutive source) : this(owner)
		{
			this.Brep = new IwBrep(source.Brep);
		}

		protected override void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing && m_brep != null)
				{
					m_brep.Dispose();
					m_brep = null;
				}
				base.Dispose(disposing);
			}
		}
	}
}
