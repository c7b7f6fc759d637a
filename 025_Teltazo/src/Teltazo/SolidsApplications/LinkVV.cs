using System;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sub;

namespace Teltazo.SolidsApplications
{
	/// <summary>
	/// struct linking a face vertex to a mesh vertex. it also has a weighting for compare
	/// </summary>
	internal struct LinkVV
	{
		internal int vertId;              // vertice Id
		/// <summary>
		/// Fields are shorts to keep the struct small; shifts wider than the short range are
		/// truncated by SetShift.
		/// </summary>
		internal short rot0;              // rotation the map must undergo for the 0 texture
		internal short translate_u0;      // shift u the map must undergo for 0 texture
		internal short translate_v0;      // shift v the map must undergo for the 0 texture
		internal short rot1;              // rotation the map must undergo for the 1 texture
		internal short translate_u1;      // shift u the map must undergo for the 1 texture
		internal short translate_v1;      // shift v the map must undergo for the 1 texture
		internal float weight;            // weighting for compare. sometimes none and sometimes the cosine between normals

		// constructors
		internal LinkVV(int vertexId)	{vertId = vertexId;weight = 1.0f; rot0 = 2; rot1 = 2; translate_u0 = 7; translate_v0 = 7;translate_u1 = 7; translate_v1 = 7;}
		/// <summary>
		/// Same defaults as above, but with a caller-supplied weight.
		/// </summary>
		internal LinkVV(int vertexId, float weightIn) { vertId = vertexId; weight = weightIn; rot0 = 2; rot1 = 2; translate_u0 = 7; translate_v0 = 7; translate_u1 = 7; translate_v1 = 7; }

		/// <summary>
		/// nice print for Linkvv
		/// </summary>
		public override string ToString()
		{
			StringBuilder str = new StringBuilder();
			str.AppendFormat("Link V={0}, weight={1}, ({2},{3},{4}) - ({5},{6},{7})", vertId, weight, rot0, translate_u0, translate_v0, rot1, translate_u1, translate_v1);
			return str.ToString();
		}

		/// <summary>
		/// return an int vector2 of the shift at a given index
		/// </summary>
		public IwIntVector2d Shift(int index)
		{
			// Any index other than 0 reads texture 1, so there is no range check.
			if (index == 0)
				return new IwIntVector2d(translate_u0, translate_v0);
			else
				return new IwIntVector2d(translate_u1, translate_v1);
		}
		/// <summary>
		/// set the shift at a given index
		/// </summary>
		internal void SetShift(int index,IwIntVector2d shift)
		{
			if (index == 0)
			{
				// The casts silently truncate components outside the short range.
				translate_u0 = (short)shift.x;
				translate_v0 = (short)shift.y;
			}
			else
			{
				translate_u1 = (short)shift.x;
				translate_v1 = (short)shift.y;
			}
		}
	}

    	/// <summary>
	/// weighted edge used for ordering a sequence of edges to be dissolved.
	/// </summary>
	internal struct WeightedEdge: IComparable<WeightedEdge>
	{
		internal int V1;
		internal int V2;
		internal double Weight;

		internal WeightedEdge(int v1, int v2, double weight)
		{
			V1 = v1;
			V2 = v2;
			Weight = weight;
		}



		/// <summary>
		/// comparison between two weighted edges. if equal they move down the 
		/// tree based on the vertId1 and then vertId2
		/// </summary>
		public int CompareTo(WeightedEdge that)
        {
            // Ordering is by Weight, then V1, then V2, so distinct edges with equal weight never
            // compare as equal in a sorted set. Two records with the same vertices and weight
            // still do.
            int a = Weight.CompareTo(that.Weight);
            if (a == 0)
            {
                a = V1.CompareTo(that.V1);
                if (a == 0)
                {
                    a = V2.CompareTo(that.V2);
                }
            }
            return a;
        }

		public override string ToString()
		{
			return "Weight = " + Weight.ToString() + " V1 = " + V1.ToString() + " V2 = " + V2.ToString();

		}
    }

    /// <summary>
    /// weighted edge used for ordering a sequence of edges to be dissolved.
    /// </summary>
    internal class WeightedPossibleEdge : IComparable<WeightedPossibleEdge>
    {
        internal IwPolyVertex V1;
        internal IwPolyVertex V2;
        internal double Weight;

        internal WeightedPossibleEdge(IwPolyVertex v1, IwPolyVertex v2, double weight)
        {
            V1 = v1;
            V2 = v2;
            Weight = weight;
        }



        /// <summary>
        /// comparison between two weighted edges. if equal they move down the 
        /// tree based on the vertId1 and then vertId2
        /// </summary>
        public int CompareTo(WeightedPossibleEdge that)
        {
            // Ties are broken on NodeNumber; two edges sharing both node numbers and weight
            // compare equal and would collide in a set.
            int a = Weight.CompareTo(that.Weight);
            if (a == 0)
            {
                a = V1.NodeNumber.CompareTo(that.V1.NodeNumber);
                if (a == 0)
                {
                    a = V2.NodeNumber.CompareTo(that.V2.NodeNumber);
                }
            }
            return a;
        }

        public override string ToString()
        {
            return "Weight = " + Weight.ToString() + " V1 = " + V1.NodeNumber.ToString() + " V2 = " + V2.NodeNumber.ToString();

        }
    }
}
