/*
 * Executive without a brep. It returns null for its top-level object and its id container and only
 * stores a bounding box. It still creates its own command stack, so undo and redo have a stack to
 * work on.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class RefExecutive : AbstractExecutive
	{
		IwExtent3d m_localBoundingBox;

		public override IwAObject GetTopLevelObject()
		{
			return null;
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
				return null;
			}
		}

    public RefExecutive(Node owner):base(owner)
    {
			this.CommandStack = new CommandStack(this);
			this.CurrentSelection = null;
    }

		/// <summary>
		/// The source executive is ignored; nothing is copied from it.
		/// </summary>
		public RefExecutive(Node owner, BrepExecutive source)
			: this(owner)
		{
			//Not doing anything here
		}

		protected override void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				base.Dispose(disposing);
			}
		}
	}
}
