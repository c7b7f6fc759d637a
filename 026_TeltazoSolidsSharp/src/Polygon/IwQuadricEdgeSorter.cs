using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sorting;

namespace Teltazo.SolidsSharp.Polygon;

internal class IwQuadricEdgeSorter : IwAObject
{
    internal TreeBag<IwQuadricEdgeAttr> m_treeSort = new();

    private static readonly Random rand = new();
    internal void Add(IwQuadricEdgeAttr edgeAttr)
    {
        // Contains matches by comparison, so an equal Error counts as present; the error is raised
        // until no stored record ties with it.
        while (m_treeSort.Contains(edgeAttr))
        {
            // Raises the error by at most 0.01 percent of itself, so ordering barely changes. A
            // zero error is raised to the next representable value by the loop below.
            double error = edgeAttr.Error + edgeAttr.Error * 0.0001 *
                rand.NextDouble();
            // For tiny errors the addition may round back to the same value; drawing again, and at
            // least the next representable value, avoids a no-op.
            while (error == edgeAttr.Error)
            {
                error = Math.Max(edgeAttr.Error + edgeAttr.Error * 0.0001 *
                    rand.NextDouble(), Math.BitIncrement(edgeAttr.Error));
            }
            edgeAttr.Error = error;
        }

        m_treeSort.Add(edgeAttr);
    }

    internal void Remove(IwQuadricEdgeAttr loopForFace)
    {
        m_treeSort.Remove(loopForFace);
    }

    internal int Count => m_treeSort.Count;

    internal IwQuadricEdgeAttr Last()
    {
        return m_treeSort.Last();
    }

    internal IwQuadricEdgeAttr First()
    {
        return m_treeSort.First();
    }

    internal bool Contains(IwQuadricEdgeAttr loopForFace)
    {
        return m_treeSort.Contains(loopForFace);
    }
}
