/*
 * Executive with no geometry of its own: the top-level object and the id container are both null,
 * so only the shared settings of AbstractExecutive apply.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]	

	public class ConstructionPlaneExecutive : AbstractExecutive
	{
		public ConstructionPlaneExecutive(Node owner) : base(owner)
		{
		}
		public override IIdentifiableContainer IdObjectContainer
		{
			get
			{
				return null;
			}
		}

		public override IwAObject GetTopLevelObject()
		{
			return null;
		}
	}
}
