using System;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Represents the current IwPolyBrep's display settings in a SVE for one view.
	/// </summary>
	[Serializable]
	[System.CLSCompliant(true)]
	public class DisplayState
	{
		/// <summary>
		/// The subdivision level of the IwPloyBrep
		/// </summary>
		public int SubdivisionLevel { get; set; }

		/// <summary>
		/// Are edges hidden on this display?
		/// </summary>
		public bool HideEdges { get; set; }

		/// <summary>
		/// Are faces hidden on this display?
		/// </summary>
		public bool HideFaces { get; set; }

		/// <summary>
		/// Are vertices hidden on this display?
		/// </summary>
		public bool HideVertices { get; set; }

		/// <summary>
		/// The type of display used for this display.
		/// </summary>
		public InternalDisplayMode DisplayType { get; set; }
	}
}
