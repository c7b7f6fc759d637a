/*
 * Prepares subdivision of meshes that contain T-faces and T-vertices by reusing the base
 * Catmull-Clark/Loop evaluator and overriding two setup stages. SetupDefaultAttributes gives every
 * edge a knot of 2.0, then lowers to 1.0 the edges along strips that start at T-vertex edges of
 * T-faces. SetupForSmoothingBeforeSplit rebuilds the T-face data, then fills new face-point,
 * edge-point and vertex-point dictionaries on the brep using the IwTFaceDataNURSS rules. Results
 * are stored as state on the brep and its edges rather than returned.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Class for using the Subdivision Scheme T-NURSS
    /// </summary>
    public class IwSSDyadicTMeshEvaluator : IwSSPIXARCatmulClarkLoopEvaluator
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public IwSSDyadicTMeshEvaluator() : base()
        {

        }

        /// <summary>
        /// Computes a new larger vertex position point
        /// </summary>
        /// <param name="vertex"></param>
        /// <returns></returns>
        public override IwVector3d ComputeUpdatedVertexPoint(IwSSVertex vertex)
        {
            // Vertex positions come from the base evaluator unchanged; the T-mesh vertex rule is
            // computed separately into brep.m_vertexPoints during SetupForSmoothingBeforeSplit.
            return base.ComputeUpdatedVertexPoint(vertex);
        }

        /// <summary>
        /// Setups up geometry for the smoothing process - called before IwSplit
        /// </summary>
        /// <param name="brep">brep in consideration</param>
        /// <param name="currentSubdivisionLevel">current levvel of subdivisions in the split</param>
        /// <param name="useLimitPoint">do we want a limit point or not</param>
        public override void SetupForSmoothingBeforeSplit(IwSSBrep brep, int currentSubdivisionLevel, bool useLimitPoint)
        {
            //clean up data
            IwTFaceDataNURSS.BuildTFaceData(brep);

            //1. Compute face "points"
            brep.m_facePoints = new Dictionary<IwSSEdge, IwVector3d>();
            IwTArray<IwSSFace> faceArray = new IwTArray<IwSSFace>();
            brep.GetSSFaces(faceArray);
            

            foreach (IwSSFace face in faceArray)
            {
                // Face points are keyed by each face's lower-left edge rather than by the face, so
                // every face needs a distinct m_lowerLeftEdge; Dictionary.Add throws on a
                // duplicate key.
                IwSSEdge key = face.m_lowerLeftEdge;
                IwVector3d facePoint = (IwVector3d)IwTFaceDataNURSS.ComputeFacePointOfFace(brep, face);
                brep.m_facePoints.Add(key, facePoint);
            }


            //2. Compute the edge midpoints.
            IwTArray<IwSSEdge> edgeArray = new IwTArray<IwSSEdge>();
            brep.GetSSEdges(edgeArray);
            int numEdges = 0;
            HashSet<IwSSEdge> setProcessedEdges = new HashSet<IwSSEdge>();
            brep.m_edgeMidPoints = new Dictionary<IwSSEdge, IwVector3d>();
            foreach (IwSSEdge startEdge in edgeArray)
            {
                numEdges += 1;
                if (setProcessedEdges.Contains(startEdge) == false)
                {
                    // Each mate pair gets exactly one edge point. If the mate lies on a T-face and
                    // this edge does not, the point is stored under the mate, so the T-face side
                    // owns it; otherwise it is stored under this edge, including boundary edges
                    // with no mate. Example: edge e on an ordinary face whose mate m is on a
                    // T-face stores its point under m.
                    IwSSEdge keyEdge = startEdge;
                    if(startEdge.m_mateEdge != null) 
                    {
                        if(startEdge.m_mateEdge.m_pFace.IsTFace())
                        {
                            if(startEdge.m_pFace.IsTFace() == false)
                            {
                                keyEdge = startEdge.m_mateEdge;
                            }
                        }
                    }
                    IwVector3d edgePoint = IwTFaceDataNURSS.ComputeEdgeRule(brep, keyEdge);
                    brep.m_edgeMidPoints.Add(keyEdge, edgePoint);
                    bool bInsert1 = setProcessedEdges.Add(keyEdge);
                    // Both sides of the pair are marked processed, so when the loop reaches the
                    // other edge it is skipped and no second Add is attempted for the pair.
                    if (keyEdge.m_mateEdge != null)
                    {
                        bool bInsert2 = setProcessedEdges.Add(keyEdge.m_mateEdge);
                    }
                }
            }

            //3. Compute the updated vertex positions.
            int numVertices = 0;
            brep.m_vertexPoints = new Dictionary<IwSSVertex, IwVector3d>();
            // One vertex-rule point per vertex, keyed by the vertex itself.
            foreach(IwSSVertex vert in brep.GetSSVertexArray())
            {
                numVertices += 1;
                IwVector3d vertRule = IwTFaceDataNURSS.ComputeVertexRule(brep, vert);
                brep.m_vertexPoints.Add(vert, vertRule);
            }
        }

        /// <summary>
        /// Sets knots for the base mesh edges 
        /// </summary>
        /// <param name="brep"></param>
        /// <param name="crFaces"></param>
        /// <param name="pOptBrep"></param>
        /// <param name="aOptComputationalFaces"></param>
        public override void SetupDefaultAttributes(IwSSBrep brep, IwTArray<IwSSFace> crFaces, IwPolyBrep pOptBrep = null, IwTArray<IwPolyFace> aOptComputationalFaces = null)
        {
            // The base defaults run first, so the knot values set below overwrite any knots the
            // base assigned.
            base.SetupDefaultAttributes(brep, crFaces, pOptBrep, aOptComputationalFaces);

            IwTArray<IwSSEdge> edgeArray = new IwTArray<IwSSEdge>();
            brep.GetSSEdges(edgeArray);
            // Every edge starts at knot 2.0; only the edges in strips traced from T-vertices are
            // lowered to 1.0 below.
            foreach(IwSSEdge e in edgeArray)
            {
                e.m_knot = 2.0;
            }

            foreach(IwSSEdge dbgEdge in edgeArray)
            {
                // A strip starts only at an edge that touches a T-vertex and lies on a T-face;
                // that edge and its mate get knot 1.0, and the walk then crosses into the mate's
                // face.
                if(dbgEdge.StartVertex.IsTVertex() || dbgEdge.EndVertex.IsTVertex())
                {
                    if(dbgEdge.m_pFace.IsTFace())
                    {
                        dbgEdge.m_knot = 1.0;
                        IwSSEdge loop = dbgEdge.m_mateEdge;
                        while (loop != null)
                        {
                            loop.m_knot = 1.0;
                            // Two m_CCWE steps from the entry edge reach the exit edge, which is
                            // the opposite edge on a four-sided face. When that edge starts at a
                            // T-vertex and the current face is a T-face, one more step passes over
                            // the extra T-vertex edge.
                            IwSSEdge continueE1 = loop.m_CCWE.m_CCWE; 
                            if(continueE1.StartVertex.IsTVertex())
                            {
                                if(loop.m_pFace.IsTFace())
                                {
                                    continueE1 = continueE1.m_CCWE;
                                }
                            }
                            continueE1.m_knot = 1.0;
                            // The walk continues through the exit edge's mate. It ends at a
                            // boundary edge with no mate, or stops before entering a T-face,
                            // leaving that T-face's edge at its current knot.
                            loop = continueE1.m_mateEdge;
                            if (loop != null && loop.m_pFace.IsTFace())
                            {
                                break;
                            }
                        }
                    }
                }
            }
            //the stuff above is all that's needed to handle the edges. 
            //the below handles the faces.

            HashSet<IwPolyFace> dummySet = new HashSet<IwPolyFace>();

            // Optional computational faces are checked with IwAssert: pOptBrep must be supplied,
            // and every face's PolyBrep must be that same brep.
            if(aOptComputationalFaces != null)
            {
                IwAssert.IsTrue(pOptBrep != null);
                int numComputational = aOptComputationalFaces.Size;
                IwPolyFace[] polyFaceArray = aOptComputationalFaces.DataArray;
                for (int i = 0; i < numComputational; i++)
                {
                    IwPolyFace polyFace = polyFaceArray[i];
                    if(pOptBrep != polyFace.PolyBrep)
                    {
                        IwAssert.Fails();
                    }
                    bool bResult = dummySet.Add(polyFace);
                }
            }
        }
    }
}
