/*
 * Flattens the selected vertices onto a plane through their centroid, with the Y axis as normal.
 * The constructor fixes normalToUse, and TopoMakePlanarCmd does all the work; Copy keeps the same
 * axis.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class TopoMakeYPlanarCmd : TopoMakePlanarCmd
	{
		public TopoMakeYPlanarCmd(SubDExecutive executive) : base(executive)
		{
			normalToUse = new IwVector3d(0, 1, 0);
		}

		public override AbstractSubObjectCommand Copy()
		{
			TopoMakeYPlanarCmd newCmd = new TopoMakeYPlanarCmd(SubDExec) { normalToUse = this.normalToUse };
			return newCmd;
		}

		public override string GetName()
		{
			return Strings.CommandLabels.FlattenY;
		}
	}
}
