namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Used to sort edges during the Ward simplification process.  weight is
/// the edge length between areas of the mesh that have the same planar normal.
/// </summary>
internal struct WeightedEdge : IComparable<WeightedEdge>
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

    public int CompareTo(WeightedEdge that)
    {
        // Ties on weight are broken by V1 and then V2. This gives a total order, so equal-weight
        // edges sort deterministically and distinct edges only compare equal when all three fields
        // match.
        int diff = Weight.CompareTo(that.Weight);

        if (diff == 0)
        {
            diff = V1.CompareTo(that.V1);

            if (diff == 0)
                diff = V2.CompareTo(that.V2);
        }

        return diff;
    }

    public override string ToString()
    {
        return "Weight = " + Weight.ToString() + " V1 = " + V1.ToString() + " V2 = " + V2.ToString();
    }
}
