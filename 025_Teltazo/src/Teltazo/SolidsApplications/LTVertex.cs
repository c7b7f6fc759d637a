/*
 * Wraps a polygon vertex for use on lamina curves, with its own ID from a static counter and a
 * link to its lamina topology.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Text;

namespace Teltazo.SolidsApplications
{
	internal class LTVertex
	{
		/*******************************************************************************************
		* PROPERTIES
		*******************************************************************************************/
		internal static Int32 IDCounter;
		internal Int32 ID { get; set; }
		internal IwPolyVertex PolyVertex { get; set; }
		internal IwLaminaTopologyOnPolyBrep LaminaTopology { get; set; }
		internal Double CurveParameter { get; set; }
		/// <summary>
		/// Nothing is stored here: the value is read from and written to the owner's
		/// PointClassificationsOnPoly entry for PolyVertex. Any LTVertex of the same owner on that
		/// poly vertex, and LTCurve.IsOnBrepEdge, see the same value.
		/// </summary>
		internal LTClassification Classification { get { return LaminaTopology.Owner.PointClassificationsOnPoly[this.PolyVertex]; } set { LaminaTopology.Owner.PointClassificationsOnPoly[this.PolyVertex] = value; } }

		/*******************************************************************************************
		* CONSTRUCTORS
		*******************************************************************************************/
		internal LTVertex(IwLaminaTopologyOnPolyBrep laminaTopology, IwPolyVertex vertex)
		{
			this.ID = LTVertex.IDCounter++;
			this.LaminaTopology = laminaTopology;
			this.PolyVertex = vertex;
		}

		/*******************************************************************************************
		* METHODS
		*******************************************************************************************/
		public override String ToString()
		{
			StringBuilder sb = new StringBuilder();
			// Prints the wrapper's own ID next to the poly vertex's UniqueId and point.
			sb.AppendFormat("LTVertex ID = {0},  {1} {2}", this.ID, this.PolyVertex.UniqueId, this.PolyVertex.Point);
			return sb.ToString();
		}
	}
}
