/*
 * Repairs two kinds of inconsistent topology on the brep. FixBadEdgeOrientations walks every edge
 * and compares the ends of its curve interval with its two vertices. Where the ends match the
 * vertices swapped, it reverses the curve parameterization and drops the UV trim curves on that
 * edge's edgeuses. FixLoops sorts a face's loops by computed orientation; when exactly one outer
 * loop exists but is not first in the face's list, it removes and reinserts that loop and then
 * sets the orientation of every loop.
 */
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;


namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable
    {
        /// <summary>
        /// Reverses the curve parameterization of edges whose curve runs opposite to their vertices.
        /// </summary>
        /// <param name="rbFixedEdges">True if any edges were fixed.</param>
        public void FixBadEdgeOrientations(out bool rbFixedEdges)
        {
            rbFixedEdges = false;

            IwTArray<IwEdge> arrpEdges = new IwTArray<IwEdge>();
            GetEdges(arrpEdges);

            // Get the tolerance of elimination -- no point in doing this if the
            // vertices are not really close...
            IwExtent3d exBox = default(IwExtent3d);
            CalculateBoundingBox(ref exBox, true);

            double pSize;
            IwVector3d vBoxDiag = exBox.DiagonalVector;
            // pSize is the diagonal length of the brep's bounding box; pSize / 1000.0 is the match
            // distance used below, e.g. a diagonal of 200 gives 0.2.
            pSize = vBoxDiag.Length();

            // Setup an array for found edgeuses
            IwTArray<IwEdgeuse> arrpEdgeuses = new IwTArray<IwEdgeuse>();

            for (int iCheckEdge = 0; iCheckEdge < arrpEdges.Size; iCheckEdge++)
            {
                IwEdge pEdge = arrpEdges[iCheckEdge];

                IwVertex pStartV = pEdge.StartVertex;
                IwVertex pEndV = pEdge.GetOtherVertex(pStartV);

                // the same vertex at both ends means that we have a closed edge...
                if (pStartV != pEndV)
                {
                    // A closed edge, with one vertex at both ends, is skipped because swapping its
                    // ends changes no distance.
                    IwVector3d vS, vE;

                    pEdge.Curve.EvaluatePoint(pEdge.Interval.Min, out vS);
                    pEdge.Curve.EvaluatePoint(pEdge.Interval.Max, out vE);

                    double pDistToStartStartV = vS.DistanceBetween(pStartV.Point);
                    double pDistToStartEndV = vE.DistanceBetween(pStartV.Point);

                    double pDistToEndStartV = vS.DistanceBetween(pEndV.Point);
                    double pDistToEndEndV = vE.DistanceBetween(pEndV.Point);

                    // Both swapped pairings must lie within the match distance: interval start
                    // near the end vertex, and interval end near the start vertex.
                    if ((pDistToEndStartV < pSize / 1000.0) && (pDistToStartEndV < pSize / 1000.0))                    
                    {

                        // The swap wins only when the interval start is nearer the end vertex than
                        // the start vertex. For example, with a match distance of 0.2, distances
                        // of 0.01 and 5.0 lead to a reversal.
                        if (pDistToEndStartV < pDistToStartStartV)
                        {
                            rbFixedEdges = true;

                            // Reverse the trim curves
                            IwExtent1d exInterval = pEdge.Interval;
                            pEdge.Curve.ReverseParameterization(exInterval, ref exInterval);

                            // Found the edge -- clear the trim curve
                            pEdge.GetEdgeuses(arrpEdgeuses);
                            // Each edgeuse that holds a UV trim curve gets it cleared with a
                            // tolerance of 0.0; edgeuses without one are left alone.
                            for (int iEdgeuse = 0; iEdgeuse < arrpEdgeuses.Size; iEdgeuse++)
                            {
                                IwEdgeuse pEdgeuse = arrpEdgeuses[iEdgeuse];
                                if (pEdgeuse.UVTrimCurvePointer != null)
                                    pEdgeuse.SetUVTrimCurve(null, 0.0);
                            }
                        }
                    }
                }
            }

        }

        #region Fix Loop Orientation
        public void FixLoops(IwFace pFace, out bool fixedSomething)
        {
            fixedSomething = false;
            IwTArray<IwLoop> arrpLoops = new IwTArray<IwLoop>();

            pFace.GetLoops( arrpLoops);

            // For a single loop that is not already outer, the loop is flipped when orientation is
            // Same or Unknown. fixedSomething stays false on this path even after a flip.
            if (arrpLoops.Size == 1)
            {
                if (!arrpLoops[0].IsOuterLoop())
                {
                    IwOrientationType orientationType;
                    bool matchesInner;
                    pFace.ComputeLoopOrientation(arrpLoops[0], out orientationType, null, true, out matchesInner);
                    if (orientationType == IwOrientationType.SameOrientation || orientationType == IwOrientationType.UnknownOrientation)
                    {
                        arrpLoops[0].FlipLoopOrientation();
                    }
                }
                return;  // Only one loop on the face.
            }


            // Sort the loops into outer or inner
            IwTArray<IwLoop> arrpOuterLoops = new IwTArray<IwLoop>();
            IwTArray<IwLoop> arrpInnerLoops = new IwTArray<IwLoop>();
            // Only SameOrientation counts as outer. Every other result, including unknown, goes to
            // the inner list.
            foreach (IwLoop pLoop in arrpLoops)
            {
                IwOrientationType orientationType;
                bool matchesInner;
                pFace.ComputeLoopOrientation(pLoop, out orientationType, null, true, out matchesInner);
                if (orientationType == IwOrientationType.SameOrientation)
                {
                    arrpOuterLoops.Add(pLoop);
                }
                else
                {
                    arrpInnerLoops.Add(pLoop);
                }
            }


            // Nothing changes unless exactly one outer loop was found; zero or several outer loops
            // leave the face as it is.
            if (arrpOuterLoops.Size == 1)
            {
                if (arrpLoops[0] != arrpOuterLoops[0])
                {
                    pFace.RemoveLoop(arrpOuterLoops[0]);
                    pFace.InsertLoop(arrpOuterLoops[0], true);
                    arrpOuterLoops[0].SetLoopOrientation(IwOrientationType.SameOrientation);
                    foreach (IwLoop pInnerLoop in arrpInnerLoops)
                    {
                        pInnerLoop.SetLoopOrientation(IwOrientationType.OppositeOrientation);
                    }
                    fixedSomething = true;
                }
            }
        }
        #endregion

    }
}
