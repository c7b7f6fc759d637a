/*
 * Converts chosen faces of a B-rep into a polygon B-rep by tessellation. A tessellator built from
 * curve and surface drivers first sets up the whole brep; for the quad-paving sub-D profile
 * algorithm, the shadow poly brep from that setup is returned as is. Otherwise faces are sorted by
 * poly-edge count, then each is polygonised, written to one shared output callback under a lock,
 * and released, in parallel when there is more than one face. The resulting poly brep is linked
 * back to the input faces, sewn by topology, and its concave faces are repaired, triangulated or
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    public class IwBrepToPolyBrepConversion
    {
        internal static void SortArrayOfFacesByPolyEdgeCount(IwTArray<IwFace> faces, IwTArray<IwPolyFace> polyFaces)
        {
            // Returning early on an empty array also spares the sort below from any work.
            if (faces.Size == 0) return;

            Dictionary<IwFace, int> countsToSortBy = new Dictionary<IwFace, int>();

            foreach (IwFace origFace in faces)
            {
                // Each face's UserIndex1 must already hold the index of its poly face in polyFaces
                // when this runs; the callers reassign UserIndex1 only after the sort.
                IwPolyFace polyFace = polyFaces[origFace.UserIndex1];
                countsToSortBy.Add(origFace, polyFace.GetNumberOfPolyEdges());
            }

            SortByOrigFaceCountDecendingHelper sorter = new SortByOrigFaceCountDecendingHelper(countsToSortBy);

            // Array.Sort below sorts the whole DataArray, so its storage is sized to Size first
            // and every slot reaching the comparer is a real face with a dictionary entry.
            faces.SetDataSize(faces.Size);

            Array.Sort(faces.DataArray, sorter);
        }


        /// <summary>
        /// Orders faces by descending count: with counts 3 and 7, Compare(face3, face7) returns 1,
        /// so face7 sorts first; equal counts return 0 and Array.Sort does not keep their input
        /// order.
        /// </summary>
        internal class SortByOrigFaceCountDecendingHelper : System.Collections.IComparer
        {
            private Dictionary<IwFace, int> m_countsToSortBy;
            internal SortByOrigFaceCountDecendingHelper(Dictionary<IwFace, int> countsToSortBy)
            {
                m_countsToSortBy = countsToSortBy;
            }

            int System.Collections.IComparer.Compare(object a, object b)
            {
                IwFace faceA = (IwFace)a;
                IwFace faceB = (IwFace)b;

                int A = m_countsToSortBy[faceA];
                int B = m_countsToSortBy[faceB];

                if (A < B) return 1;
                if (A > B) return -1;
                return 0;
            }
        }

        public static IwPolyBrep ConvertBrep(IwBrep brep, IwTArray<IwFace> facesToConvert, double chordHeightTolerance,
            double angleToleranceDeg, double maxEdgeLength, double maxAspectRatio,
            IwTessAlgorithmType tessAlgorithm, IwProgressTracker progress)
        {
            IwPolyBrep retval = null;
            double polyGonMaxEdgeLength = maxEdgeLength;

            if (tessAlgorithm == IwTessAlgorithmType.FaceABitToThePoly || tessAlgorithm == IwTessAlgorithmType.QuadPavingForsubDProfile)
            {
                IwExtent3d bbox = new IwExtent3d();
                brep.CalculateBoundingBox(ref bbox, true);
                if (tessAlgorithm == IwTessAlgorithmType.FaceABitToThePoly)
                {
                    // For this algorithm maxEdgeLength is a percentage of the bounding-box
                    // diagonal: a diagonal of 200 with maxEdgeLength 5 gives 5 * 200 / 100 = 10.
                    polyGonMaxEdgeLength = polyGonMaxEdgeLength * bbox.DiagonalVector.Length() / 100.0;
                }
            }

            // phase 1 Run Tess On whole Brep MT
            progress.SetCurrentTask("Quad Tess...", 4.0, 92.0);
            progress.UpdateCurrentTaskPercentage(.04, null);  // explicitly update 
            IwCurveTessDriver curveDriver = new IwCurveTessDriver(0, chordHeightTolerance, angleToleranceDeg, polyGonMaxEdgeLength, .0001, false);
            IwSurfaceTessDriver surfaceDriver = new IwSurfaceTessDriver(chordHeightTolerance, angleToleranceDeg, polyGonMaxEdgeLength, 0.0, .001, maxAspectRatio);

            IwTess sTess = new IwTess(curveDriver, surfaceDriver);
            sTess.TessellationAlgorithm = tessAlgorithm;

            IwTArray<IwFace> faces = new IwTArray<IwFace>();

            brep.GetFaces(faces);

            ParallelOptions po = new ParallelOptions();
            po.MaxDegreeOfParallelism = Environment.ProcessorCount;

            bool PacOneArcBasedFace;

            // Phase 1 must run before the shadow poly brep is read, both for the early return
            // below and for the sort by poly-edge count.
            sTess.Phase1SetupBrepMT(brep, po, out PacOneArcBasedFace, facesToConvert);

            if (tessAlgorithm == IwTessAlgorithmType.QuadPavingForsubDProfile)
            {
                IwPolyBrep shadowPolyBrep = sTess.ShadowPolyBrep;
                // The shadow brep is cleared from the tessellator before Dispose, so the returned
                // object is no longer held by it.
                sTess.ShadowPolyBrep = null;
                sTess.Dispose();

                return shadowPolyBrep;
            }
            
            IwPolygonOutputCallback s3DBrepOutput = new IwPolygonOutputCallback();

            s3DBrepOutput.SetOutputType(IwPolygonOutputType.CreateAPolyBrep);

            IwSmoothingData smoothingData = new IwSmoothingData();
            smoothingData.m_dMinSmoothingRatio = 3.0;
            smoothingData.m_dSmoothingStepSize = 0.25;
            smoothingData.m_lSmoothingPasses = 8;
            smoothingData.m_lSmoothingTechnique = IwSmoothingData.IwSmoothingTechnique.kTriangleCentroid;

            int numFaces = facesToConvert.Size;

            progress.UpdateCurrentTaskPercentage(.06, null);
            double currProgress = .06;
            double totalProgressToTracker = .91 - currProgress;
            // Each output face advances progress by an equal share of .06 to .91; with 85 faces,
            // stepSize is .85 / 85 = .01.
            double stepSize = totalProgressToTracker / numFaces;

            bool bParallelize = true;

            if (facesToConvert.Size == 1)
                bParallelize = false;

            IwTArray<IwPolyFace> shadowPolyFaces = sTess.ShadowPolyBrep.GetPolyFaces();

            // The sort reads UserIndex1 as an index into the shadow poly faces, so it has to come
            // before the loops overwrite UserIndex1 with the position in the sorted array.
            SortArrayOfFacesByPolyEdgeCount(facesToConvert, shadowPolyFaces);

            if (!bParallelize)
            {
                for (int i = 0; i < facesToConvert.Size; i++)
                {
                    facesToConvert[i].UserIndex1 = i;

                    try
                    {
                        IwStatus status = sTess.Phase2CreateFacePolygons(facesToConvert[i]);

                        if (status == IwStatus.IW_SUCCESS)
                        {
                            // Output and progress share the lock on sTess, so only one face at a
                            // time writes to s3DBrepOutput and currProgress.
                            lock (sTess)
                            {
                                currProgress += stepSize;
                                progress.UpdateCurrentTaskPercentage(currProgress, null);

                                sTess.OutputFacePolygons(facesToConvert[i], s3DBrepOutput);
                            }
                            // The face's polygons are released only after they have been output.
                            sTess.Phase3DeleteFacePolygons(facesToConvert[i]);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // Phase 2 and phase 3 run outside the lock, so faces are polygonised concurrently
                // and only output is serialised.
                Parallel.For(0, numFaces, kk =>
                {
                    facesToConvert[kk].UserIndex1 = kk; // face to poly face

                    try
                    {
                        IwStatus status = sTess.Phase2CreateFacePolygons(facesToConvert[kk]);

                        if (status == IwStatus.IW_SUCCESS)
                        {
                            lock (sTess)
                            {
                                currProgress += stepSize;
                                progress.UpdateCurrentTaskPercentage(currProgress, null);

                                IwStatus st = sTess.OutputFacePolygons(facesToConvert[kk], s3DBrepOutput);
                                if (st != IwStatus.IW_SUCCESS )
                                {
                                    Console.WriteLine("Failed to output face # {0}", kk);
                                }
                            }

                            sTess.Phase3DeleteFacePolygons(facesToConvert[kk]);
                        }
                        else
                        {
                            Console.WriteLine("Failed to create Face Polygons for face # {0}", kk);
                        }
                    }
                    catch
                    {
                        Console.WriteLine("Catch exception for face # {0}",kk);
                    }

                });
            }

            // Signals the end of output after every face has been processed, before the poly brep
            // is taken from the tessellator.
            s3DBrepOutput.CompletedPolygonOutput();

            IwPolyBrep finalPolyBrep = sTess.Get3DPolyBrep();

            if (finalPolyBrep == null)
                return null;

            IwTArray<IwPolyFace> existingPolyFaces = new IwTArray<IwPolyFace>();
            finalPolyBrep.GetPolyFaces(existingPolyFaces);

            // UserIndex1 holds the face's position in the sorted facesToConvert order, so it is
            // used here to look up the face in facesToConvert.
            // Poly faces whose original face is not an IwFace would throw here.
            for (int i = 0; i < existingPolyFaces.Size; i++)
            {
                IwPolyFace existingPolyFace = existingPolyFaces[i];
                IwFace origFace = existingPolyFace.GetOriginalFace() as IwFace;
                IwFace newFace = facesToConvert[origFace.UserIndex1];
                existingPolyFace.SetOriginalFace(newFace);
            }

            retval = finalPolyBrep;

            if (finalPolyBrep != null)
            {
                bool sewbool;
                int numMore;
                IwTArray<IwPolyEdge> pEdges = finalPolyBrep.GetPolyEdges();
                // Sews across all poly edges, using the poly brep's own tolerance.
                finalPolyBrep.SewWithTopologyOnly(pEdges, finalPolyBrep.Tolerance, true, true, 0.0, out sewbool, out numMore);

                // Clears the tessellator's reference so the returned poly brep is no longer held
                // by sTess.
                sTess.Set3DPolyBrep(null);
            }

            // do final tril check
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            bool bConcaveFaceExists = false;
            finalPolyBrep.GetPolyFaces(polyFaces);
            IwTArray<IwPolyFace> jpolyFaces = new IwTArray<IwPolyFace>();

            for (int i = 0; i < polyFaces.Size; i++)
            {
                IwPolyFace polyFace = polyFaces[i];

                // A concave face is first repaired where consecutive edges border the same
                // neighbouring polygon, then tested again.
                if (IwQuadTessellator.IsConcaveFace(polyFace))
                {
                    bConcaveFaceExists = true;

                    bool test;
                    IwQuadTessellator.FixConsecutiveEdgesSharedBySameAdjacentPolygon(polyFace, out test);

                    if (IwQuadTessellator.IsConcaveFace(polyFace))
                    {
                        // The && short-circuits: simple triangulation is tried only when
                        // non-planar triangulation fails, and the face is deleted only when both
                        // fail.
                        if (polyFace.TriangulateNonPlanar(jpolyFaces) != IwStatus.IW_SUCCESS && polyFace.TriangulateSimple(jpolyFaces) != IwStatus.IW_SUCCESS)
                            finalPolyBrep.DeletePolyFace(polyFace, false, true, true);
                    }
                }
            }

            if (bConcaveFaceExists)
            {
                // The first pass can add or delete faces, so the list is fetched again, and any
                // face still concave gets one more simple triangulation with its status ignored.
                finalPolyBrep.GetPolyFaces(polyFaces);

                for (int i = 0; i < polyFaces.Size; i++)
                {
                    IwPolyFace polyFace = polyFaces[i];

                    if (IwQuadTessellator.IsConcaveFace(polyFace))
                    {
                        polyFace.TriangulateSimple(jpolyFaces);
                    }
                }
            }
            // Ends at .91, the upper bound used for stepSize.
            progress.UpdateCurrentTaskPercentage(.91, null);
            return retval;
        }
    }
}
