/*
 * Sets up a decision-tree search over a polygon given as an outer and an inner vertex loop. The
 * constructor stores both loops and caches their mean edge length. SolveWrapper runs the base
 * search and returns its nodes as TriangulationDecisionNode.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    public class TriangulationDecisionTree : IwDecisionTree
    {
        public IwTArray<IwPolyVertex> outerLoop, innerLoop;
        public double avgEdgeLength;

        public TriangulationDecisionTree(IwTArray<IwPolyVertex> outside, IwTArray<IwPolyVertex> inside) : base()
        {
            outerLoop = outside;
            innerLoop = inside;
            // The loops must be assigned first, because CalculateAvgEdgeLength reads them.
            avgEdgeLength = CalculateAvgEdgeLength();
        }

        public IwTArray<TriangulationDecisionNode> SolveWrapper()
        {
            //Solve
            IwTArray<IwDecisionNode> solution = base.Solve(10, 5.0f);
            IwTArray<TriangulationDecisionNode> finalResult = new IwTArray<TriangulationDecisionNode>();
            for (int i = 0; i < solution.Size; i++)
            {
                // The explicit cast throws InvalidCastException if the base search returns a node
                // of any other type.
                finalResult.Add((TriangulationDecisionNode)solution[i]);
            }
            return finalResult;

        }
        /// <summary>
        /// Each loop is treated as closed: (i + 1) % Size pairs the last vertex with the first. For
        /// example, an outer square of side 1 with an empty inner loop gives 4 / 4 = 1. If both
        /// loops are empty, the result is 0.0 / 0.0, which is NaN.
        /// </summary>
        private double CalculateAvgEdgeLength()
        {
            double avgEdgeLength = 0;
            double totalEdges = outerLoop.Size + innerLoop.Size;
            //loop through the outside loop 
            for (int i = 0; i < outerLoop.Size; i++)
            {
                int currentIndex = (i + 1) % outerLoop.Size;
                double distance = outerLoop[i].Point.DistanceBetween(outerLoop[currentIndex].Point);
                avgEdgeLength += distance;
            }
            for (int i = 0; i < innerLoop.Size; i++)
            {
                int currentIndex = (i + 1) % innerLoop.Size;
                double distance = innerLoop[i].Point.DistanceBetween(innerLoop[currentIndex].Point);
                avgEdgeLength += distance;
            }
            avgEdgeLength = avgEdgeLength / totalEdges;
            return avgEdgeLength;
        }
    }
}
