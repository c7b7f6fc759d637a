/*
 * Flattens the selected vertices onto a plane through their centroid, with the X axis as normal.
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
	public class TopoMakeXPlanarCmd : TopoMakePlanarCmd
	{
		public TopoMakeXPlanarCmd(SubDExecutive executive) : base(executive)
		{
			normalToUse = new IwVector3d(1, 0, 0);
		}

		public override AbstractSubObjectCommand Copy()
		{
			TopoMakeXPlanarCmd newCmd = new TopoMakeXPlanarCmd(SubDExec) { normalToUse = this.normalToUse };
			return newCmd;
		}

		public override string GetName()
		{
			return Strings.CommandLabels.FlattenX;
		}
	}
}
