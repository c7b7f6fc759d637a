/*
 * Computes soft-selection weights for polygon and sketch selections. For a polygon selection, the
 * selected faces, edges or vertices are loaded into a brep cache and the selection's vertices are
 * seeded at weight 1. A flood fill over one-ring neighbours then gives each vertex within range a
 * weight from ComputeDistanceWeight, based on its distance to the cached selection. Sketch
 * selections get weight 1 on their own vertices, with no falloff.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    //-----------------------------------------------------------------------------------------------------------------
    [Serializable]
    public class IwSoftSelect : IVertexWeightingFunctor
    //-----------------------------------------------------------------------------------------------------------------
    {
        #region Properties

        /// <summary>
        /// The percent increase of the bounding box that should be selected around the initial selection.
        /// </summary>
        public float ExpansionFactor { get; set; }

        #endregion Properties

        #region Methods

        //-------------------------------------------------------------------------------------------------------------
        public Dictionary<IwPolyVertex, double> ComputeVertexWeights(AbstractPolySelection sel)
        //-------------------------------------------------------------------------------------------------------------
        {
            IwExtent3d extent = new IwExtent3d();
            sel.PolyBrep.CalculateBoundingBox(ref extent);

            // The range is the full ExpansionFactor percentage of the brep diagonal, so a diagonal
            // of 10 and a factor of 20 give 2. The mesh variant divides by 200 instead.
            double maxDist = extent.DiagonalVector.Length() * ExpansionFactor / 100;

            IwTArray<int> faceIDs = new IwTArray<int>();
            IwBrepCache cache = new IwBrepCache(sel.PolyBrep);

            // Each selection type loads only its own elements into the cache, and the distance
            // queries below measure to whatever was loaded.
            var faceSel = sel as PolyFaceSelection;
            if (faceSel != null)
            {
                IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                faces = faceSel.GetSelectedFaces();
                cache.BuildPolyTrees(faces);
            }

            var edgeSel = sel as PolyEdgeSelection;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            if (edgeSel != null)
            {
                edges = edgeSel.GetSelectedEdges();
                cache.BuildPolyTrees(edges);
            }

            var vertSel = sel as PolyVertexSelection;
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            if (vertSel != null)
            {
                verts = vertSel.GetSelectedVertices();
                cache.BuildPolyTrees(verts);
            }

            var softSelPoints = new Dictionary<IwPolyVertex, double>();
            var initialVertices = sel.GetPolyVertices();
            Stack<IwPolyVertex> stack = new Stack<IwPolyVertex>();
            IwSolutionArray solutionArray = new IwSolutionArray(1);

            foreach (IwPolyVertex vert in initialVertices)
            {
                stack.Push(vert);
                faceIDs.Add(vert.UniqueId);
                // Dictionary.Add throws on a repeated key, so this relies on GetPolyVertices
                // returning each vertex once.
                softSelPoints.Add(vert,1);
            }

            while (stack.Count() > 0)
            {
                IwPolyVertex vert = stack.Pop();

                IwTArray<IwPolyVertex> adjacent = new IwTArray<IwPolyVertex>();
                vert.GetAdjacentVertexRings(1, adjacent);
                // The one-ring can contain the vertex itself, so it is removed before the
                // neighbours are tested.
                adjacent.RemoveElement(vert);

                foreach (IwPolyVertex adj in adjacent)
                {
                    if (softSelPoints.ContainsKey(adj))
                        continue;

                    IwPolySolver.CachePointSolve(cache, adj.Point, IwSolverOperationType.OperationVertVert, IwSolutionRequestedType.AnySolutionOfAny, sel.PolyBrep.Tolerance, 1.7976931348623158e+307,
                                                    null, true, true, true, solutionArray);

                    // The distance defaults to maxDist. When the solver returns anything other
                    // than exactly one solution, the assert fires and the vertex then fails the
                    // strict range test, so it is not added.
                    double distVal = maxDist;
                    if (solutionArray.Size == 1)
                    {
                        distVal = solutionArray[0].m_vStart.m_dSolutionValue;
                    }
                    else
                    {
                        IwAssert.Fails();
                    }

                    if (distVal < maxDist)
                    {
                        double weightVal = ComputeDistanceWeight(distVal, maxDist);
                        softSelPoints.Add(adj, weightVal);
                        stack.Push(adj);
                    }
                }
            }

            return softSelPoints;
        }

        //-------------------------------------------------------------------------------------------------------------
        public static double ComputeDistanceWeight(double dist, double expandDist)
        //-------------------------------------------------------------------------------------------------------------
        {
            // Smooth quadratic falloff from 1 at distance 0 to 0 at expandDist, with t = 1 - dist
            // / expandDist. For t up to 0.5 the weight is 2t²; above that it is 1 - 2(1 - t)², and
            // both halves give 0.5 at t = 0.5. With expandDist 1, a distance of 0.75 gives t 0.25
            // and weight 0.125, and a distance of 0.25 gives t 0.75 and weight 0.875.
            double t = 1 - (dist / expandDist);
            double value = 0.0;

            if (t <= 0.5)
            {
                value = (Math.Pow((2.0 * t), 2.0)) / 2.0;
            }
            else
            {
                value = 1 - Math.Pow((2.0 * t) - 2.0, 2.0) / 2.0;
            }
            return value;
        }

        //-------------------------------------------------------------------------------------------------------------
        public Dictionary<IwSketchVertex, double> ComputeVertexWeights(AbstractSketchSelection sel)
        //-------------------------------------------------------------------------------------------------------------
        {
            // Sketch selections get no distance falloff. A repeated vertex from GetSketchVertices
            // would make Add throw.
            var sketchSoftSelPoints = new Dictionary<IwSketchVertex, double>();
            foreach(IwSketchVertex vert in sel.GetSketchVertices())
            {
                sketchSoftSelPoints.Add(vert, 1);
            }

            return sketchSoftSelPoints;
        }

        #endregion Methods
    }
}
