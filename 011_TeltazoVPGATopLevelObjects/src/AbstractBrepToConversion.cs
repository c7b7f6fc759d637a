/*
 * Base for commands that turn a brep into something else. InputBrepObject returns the first input
 * node cast to VPGABrepObject, or null when there are no inputs or the first one is not a brep.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects {
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.abstractbreptoconversion", 1)]
	public abstract class AbstractBrepToConversion : AbstractTopLevelCommand {
		public AbstractBrepToConversion(GraphNode parent) : base(parent) {
		}

		#region Public Properties
		public VPGABrepObject InputBrepObject {
			get {
				IwTArray<GraphNode> inputNodes = new IwTArray<GraphNode>();
				GetInputs(inputNodes);

				if (inputNodes.Size == 0) {
					return null;
				}

				return inputNodes[0] as VPGABrepObject;
			}
		}
		#endregion
	}
}
