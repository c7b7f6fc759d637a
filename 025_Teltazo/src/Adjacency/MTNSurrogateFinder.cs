/*
 * Splits a poly brep's lamina edges into loops and pairs the loops with each other. The
 * LaminaLoopBuilder constructor repeatedly takes one loop out of the pool of lamina edges with
 * FindLaminaLoop and wraps it in a LaminaLoop2 tied to the brep. It then gives every loop not yet
 * paired the partner returned by xx and records the pair in loopPairs. The other fields are
 * working state for the builder, with tolerance set by the constructor.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

namespace Adjacency
{
    /// <summary>
    /// Holds one run of lamina edges of a brep; the parameterless constructor gives an empty loop,
    /// which is how the emptyLoop field is built.
    /// </summary>
    sealed class LaminaLoop2
    {
        internal ToggleState Owner;
        private double scale;
        private IwPolyBrep brep;
        internal IwTArray<IwPolyEdge> Edges = new IwTArray<IwPolyEdge>();
        internal LaminaLoop2(IwPolyBrep polyBrep, IwTArray<IwPolyEdge> edges)
        {
            Edges = edges;
            brep = polyBrep;
            scale = 1.0;
        }
        internal LaminaLoop2()
        {
            Edges = new IwTArray<IwPolyEdge>();
            scale = 1.0;
        }
    }

    sealed partial class LaminaLoopBuilder
    {
        private bool isProcessed = false;
        private IwPolyFace currentFace;
        private IwPolyBrep brep = null;
        private IwPolyFace previousFace;
        internal LaminaLoopBuilder(IwPolyBrep polyBrep, double tolerance)
        {
            this.tolerance = tolerance;
            loops.Clear();
            loopPairs.Clear();
            // Holds every loop already placed in a pair, on either side, so a loop taken as
            // someone's partner is not given a pair of its own later.
            HashSet<LaminaLoop2> pairedLoops = new HashSet<LaminaLoop2>();
            brep = polyBrep;
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            brep.GetLaminaEdges(laminaEdges);
            // Each pass extracts one loop and removes its edges from the pool, so the pass count
            // equals the number of loops found.
            while (laminaEdges.Size != 0)
            {
                IwTArray<IwPolyEdge> loopEdgeList = new IwTArray<IwPolyEdge>();
                IwPolyBrep.FindLaminaLoop(laminaEdges, null, loopEdgeList, false);
                foreach (IwPolyEdge edge in loopEdgeList)
                {
                    laminaEdges.RemoveElement(edge);
                }
                loops.Add(new LaminaLoop2(polyBrep, loopEdgeList));
            }
            // With an odd number of loops they cannot all be matched two by two, so a message is
            // written to the console, but pairing still goes ahead.
            if (loops.Size % 2 == 1)
            {
                Console.WriteLine(EmbeddedResourceLoader.gt(14899));
            }
            foreach (LaminaLoop2 loop in loops)
            {
                if (!pairedLoops.Contains(loop))
                {
                    // Both the loop and its partner are marked before the next iteration, so the
                    // foreach skips the partner when it reaches it.
                    LaminaLoop2 partner = xx(loop, pairedLoops);
                    pairedLoops.Add(loop);
                    pairedLoops.Add(partner);
                    loopPairs.Add(loop, partner);
                }
            }
        }
        LaminaLoop2 emptyLoop = new LaminaLoop2();
        IwTArray<LaminaLoop2> loops = new IwTArray<LaminaLoop2>();
        /// <summary>
        /// Maps the first loop of each pair to its partner; only that one direction is stored.
        /// </summary>
        Dictionary<LaminaLoop2, LaminaLoop2> loopPairs = new Dictionary<LaminaLoop2, LaminaLoop2>();
        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        HashSet<IwPolyFace> visitedFaces = new HashSet<IwPolyFace>();
        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyFace> startFaces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyFace> endFaces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyFace> stripFaces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyEdge> leftEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> rightEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyFace> candidateFaces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();
        double tolerance = 1.0;
        IwTArray<IwPolyEdge> pathEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyVertex> pathVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyEdge> traceEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyVertex> startVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyVertex> endVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyVertex> workVertices = new IwTArray<IwPolyVertex>();
    }
}
