/*
 * Turns a polygonal mesh of a mechanical part into a NURBS boundary representation, running every
 * stage on this builder's own state. The conversion method first prepares the mesh: it collects
 * hard edges from three tests, splits the mesh at them and removes invisible quad edges. It then
 * sets up the builder and runs its patch, curve, surface and sewing stages in a fixed order before
 * handing the sewn brep to the caller. The other three methods work on the builder's OrigMesh. One
 * stores an estimated radius of curvature on edges, one groups faces around edges whose radius is
 * below BlendRadius, and one joins connected planar faces and then cylindrical faces into
 * composite faces, using the mesh's mark flags to keep each face once per group.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    using System.Runtime.CompilerServices;

    class IwMechanicalTriangleMeshToNurbs : IwMeshToNurbs
    {

        /// <summary>
        /// Collects every edge of OrigMesh whose radius is below BlendRadius and sorts them with
        /// the curvature comparer. For each non-null edge it gathers fillet faces through the blend
        /// tracer, passing the limits 20 and 100. When any faces come back, it finds the interior
        /// edges of those faces through the composite face that holds the edge's own face.
        /// </summary>
        internal void BuildBlendsOnMechanicalTriangleMesh()
        {
            IwTArray<IwPolyEdge> sharpEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

            OrigMesh.GetPolyEdges(polyEdges);

            foreach (var it in polyEdges)
            {
                // The test is strict, so an edge whose radius equals BlendRadius is not sharp;
                // with BlendRadius 2, an edge of radius 1.5 is kept and one of radius 2 is not.
                if (it.GetOrigEdgeRadiusOfCurvature() < BlendRadius)
                {
                    sharpEdges.Add(it);
                }
            }

            // The comparer decides the order in which the edges are traced below.
            IwMTNCompositeEdge.SortArrayOfEdges(sharpEdges, IwMTNCompositeEdge.GetSortEdgesByCurvature());

            foreach (var sharpEdge in sharpEdges)
            {
                if (sharpEdge != null)
                {
                    IwMTNBlendTracer.CollectTriangleFilletFaces(sharpEdge, this, 20, 100, faces);
                    if (faces.Size > 0)
                    {
                        // The composite face is looked up from the face that owns the sharp edge;
                        // if that face belongs to none yet, a new composite face is created on
                        // this builder.
                        var compFace = GetCompositeFaceOfFace(sharpEdge.PolyFace);
                        if (compFace == null)
                        {
                            compFace = new IwMTNCompositeFace(this);
                        }

                        compFace.FindInteriorEdgesOfAdjFaces(faces, interiorEdges);
                    }
                }
            }
        }

        /// <summary>
        /// Runs two passes over every face of OrigMesh, and checkedFaces serves as a set of faces
        /// already claimed. The first pass groups connected planar faces and the second groups
        /// connected cylindrical faces. A face is claimed only when its group has at least four
        /// faces, so the cylindrical pass never sees faces claimed by the planar pass. Each
        /// accepted group is reduced to distinct faces and passed to a composite face's
        /// interior-edge search.
        /// </summary>
        internal void BuildRuledSurfacesAndPlanesInMechanicalTriMesh()
        {
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> faceGroup = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> groupVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> groupVerticesMarked = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();
            Dictionary<IwPolyFace, IwPolyFace> checkedFaces = new Dictionary<IwPolyFace, IwPolyFace>();

            // Coplanar edge flags are refreshed before any planar grouping is done.
            SetCoplanarEdgeFlags();

            OrigMesh.GetPolyFaces(polyFaces);

            foreach (var it in polyFaces)
            {
                if (!checkedFaces.ContainsKey(it))
                {
                    GetConnectedPlanarFaces(it, checkedFaces, faceGroup);
                    // Groups of fewer than four faces are not claimed, so their faces can start or
                    // join later groups in either pass.
                    if (faceGroup.Size >= 4)
                    {
                        foreach (var t in faceGroup)
                        {
                            // Dictionary.Add throws on a key that is already present, so the group
                            // must not contain a face that is already checked or appears twice.
                            checkedFaces.Add(t, t);
                        }

                        GetFaceGroupVertices(faceGroup, groupVertices, groupVerticesMarked);

                        IwMTNCompositeFace.ComputeAverageNormAndOffAngle(faceGroup, false, out double groupOffAngle, out IwVector3d normal);
                        
                        // A negative off angle drops the group, but its faces stay claimed because
                        // they were added to checkedFaces above.
                        if (!(groupOffAngle < 0))
                        {
                            // The group is accepted when none of its vertices is marked, or when
                            // its off angle is below 4 even though some are.
                            if (groupVerticesMarked.Size == 0 || groupOffAngle < 4)
                            {
                                // A fresh mark lets the rebuild below keep each face once. For
                                // example, a copy [A, B, A] becomes faceGroup [A, B].
                                OrigMesh.NewMark();

                                IwTArray<IwPolyFace> groupFaces = new IwTArray<IwPolyFace>(faceGroup);

                                faceGroup.ReSet();

                                foreach (var it2 in groupFaces)
                                {
                                    if (!it2.IsMarked())
                                    {
                                        it2.Mark();
                                        faceGroup.Add(it2);
                                    }
                                }

                                if (faceGroup.Size == 0)
                                {
                                    // faceGroup[0] is read next, so an empty group is an asserted
                                    // failure.
                                    IwAssert.Fails();
                                }

                                // The composite face is chosen from the first face of the group
                                // only.
                                var faceG = GetCompositeFaceOfFace(faceGroup[0]);

                                if (faceG == null)
                                {
                                    faceG = new IwMTNCompositeFace(this);
                                }

                                faceG.FindInteriorEdgesOfAdjFaces(faceGroup, interiorEdges);
                            }
                        }
                    }
                }
            }

            foreach (var it in polyFaces)
            {
                if (!checkedFaces.ContainsKey(it))
                {
                    GetConnectedCylindricalFaces(it, checkedFaces, faceGroup);

                    if (faceGroup.Size >= 4)
                    {
                        foreach (var it2 in faceGroup)
                        {
                            checkedFaces.Add(it2, it2);
                        }

                        GetFaceGroupVertices(faceGroup, groupVertices, groupVerticesMarked);

                        // Only cylindrical groups with no marked vertices are split into composite
                        // faces.
                        if (groupVerticesMarked.Size == 0)
                        {
                            IwTArray<IwPolyFace> remainingFaces = new IwTArray<IwPolyFace>(faceGroup);

                            // Splits the group into chunks, taking faces from the end of
                            // remainingFaces. A chunk closes once the summed turn between
                            // successive face normals exceeds 90. For example, with a turn of 30
                            // between neighbours, the sums are 0, 30, 60 and 90, so four faces
                            // fit. A fifth face would bring the sum to 120; it is pushed back and
                            // becomes the next face popped.
                            while (remainingFaces.Size > 0)
                            {
                                OrigMesh.NewMark();

                                faceGroup.ReSet();

                                // angle sums the turn between each pair of consecutive normals,
                                // not the angle from the first normal, so a gently curving strip
                                // still closes after 90 in total.
                                var angle = 0.0;

                                var normal = new IwVector3d(0.0, 0.0, 0.0);

                                while (remainingFaces.Size > 0)
                                {
                                    var face = remainingFaces.LastElement;
                                    remainingFaces.RemoveLast();

                                    IwPolyFace face2 = face;
                                    if (!face2.IsMarked())
                                    {
                                        face2.Mark();
                                        faceGroup.Add(face2);

                                        // The first face only sets the reference normal and adds
                                        // nothing to angle, so a chunk never rejects its first
                                        // face; each pass through the loop that finds an unmarked
                                        // face therefore removes at least one face.
                                        if (faceGroup.Size == 1)
                                        {
                                            normal = face.GetNormal(true);
                                        }
                                        else
                                        {
                                            var nextNormal = face.GetNormal(true);
                                            var curveguardVal = normal.AngleBetweenInDegrees(nextNormal);
                                            angle += curveguardVal;
                                            normal = nextNormal;
                                        }

                                        // A sum of exactly 90 keeps the face; only a larger sum
                                        // rejects it.
                                        if (angle > 90)
                                        {
                                            remainingFaces.Add(face);
                                            faceGroup.RemoveLast();
                                            break;
                                        }
                                    }
                                }

                                // If every face left was already marked, the pops empty
                                // remainingFaces without filling the group; stopping here avoids
                                // reading faceGroup[0] on an empty group.
                                if (faceGroup.Size == 0)
                                {
                                    break;
                                }

                                var compFace = GetCompositeFaceOfFace(faceGroup[0]);

                                if (compFace == null)
                                {
                                    compFace = new IwMTNCompositeFace(this);
                                }

                                compFace.FindInteriorEdgesOfAdjFaces(faceGroup, interiorEdges);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Estimates a radius of curvature for each unmarked edge of OrigMesh from how far two
        /// vertex normals turn across a chord. It uses r = chord length / 2 / sin(turn / 2). For
        /// example, a chord of length 2 with normals 60 apart gives 2 / 2 / sin(30) = 2. The result
        /// is stored in the edge attribute radiusOfCurvature and the edge is then marked. An edge
        /// whose projected normals collapse gets radius 0 and is left unmarked.
        /// </summary>
        internal void ComputeTriangleCurvaturesForMechanical()
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            OrigMesh.NewMark();
            OrigMesh.GetPolyEdges(polyEdges);

            foreach (var nextEdge in polyEdges)
            {
                // The edge's CCW vector is the default chord and also the fallback for the plane
                // direction below.
                var radiusVector = nextEdge.CCWVector;
                
                var currEdge = nextEdge;
                
                if (!currEdge.IsMarked())
                {
                    var ccwEdge = nextEdge.CCWPolyEdge;
                    var cwEdge = nextEdge.CWPolyEdge;
                    
                    var startVertexNormal = currEdge.Attr().startVertexNormal;
                    var ccwVertexNormal = ccwEdge.Attr().startVertexNormal;
                    var cwVertexNormal = cwEdge.Attr().startVertexNormal;
                    double param, height;

                    var chordVector = radiusVector;
                    
                    // Only an edge shorter than both its CCW and CW neighbours gets an adjusted
                    // chord and adjusted normals; for other edges the chord stays radiusVector.
                    if (currEdge.Length() < ccwEdge.Length() && currEdge.Length() < cwEdge.Length())
                    {
                        IwVector3d point;

                        // Drops the edge's start point onto the CCW edge. Only a foot strictly
                        // between 1% and 99% of that edge is used; the CCW normal is then blended
                        // toward the CW normal at that parameter, so at param 0.25 it becomes ccw
                        // + 0.25 * (cw - ccw), and the chord runs from the start point to the
                        // foot.
                        ccwEdge.DropPoint(currEdge.StartPoint, out param, out height);

                        if (param > .01 && param < .99)
                        {
                            ccwVertexNormal = ccwVertexNormal + param * (cwVertexNormal - ccwVertexNormal);

                            ccwEdge.EvaluatePoint(param, out point);
                            chordVector = point - currEdge.StartPoint;
                        }

                        // A second drop, from the CCW edge's start onto the CW edge. When its foot
                        // is also inside, it blends the start normal and overrides any chord set
                        // by the first drop.
                        cwEdge.DropPoint(ccwEdge.StartPoint, out param, out height);

                        if (param > .01 && param < .99)
                        {
                            startVertexNormal = cwVertexNormal + param * (startVertexNormal - cwVertexNormal);

                            cwEdge.EvaluatePoint(param, out point);
                            chordVector = ccwEdge.StartPoint - point;
                        }
                    }

                    var edgeNormal = nextEdge.PolyFace.GetNormal();
                    IwVector3d leastNormalComp = chordVector * edgeNormal;

                    // A result shorter than 1e-12 gives no usable direction, so the CCW vector
                    // combined with the start normal is used instead.
                    if (leastNormalComp.LengthSquared() < 1e-24)
                    {
                        leastNormalComp = radiusVector * startVertexNormal;
                    }

                    leastNormalComp.Unitize();

                    // Both normals are projected with the unit vector as the plane argument, so
                    // their angle is measured within the same plane.
                    IwGeometryUtilities.VectorProjectToPlane(startVertexNormal, leastNormalComp, out startVertexNormal);
                    IwGeometryUtilities.VectorProjectToPlane(ccwVertexNormal, leastNormalComp, out ccwVertexNormal);

                    // If either projected normal has vanished, no angle can be measured; the
                    // radius is set to 0 and the edge stays unmarked.
                    if (startVertexNormal.LengthSquared() < 1e-24 || ccwVertexNormal.LengthSquared() < 1e-24)
                    {
                        currEdge.Attr().radiusOfCurvature = 0;
                        continue;
                    }

                    var angle = startVertexNormal.AngleBetweenInDegrees(ccwVertexNormal);

                    // The half-angle sine is clamped to 1e-6, so parallel normals give a large
                    // finite radius instead of a division by zero; for example, a chord of 2 at
                    // angle 0 gives 1 / 1e-6 = 1e6.
                    var adjAngle = Math.Max(1e-6, Math.Sin(IwMath.DegreesToRadians(angle / 2)));
                    var newRadius = chordVector.Length() / 2 / adjAngle;

                    currEdge.Attr().radiusOfCurvature = newRadius;
                    currEdge.Mark();
                }
            }
        }


        internal void ConvertMechanicalTriangleMeshToBrep(IwPolyBrep polygonalMesh, double blendScale, double tempFixForCompile,
            out IwBrep resultingBrep)
        {
            // resultingBrep is assigned only as the last step of the pipeline, so any failure
            // leaves it null.
            resultingBrep = null;
            // The drawing blocks below run only when debugFlag is true; none of them changes the
            // mesh.
            var debugFlag = false;

            if (debugFlag)
            {
                Gfx.Erase();
                polygonalMesh.Draw(0);
                Gfx.Show(false);

                IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();

                Gfx.Erase();
                polygonalMesh.GetPolyEdges(tempEdges);
                for (var i = 0; i < tempEdges.Size; i++)
                {
                    tempEdges[i].Draw();
                }
                Gfx.Show(false);
            }
            // These builder settings are set before SetupMesh so that the later stages run with
            // them.
            AlwaysApproximateSurface = false;
            ProcessingTriangles = true;
            NumFaceExpansionRings = 0;


            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            // All three edge tests append to the same edges array: face angle above 40, edge
            // length 4, and smoothing groups. The mesh is then split at their combined result.
            EdgeDetectionByFaceAngle(polygonalMesh, 40.0, edges, false);
            EdgeDetectionByFaceMaxEdgeLength(polygonalMesh, 4.0, edges);
            EdgeDetectionBySmoothingGroup(polygonalMesh, edges);

            if (debugFlag)
            {
                Gfx.Red();

                foreach (var it in edges)
                {
                    it.Draw();
                }
                Gfx.Show(false);
            }

            SplitMeshAtHardEdges(polygonalMesh, edges);

            // Quad edges are marked invisible against the 80.001 threshold and then removed, after
            // the split at hard edges.
            MarkInvisibleQuadEdges(polygonalMesh, 80.001);
            RemoveInvisibleEdges(polygonalMesh, false);
            
            if (debugFlag)
            {
                Gfx.Erase();
                polygonalMesh.Draw(0);
                Gfx.Show(false);
            }

            // meshPatchBuilder is this object, so every stage below reads and writes this
            // builder's state.
            var meshPatchBuilder = this;

            // SetupMesh runs before the try block, so an exception from it is not caught here and
            // the ReSet in finally does not run.
            meshPatchBuilder.SetupMesh(polygonalMesh, false);
            try
            {
                var debugDraw = 0;
                // The stages run in a fixed order: valences and edge-ratio checks, brep vertices,
                // the interpolated curve grid, composite faces, curves, surfaces, and finally
                // sewing with the value 20.
                meshPatchBuilder.ComputeVertexValences(false);
                meshPatchBuilder.ComputeTransitionEdgeRatioViolations(false);
                meshPatchBuilder.MarkBrepVerticesUsingSmoothFlags();
                meshPatchBuilder.CreateInterpolatedCurveGrid(false);

                if (debugDraw != 0)
                {
                    meshPatchBuilder.Draw(0);
                    Gfx.Show(false);
                }

                if (debugDraw != 0)
                {
                    meshPatchBuilder.Draw(0);
                    Gfx.Show(false);
                }
                meshPatchBuilder.UnfreezeAllCompositeFaces();
                meshPatchBuilder.BuildOrUpdateComposites(-1, true, true, true, false);

                meshPatchBuilder.CreateSubDCurves(false);
                meshPatchBuilder.CreateCurves(false, false);

                if (debugDraw != 0)
                {
                    meshPatchBuilder.Draw(22);
                    Gfx.Show(false);
                }

                meshPatchBuilder.CreateSurfaces(-1, false, null, true);
                meshPatchBuilder.SewFinalNurbsBrep(20, false);

                // The brep is handed to the caller and FinalBrep is cleared, so the builder no
                // longer holds it when ReSet runs.
                resultingBrep = meshPatchBuilder.FinalBrep;
                meshPatchBuilder.FinalBrep = null;
            }
            catch
            {
                // Any exception from the pipeline is caught and reported here, and resultingBrep
                // stays null.
                IwAssert.Message("Fatal Error in Mesh To NURBS conversion");
            }
            finally 
            {
                // ReSet runs whether the pipeline succeeds or fails, leaving the builder ready for
                // another mesh.
                meshPatchBuilder.ReSet();
            }                
        }
    }
}
