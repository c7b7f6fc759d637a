/*
 * Brep-backed executive that adds no behavior; both constructors pass straight through to
 * BrepExecutive.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class ImagePlaneExecutive : BrepExecutive
	{
		public ImagePlaneExecutive(Node owner, IwBrep brep) : base(owner, brep)
		{
		}

		public ImagePlaneExecutive(Node owner, ImagePlaneExecutive source)
			: base(owner, source)
		{
			//Nothing else
		}
	}
}
