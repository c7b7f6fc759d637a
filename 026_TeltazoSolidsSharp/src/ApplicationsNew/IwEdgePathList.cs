/*
 * Builds a path of poly edges that grows one edge at a time from a start edge, following the mesh
 * across vertices. Each ExtendPath call picks the next edge from the valence of the current end
 * vertex. It may cut a face with more than four edges so the path can carry on. The callers pass
 * in shared touched edge and vertex sets, and a path stops when it reaches anything already in
 * them. The end edge, its radial and the end vertex are added to these sets on every exit.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Sorting;
using System.Linq;

namespace Teltazo.SolidsSharp.ApplicationsNew
{
    internal class IwEdgePathList : IwAObject
    {

        internal IwEdgePathList( IwPolyEdge startEdge )
        {

            edgePath = new IwTArray<IwPolyEdge>();
            edgePath.Add( startEdge );

        }
        internal bool PathTerminated { get; set; } = false;

        internal IwPolyVertex StartVertex
        {
            get { return edgePath.FirstElement.StartVertex; }
        }
        internal IwPolyVertex EndVertex
        {
            get { return edgePath.LastElement.EndVertex; }
        }
        internal IwPolyEdge EndEdge
        {
            get { return edgePath.LastElement; }
        }

        /// <summary>
        /// An edge is a corner when its counter-clockwise angle is below 135 degrees. For example,
        /// 90 is a corner and 180 is not.
        /// </summary>
        internal bool IsCorner( IwPolyEdge edgeToTest )
        {

            double angle = edgeToTest.CalculatePositiveCCWAngleDeg();
            if (angle >= 135.0)
            {
                return false;
            }

            return true;

        }
        /// <summary>
        /// Walks clockwise from startEdge and returns the edge just after the second corner met. If
        /// the start edge is itself a corner it counts as the first. Returns null on a loop that has
        /// fewer than two corners.
        /// </summary>
        internal IwPolyEdge MoveCWTwoCorners( IwPolyEdge startEdge )
        {

            IwPolyEdge cwEdge = startEdge;
            int numberofCorners = 0;
            while (numberofCorners < 2)
            {

                if (this.IsCorner( cwEdge ))
                {
                    numberofCorners++;
                }
                cwEdge = cwEdge.CWPolyEdge;
                // The check comes after the step, so a loop that comes back to startEdge with
                // fewer than two corners ends instead of running on.
                if (cwEdge == startEdge && numberofCorners < 2)
                {
                    return null;
                }
            }

            return cwEdge;

        }

        /// <summary>
        /// Adds at most one edge per call, or sets PathTerminated. A valence below 3 matches no
        /// branch, so nothing is added and PathTerminated stays false.
        /// </summary>
        internal void ExtendPath( HashSet<IwPolyVertex> touchedVertices, HashSet<IwPolyEdge> touchedEdges )
        {

            try
            {

                int valence = EndVertex.ComputeValence();
                if (valence == 4)
                {

                    // At a valence-4 vertex the path goes straight on: across the face ahead to
                    // the edge opposite the one it came in on.
                    IwPolyEdge forwardEdgeOfBaseSheet = EndEdge.CCWPolyEdge.Radial;
                    if (forwardEdgeOfBaseSheet == null)
                    {

                        // With no face ahead, the path goes round through the faces on the other
                        // side of the end edge instead. Each missing radial along the way ends the
                        // path.
                        if (EndEdge.Radial == null)
                        {

                            PathTerminated = true;
                            return;

                        }

                        IwPolyEdge radial = EndEdge.Radial;

                        IwPolyEdge nextEdge = radial.CWPolyEdge.Radial;
                        if (nextEdge == null)
                        {

                            PathTerminated = true;
                            return;

                        }

                        IwPolyEdge backwardInOppSheet = nextEdge.CWPolyEdge.Radial;
                        if (backwardInOppSheet == null)
                        {

                            PathTerminated = true;
                            return;

                        }
                        if (touchedEdges.Contains( backwardInOppSheet ))
                        {

                            PathTerminated = true;
                            return;

                        }
                        edgePath.Add( backwardInOppSheet );
                        // The edge is added even when its end vertex has already been touched, so
                        // the path meets the earlier path and then stops.
                        if (touchedVertices.Contains( backwardInOppSheet.EndVertex ))
                        {

                            PathTerminated = true;
                            return;

                        }

                    }
                    else
                    {

                        IwPolyEdge forwardInBaseSheet = forwardEdgeOfBaseSheet.CCWPolyEdge;
                        if (touchedEdges.Contains( forwardInBaseSheet ))
                        {

                            PathTerminated = true;
                            return;

                        }
                        edgePath.Add( forwardInBaseSheet );
                        if (touchedVertices.Contains( forwardInBaseSheet.EndVertex ))
                        {

                            PathTerminated = true;
                            return;

                        }

                    }

                }
                else if (valence >= 5)
                {

                    PathTerminated = true;
                    return;

                }
                else if (valence == 3)
                {

                    // An angle above 150 degrees counts as going nearly straight, so the path
                    // simply follows the next edge in the same face.
                    IwPolyEdge forwardInBaseSheetEdge = EndEdge.CCWPolyEdge;
                    double fwdangle = forwardInBaseSheetEdge.CalculatePositiveCCWAngleDeg();
                    if (fwdangle > 150)
                    {

                        if (!touchedEdges.Contains( forwardInBaseSheetEdge ))
                        {
                            edgePath.Add( forwardInBaseSheetEdge );
                            return;
                        }
                        PathTerminated = true;
                        return;

                    }

                    var rev = EndEdge.Radial;
                    if (rev != null && rev.CalculatePositiveCCWAngleDeg() > 150)
                    {

                        var next = rev.CWPolyEdge.Radial;
                        if (next != null && !touchedEdges.Contains( next ))
                        {
                            edgePath.Add( next );
                            return;
                        }

                        PathTerminated = true;
                        return;

                    }

                    var edgeAhead = forwardInBaseSheetEdge.Radial;
                    if (edgeAhead == null)
                    {
                        PathTerminated = true;
                        return;
                    }

                    var revSheetNextEdge = EndEdge.Radial;
                    if (revSheetNextEdge == null)
                    {
                        PathTerminated = true;
                        return;
                    }

                    var edgePrev = revSheetNextEdge.CWPolyEdge;
                    // The way ahead and the previous edge in the reverse sheet must point within
                    // 30 degrees of each other, or the path stops.
                    var angleBetween = forwardInBaseSheetEdge.CCWVector.AngleBetweenInDegrees( edgePrev.CCWVector );
                    if (angleBetween > 30)
                    {
                        PathTerminated = true;
                        return;
                    }

                    var nextFace = edgeAhead.PolyFace;
                    var numberOfEdgesInFace = nextFace.GetNumberOfPolyEdges();
                    // A four-sided face ahead is not cut, so the path ends here.
                    if (numberOfEdgesInFace == 4)
                    {

                        PathTerminated = true;
                        return;

                    }
                    else if (numberOfEdgesInFace > 4)
                    {

                        IwPolyEdge cwEdge = this.MoveCWTwoCorners( edgeAhead );
                        if (cwEdge == null)
                        {
                            PathTerminated = true;
                            return;
                        }
                        // When the edge two corners on is itself a corner, it is split at its
                        // midpoint and the face is cut to the new vertex. Otherwise the face is
                        // cut straight to that edge.
                        if (this.IsCorner( cwEdge ))
                        {

                            bool pathtoclose = false;
                            if (touchedEdges.Contains( cwEdge ))
                            {
                                pathtoclose = true;

                            }

                            IwVector3d midPoint = cwEdge.Evaluate( 0.5 );
                            this.EndEdge.PolyBrep.MakeVertexSplitPolyEdge( cwEdge, midPoint, out IwPolyEdge newForwardEdge, out IwPolyVertex newVertex );
                            nextFace.MakeManifoldEdge( edgeAhead.CCWPolyEdge, newForwardEdge, false, out IwPolyEdge newEdge, out IwPolyLoop newPolyLoop, out IwPolyFace newFace );
                            // Takes the radial when needed, so every path edge starts at the
                            // current end vertex.
                            if (newEdge.StartVertex != this.EndVertex)
                            {
                                newEdge = newEdge.Radial;
                            }

                            this.edgePath.Add( newEdge );

                            // When the split edge was already touched, the new edge is still added
                            // and the path then ends.
                            if (pathtoclose == true)
                                PathTerminated = true;

                            else
                                return;

                        }
                        else
                        {

                            nextFace.MakeManifoldEdge( edgeAhead.CCWPolyEdge, cwEdge, false, out IwPolyEdge newEdge, out IwPolyLoop newPolyLoop, out IwPolyFace newFace );
                            if (newEdge.StartVertex != this.EndVertex)
                            {
                                newEdge = newEdge.Radial;
                            }
                            this.edgePath.Add( newEdge );
                            return;

                        }

                    }
                    else
                    {

                        // A face ahead with fewer than four edges asserts, adds nothing and leaves
                        // PathTerminated unset.
                        IwAssert.Fails();

                    }

                }


            }
            finally
            {

                // Runs on every exit, so the edge just added and its end vertex are marked before
                // any other path is extended.
                touchedEdges.Add( EndEdge );
                IwPolyEdge matePolyEdge = EndEdge.Radial;
                if (matePolyEdge != null)
                {
                    touchedEdges.Add( matePolyEdge );
                }
                touchedVertices.Add( EndVertex );

            }

        }

        public override string ToString()
        {
            return edgePath.Size.ToString();
        }
        internal void DrawAndShow()
        {

            Gfx.Cyan();
            foreach (IwPolyEdge polyEdge in edgePath)
            {
                polyEdge.Draw();
            }

            Gfx.Red();
            StartVertex.Draw();
            Gfx.Blue();
            EndVertex.Draw();
            Gfx.Show();


        }

        /// <summary>
        /// Kept in walking order. The first edge is the start edge given to the constructor.
        /// </summary>
        internal IwTArray<IwPolyEdge> edgePath;

    }
    internal class TVertexEdgeString
    {
        internal IwTArray<IwPolyEdge> StringOfTEdges { get; set; } = new IwTArray<IwPolyEdge>();
    }
}
