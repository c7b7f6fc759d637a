/*
 * Holds the outer and inner vertex loops and their average edge length as shared data for
 * TriangulationDecisionNode, and runs the inherited Solve to return the selected nodes as that
 * type.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

internal class TriangulationDecisionTree : IwDecisionTree
{
    internal IwTArray<IwPolyVertex> outerLoop;
    internal IwTArray<IwPolyVertex> innerLoop;
    internal double avgEdgeLength;

    internal TriangulationDecisionTree(
       IwTArray<IwPolyVertex> outside,
       IwTArray<IwPolyVertex> inside)
    {
        outerLoop = outside;
        innerLoop = inside;
        // Computed once here and not recomputed if the loops change later.
        avgEdgeLength = CalculateAvgEdgeLength();
    }

    /// <summary>
    /// Casts each node from the base Solve; any node of another type makes the cast throw.
    /// </summary>
    internal IwTArray<TriangulationDecisionNode> SolveWrapper()
    {
        IwTArray<IwDecisionNode> results = Solve(10, 5);

        IwTArray<TriangulationDecisionNode> wrapperResults = new IwTArray<TriangulationDecisionNode>();
        for (int i = 0; i < results.Size; i++)
        {
            wrapperResults.Add((TriangulationDecisionNode)results[i]);
        }

        return wrapperResults;
    }

    /// <summary>
    /// Treats both loops as closed, with the modulo linking the last vertex back to the first, and
    /// divides by the total vertex count. For example, a unit-square outer loop (sum 4) and a
    /// 0.5-square inner loop (sum 2) give 6/8 = 0.75.
    /// </summary>
    private double CalculateAvgEdgeLength()
    {
        double totalSum = 0.0;
        double edgeCount = outerLoop.Size + innerLoop.Size;
        for (int i = 0; i < outerLoop.Size; i++)
        {
            int nextindex = (i + 1) % outerLoop.Size;
            double distAB = outerLoop[i].Point.DistanceBetween(outerLoop[nextindex].Point);
            totalSum += (distAB);
        }
        for (int i = 0; i < innerLoop.Size; i++)
        {
            int nextindex = (i + 1) % innerLoop.Size;
            double distAB = innerLoop[i].Point.DistanceBetween(innerLoop[nextindex].Point);
            totalSum += (distAB);
        }

        return totalSum / edgeCount;
    }
}
