using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Operates on a PolyBrep to turn a triangle based sculpted mesh into a quad dominated mesh.
    ///
    /// Converts a sculpted mesh of triangles into a mesh of quads and polys.
    /// </summary>
    public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
    {
        #region Helpers

        /// <summary>
        /// Registers the quads among the given faces, removes degenerate faces,
        /// and leaves only the faces with five or more edges in the array.
        /// </summary>
        /// <param name="whatToConvert"></param>
        private void RemoveLongPolys(IwTArray<IwPolyFace> whatToConvert)
        {
            IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyFace> toRemove = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();

            IwTArray<IwPolyFace> splitFaces = new IwTArray<IwPolyFace>();

            foreach (IwPolyFace pf in whatToConvert)
            {
                this.checkPF(pf);

                if (!pf.IsDisposed)
                {
                    pf.GetPolyEdges(tempEdges);

                    int numEdges = tempEdges.Size;

                    if (numEdges >= 3) // not for wires
                    {
                        if (numEdges < 5)
                        {
                            AddQuad(pf);

                            foreach (IwPolyEdge e in tempEdges)
                            {
                                verts.Add(e.StartVertex);
                            }
                        }
                        else
                        {
                            splitFaces.Add(pf);
                        }
                    }
                    else
                    {
                        toRemove.Add(pf);
                    }
                }

            }

            // there shouldn't be any small faces in there, but there might be
            if (toRemove.Size > 0)
            {
                PolyBrep.RemoveDegenerateFaces(0.0);
            }

            whatToConvert.ReSet();
            int junk = whatToConvert.Append(splitFaces);
        }

        #endregion Helpers

        /// <summary>
        /// Returns the counter-clockwise angle at the start vertex of the edge, between the edge
        /// and the reversed clockwise neighbour, measured about the face normal and kept in the
        /// range 0 to 360.
        /// </summary>
        public double ComputePositiveCCWSectorAngle(IwPolyEdge edgeToTest)
        {
            IwPolyEdge edgeNext = edgeToTest;
            IwPolyEdge edgePrev = edgeNext.CWPolyEdge;

            IwVector3d vec1 = this.GetPoint(edgeNext.EndVertex) - this.GetPoint(edgeNext.StartVertex);
            IwVector3d vec2 = this.GetPoint(edgePrev.StartVertex) - this.GetPoint(edgePrev.EndVertex);

            bool isWireFace;
            IwVector3d normal = this.getFaceNormal(edgeToTest, out isWireFace);
            // A wire face has no usable normal, so it reports a full turn of 360 rather than a
            // measured angle.
            if (isWireFace) return 360;

            // The angle comes back signed; adding 360 to a negative value maps it into 0 to 360,
            // so a -30 degree turn reports as 330.
            double turnAngle = normal.CCWAngleBetweenInDegrees(vec1, vec2);
            if (turnAngle < 0)
            {
                turnAngle = 360 + turnAngle;
            }
            return turnAngle;
        }

        /// <summary>
        /// Decides whether cutting a quad off the face at the corner where this edge starts is
        /// acceptable. Faces of four or fewer edges are rejected, as are zero-length sides, corners
        /// with fewer than three distinct edges, turns outside the allowed window, and corners
        /// whose two far vertices are not close enough or cannot be merged. The turn angle and
        /// whether a side should be split are reported through the out parameters even when the
        /// result is false.
        /// </summary>
        private bool IsThisQuadGood(IwPolyEdge edgeCW, IwVector3d normalVec, IwTArray<IwPolyEdge> tempArray, bool forcedRetest, bool allowedSlivers, out double turnAngle, out bool edgeShouldBeSplit, out bool edgeContainsSlivers)
        {
            edgeShouldBeSplit = false;
            edgeContainsSlivers = false;
            turnAngle = 0;

            if (edgeCW.PolyFace.GetNumberOfPolyEdges() <= 4)
            {
                return false; // polyEdge is a quad, we don't want to include it.
            }

            IwPolyEdge edgeNext = edgeCW;
            IwPolyEdge edgePrev = edgeNext.CWPolyEdge;

            IwVector3d vec1 = this.GetPoint(edgeNext.EndVertex) - this.GetPoint(edgeNext.StartVertex);
            IwVector3d vec2 = this.GetPoint(edgePrev.StartVertex) - this.GetPoint(edgeNext.StartVertex);

            double vec1LengthSquared = vec1.LengthSquared();
            double vec2LengthSquared = vec2.LengthSquared();
            // Lengths are compared squared, so 1e-24 corresponds to a side length of 1e-12;
            // shorter sides would make the ratio and the angle meaningless.
            if (vec1LengthSquared < 1e-24 || vec2LengthSquared < 1e-24)
            {
                return false;
            }

            // compare edge lengths
            double sideRatio = Math.Sqrt(vec1LengthSquared / vec2LengthSquared);
            // A side more than 2.5 times the other, or less than 0.4 times it, is flagged for
            // splitting; for example sides of 5 and 1.5 give a ratio of about 3.33. The quad can
            // still be accepted, and the caller only prefers such corners when no unflagged one
            // exists.
            edgeShouldBeSplit = sideRatio > 2.5 || sideRatio < 0.4;

            turnAngle = normalVec.CCWAngleBetweenInDegrees(vec1, vec2);

            IwTArray<IwPolyEdge> edgesAtVert = new IwTArray<IwPolyEdge>(64);
            edgeNext.StartVertex.GetPolyEdges(edgesAtVert);

            // drop the incoming edges that have a radial, so each shared edge counts once
            for (int index = 0; index < edgesAtVert.Size; index++)
            {
                IwPolyEdge edgeAtVert = edgesAtVert[index];
                if (edgeAtVert.EndVertex == edgeNext.StartVertex && edgeAtVert.Radial != null)
                {
                    edgesAtVert.RemoveAt(index--);
                }
            }

            int sizeAtVert = edgesAtVert.Size;
            if (sizeAtVert < 3)
            {
                return false;
            }

            // The windows below, in order: above 60 degrees is always rejected; below -60 is
            // rejected at a three-edge vertex unless this is a forced retest; below -120 is always
            // rejected. The forced-retest check at -120 therefore repeats the window already
            // enforced by the -120 test.
            double turnAngleThresh = 60.0;
            double turnAngleThreshHarder = 30.0;

            if (turnAngle > turnAngleThresh)
            {
                return false;
            }

            // Work on how choosing this quad will impact immediate environment
            if (turnAngle < (-turnAngleThresh))
            {
                if (!forcedRetest && sizeAtVert == 3)
                {
                    return false;
                }
            }

            if (turnAngle < (-turnAngleThresh * 2))
            {
                return false;
            }

            if (forcedRetest && turnAngle < -120)
            {
                return false;
            }

            edgeNext.StartVertex.GetStartingPolyEdges(tempArray);
            int AroundNodeNumStartEdges = tempArray.Size;

            double localThreshHold = turnAngleThreshHarder;
            // With five or more edges starting here the looser 60 degree threshold is used;
            // otherwise anything above 30 degrees is rejected.
            if (AroundNodeNumStartEdges >= 5) // the turn angle gets not so important when there are 5 or more edges so use the easier turn angle threshold.
            {
                localThreshHold = turnAngleThresh;
            }
            if (turnAngle > localThreshHold)
            {
                // we don't like doing this the first time when it's turning in this direction
                return false;
            }

            // Only reached for turns between 30 and 60 degrees at a vertex with five or more
            // starting edges. This follows the radial of the previous edge, so it is skipped when
            // that edge has no radial neighbour.
            if (turnAngle > turnAngleThreshHarder && edgeNext.CWPolyEdge.Radial != null)
            {
                // check for hazards to the quadding, that is things that would stop us from quadding.
                IwVector3d bm = edgeNext.CWPolyEdge.Radial.CWPolyEdge.CWVector;

                double ccAngle = vec1.AngleBetweenInDegrees(bm);
                if (ccAngle > 135)
                {
                    return false;
                }
            }

            // check for a sharp interrior turn angle
            if (turnAngle < 0)
            {
                edgeNext.StartVertex.GetStartingPolyEdges(tempArray);
                double totalAround = 0;
                foreach (IwPolyEdge csEdge in tempArray)
                {
                    try
                    {
                        IwVector3d cToEnv = csEdge.CCWVector;
                        IwVector3d envToC = csEdge.CWPolyEdge.CWVector;
                        double lengthsquared = cToEnv.LengthSquared();
                        double lengthsquared2 = envToC.LengthSquared();
                        if (lengthsquared < 1e-24 || lengthsquared2 < 1e-24)
                        {
                            continue;
                        }
                        double angToEnv = normalVec.CCWPositiveAngleBetweenInDegrees(cToEnv, envToC);
                        totalAround = totalAround + angToEnv;
                    }
                    catch
                    {
                        IwAssert.Message("Assert failed. Should not fail to find angle");
                    }
                }

                // A total within 10 degrees of 360 is taken to mean the edge stands alone at this
                // vertex, and the quad is refused.
                if (Math.Abs(totalAround - 360) < 10) // this should not be happening, this is an edge by itself on a node that is no where near anything else.
                {
                    return false;
                }

                if (!forcedRetest)
                {
                    if (Math.Abs(turnAngle) > turnAngleThreshHarder)
                    {
                        // The sculpt mesh has a stray point out along this edge, we don't want to wreck the theory curve shape
                        return false;
                    }
                }
            }

            if (!isCloseEnough(edgeNext.EndVertex.Point, edgePrev.StartVertex.Point))
            {
                return false;
            }

            // move next vertex onto prev vertex so we can test
            int size = 0;
            // The size reported here is not used; only whether the two vertices can be merged
            // matters.
            bool result = LocateNodeSqueezeabilityForQuadding(true, edgeNext.EndVertex, edgePrev.StartVertex, out size);

            // When the merge test fails, the quad is still accepted if the sector angle at the
            // edge is reflex (over 180) or sharper than 30 degrees.
            if (!result)
            {
                double edgeAngle = this.ComputePositiveCCWSectorAngle(edgeCW);
                if (edgeAngle > 180 || edgeAngle < turnAngleThreshHarder)
                {
                    result = true;
                }
            }

            if (!result)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Retests a single corner in forced-retest mode and, if its turn is under 20 degrees,
        /// splits whichever of the two sides is more than 1.4 times the other before trying once
        /// more to cut the quad.
        /// </summary>
        private bool ShouldWeTryToQuadAtEdge(IwPolyEdge edgeCW)
        {
            IwVector3d normalVec;

            bool isWireFace;
            normalVec = this.getFaceNormal(edgeCW, out isWireFace);

            IwTArray<IwPolyEdge> edgesCW = new IwTArray<IwPolyEdge>();
            bool forcedRetest = true;
            bool splitTried = false;
            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> vertArray = new IwTArray<IwPolyVertex>();

            if (!IsThisQuadGood(edgeCW, normalVec, edgesCW, forcedRetest, splitTried, out double junk, out bool junk2, out bool junk3))
                return false;

            if (this.canIDestroyThisQuadNow(edgeCW, splitTried, junk))
                return true;

            // The first condition is implied by the second, so this is simply a turn under 20
            // degrees.
            if (junk < 0 || junk < 20)
            {
                splitTried = true;
                if (edgeCW.Length() > edgeCW.CWPolyEdge.Length() * 1.4)
                {
                    var yay = this.InsertTriangleToSplitEdge(edgeCW);

                }
                else if (edgeCW.CWPolyEdge.Length() > edgeCW.Length() * 1.4)
                {
                    var yay = this.InsertTriangleToSplitEdge(edgeCW.CWPolyEdge);

                }
            }

            if (this.canIDestroyThisQuadNow(edgeCW, splitTried, junk))
                return true;

            return false;
        }

        /// <summary>
        /// constructively create quads 
        /// </summary>
        /// <param name="face">face to work on</param>
        /// <param name="whatQuadded">resulting faces</param>
        /// <param name="fullCoverage">full paving or just once around?</param>
        /// <param name="allowedSlivers">whether slivers are allowed</param>
        /// <returns>true if the last quadding step did not consume slivers</returns>
        private bool QuadFaceByGauss(IwPolyFace face, IwTArray<IwPolyFace> whatQuadded, bool fullCoverage, bool allowedSlivers, bool allowQuadMode = false)
        {
            this.checkPF();
            if (face.GetNumberOfPolyEdges() <= 4)
            {
                return false; // polyEdge is a quad, we don't want to include it.
            }

            bool removeRadialNeeded = fullCoverage; // a full paving is needed
            bool successAtSomething = false;

            whatQuadded.ReSet();
            whatQuadded.Add(face);

            IwTArray<IwPolyEdge> edgesCW = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesFace = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> tempArray = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyVertex> vertArray = new IwTArray<IwPolyVertex>();

            int dbgcount = 0;

            bool doAnother = true;
            face.GetPolyEdges(edgesFace);

            // Edges whose quad attempt failed are remembered so the same corner is not picked
            // again on this face.
            HashSet<IwPolyEdge> badEdges = new HashSet<IwPolyEdge>();
            while (doAnother)
            {
                doAnother = false;
                face.GetPolyEdges(edgesFace);
                if (edgesFace.Size <= 4)
                {
                    break;
                }

                // Effectively positive infinity, so the first accepted angle always becomes the
                // best.
                double measureOfGood = 1.7976931348623158e+307;
                IwPolyEdge edgeCW = null;
                bool goodContainsSlivers = false;

                double measureOfBad = 1.7976931348623158e+307;
                IwPolyEdge edgeWhenBad = null;
                bool badContainsSlivers = false;
                IwPolyEdge edgeToCheck = null;

                bool isOkayToDestroyBadness = false;

                // this code is to find the best one.
                bool edgeShouldBeSplit = false;
                foreach (IwPolyEdge edge in edgesFace)
                {
                    if (badEdges.Contains(edge))
                    {
                        continue;
                    }
                    bool isWireFace;
                    IwVector3d normalVec = this.getFaceNormal(edge, out isWireFace);
                    if (isWireFace)
                    {
                        // A wire face whose edge runs straight back into its neighbour is
                        // collapsed at once; the edge list is then stale for this pass, so later
                        // entries may refer to changed topology.
                        if (edge.EndVertex == edge.CWPolyEdge.StartVertex)
                        {
                            IwAssert.Message("wire face, need to remove this edge now.");
                            PolyBrep.SqueezeEdge(edge, edge.EndVertex, false, true);
                            this.checkPF();
                            continue;
                        }
                    }
                    double ang;
                    bool edgeContainsSlivers;
                    if (this.IsThisQuadGood(edge, normalVec, tempArray, removeRadialNeeded, allowedSlivers, out ang, out edgeShouldBeSplit, out edgeContainsSlivers))
                    {
                        if (edgeShouldBeSplit)
                        {
                            if (ang < measureOfBad)
                            {
                                measureOfBad = ang;
                                edgeWhenBad = edge;
                                badContainsSlivers = edgeContainsSlivers;
                            }
                        }
                        else
                        {
                            if (ang < measureOfGood)
                            {
                                measureOfGood = ang;
                                edgeCW = edge;
                                goodContainsSlivers = edgeContainsSlivers;
                            }

                        }
                    }
                }
                if (edgeCW != null)
                {
                    edgeToCheck = edgeCW;
                    isOkayToDestroyBadness = goodContainsSlivers;
                }
                else
                {
                    edgeToCheck = edgeWhenBad;
                    isOkayToDestroyBadness = badContainsSlivers;
                }

                if (edgeToCheck != null)
                {
                    if (!edgeToCheck.IsDisposed)
                    {
                        if (!edgeToCheck.IsWire())
                        {
                            // Success is reported only when the chosen corner was not flagged for
                            // slivers.
                            successAtSomething = !isOkayToDestroyBadness;
                            doAnother = true;
                            whatQuadded.ReSet();

                            IwTArray<IwPolyEdge> betterEdgesCW = new IwTArray<IwPolyEdge>();
                            m_iCutFaceCallCount = 0;
                            bool result = this.CutFace(edgeToCheck, allowedSlivers, measureOfGood, faceArray, vertArray, edgesCW, betterEdgesCW, allowQuadMode);

                            if (!result)
                            {
                                badEdges.Add(edgeToCheck);
                            }

                            this.checkPF();
                            // Each quad step must leave at most one remaining face; more than one
                            // is treated as invalid data.
                            if (faceArray.Size > 1)
                            {
                                IwAssert.Fails();
                                IwAssert.Throw(IwThrowExceptions.InvalidData);
                            }
                            if (faceArray.Size == 0)
                            {
                                return successAtSomething;
                            }
                            face = faceArray[0];
                            whatQuadded.Add(face);

                            dbgcount = dbgcount + 1;
                            // After 21 quad steps on one face the loop stops and reports failure,
                            // which bounds the work on faces that never settle.
                            if (dbgcount > 20)
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            this.checkPF();
            return successAtSomething;
        }

        /// <summary>
        /// constructively create quads 
        /// </summary>
        /// <param name="whatToConvert">faces to convert; replaced by the faces that still need work</param>
        /// <param name="fullCoverage">create as many paving pieces as needed, or just one around the quad area?</param>
        /// <param name="allowedSlivers">whether slivers are allowed</param>
        /// <returns>true if any face reported success</returns>
        private bool QuadFacesByGauss(IwTArray<IwPolyFace> whatToConvert, bool fullCoverage, bool allowedSlivers, bool allowQuadMode = false)
        {
            bool success = false;


            IwTArray<IwPolyFace> allNewFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> tempFaceArray = new IwTArray<IwPolyFace>();

            foreach (IwPolyFace face in whatToConvert)
            {
                if (IsFaceProcessedQuad(face))
                {
                    continue;
                }

                bool success2 = this.QuadFaceByGauss(face, tempFaceArray, fullCoverage, allowedSlivers, allowQuadMode);
                success |= success2;
                int junk = allNewFaces.Append(tempFaceArray);
            }

            this.RemoveLongPolys(allNewFaces);

            // we are done with this batch, now swap out for next batch of faces to process.
            whatToConvert.ReSet();
            int junk2 = whatToConvert.Append(allNewFaces);

            return success;
        }

        /// <summary>
        /// Searches the edge before, the edge itself and the edge after on each side for the pair
        /// of start vertices that can be merged and lie closest together. Pairs that are the same
        /// edge or within two steps of each other along the loop are skipped. Both outputs stay
        /// null and the distance stays at the sentinel when nothing qualifies.
        /// </summary>
        private void LocateClosestCompatibleEdges(IwPolyEdge originalEdge, IwPolyEdge radialEdge, out IwPolyEdge closestEdgeFromSource, out IwPolyEdge closestEdgeFromRadialEdge, out double closestDist)
        {
            closestEdgeFromSource = null;
            closestEdgeFromRadialEdge = null;

            double closestSoFar = 1.7976931348623158e+307;

            IwTArray<IwPolyEdge> testSourceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> testRadialEdges = new IwTArray<IwPolyEdge>();

            // Next/Previous order affects which get tested but not which is closest overall
            testSourceEdges.Add(originalEdge.CWPolyEdge);
            testSourceEdges.Add(originalEdge);
            testSourceEdges.Add(originalEdge.CCWPolyEdge);

            // Next/Previous order affects which get tested but not which is closest overall
            testRadialEdges.Add(radialEdge.CWPolyEdge);
            testRadialEdges.Add(radialEdge);
            testRadialEdges.Add(radialEdge.CCWPolyEdge);

            foreach (IwPolyEdge orig in testSourceEdges)
            {
                foreach (IwPolyEdge rad in testRadialEdges)
                {
                    if (orig == rad)
                    {
                        continue;
                    }
                    if (orig == rad.CCWPolyEdge)
                    {
                        continue;
                    }

                    if (orig == rad.CWPolyEdge)
                    {
                        continue;
                    }

                    if (orig == rad.CCWPolyEdge.CCWPolyEdge)
                    {
                        // we could possibly add them but it would be gnarly, like:
                        // if the condition where the edges beyond ours in order were both so small that
                        // they were being welded we want to pretend this one is real and then
                        // the weld will happen and turn the tiny into a big but then this
                        // would be off by one, we'd get on an upside down pyramid
                        //   X      
                        //  ...      4 verts 5 edges
                        //   X

                        continue;
                    }

                    if (orig == rad.CWPolyEdge.CWPolyEdge)
                    {
                        continue;
                    }

                    // Pairs where both start vertices have age zero are skipped.
                    if (orig.StartVertex.GetAge()+rad.StartVertex.GetAge() == 0)
                    {
                        continue; // can't use a new one to make a new one
                    }

                    // sliver edges on a lamina are not used
                    if (orig.Length() < Minimum3DEdgeLength && orig.IsLamina())
                    {
                        continue;
                    }

                    if (rad.Length() < Minimum3DEdgeLength && rad.IsLamina())
                    {
                        continue;
                    }

                    int parity;
                    bool okay = this.LocateNodeSqueezeabilityForQuadding(
                        true,
                        orig.StartVertex,
                        rad.StartVertex,
                        out parity);

                    if (okay)
                    {
                        IwVector3d vert1 = this.GetPoint(orig.StartVertex);
                        double dist = vert1.DistanceBetween(this.GetPoint(rad.StartVertex));
                        if (dist < closestSoFar)
                        {
                            // A pair sharing a start vertex would give a zero-length cut, so it is
                            // never chosen.
                            if (orig.StartVertex != rad.StartVertex)
                            {
                                closestSoFar = dist;
                                closestEdgeFromSource = orig;
                                closestEdgeFromRadialEdge = rad;
                            }
                        }
                    }
                }
            }
            closestDist = closestSoFar;
        }

        public override IwVector3d GetPoint(IwPolyVertex vertex)
        {
            return vertex.Point;
        }

        /// <summary>
        /// Get the faces we are considering converting out of tris.
        /// </summary>
        /// <returns>array of faces with more than five edges</returns>
        private IwTArray<IwPolyFace> GetFacesForQuadding()
        {
            IwTArray<IwPolyFace> allFaces = this.PolyBrep.GetPolyFaces();

            IwTArray<IwPolyFace> facesToQuad = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace face in allFaces)
            {
                if (face.GetNumberOfPolyEdges() > 5)
                {
                    facesToQuad.Add(face);
                }
            }
            return facesToQuad;
        }

        private void SawTheseCutsAndWhack(IwPolyEdge edgeCW, IwPolyEdge radialEdge, IwTArray<IwPolyFace> associatedFaces)
        {
            IwPolyVertex startVert = edgeCW.StartVertex;
            IwPolyVertex radialStart = radialEdge.StartVertex;
            int parityIfEven;
            bool result = this.LocateNodeSqueezeabilityForQuadding(true, startVert, radialStart, out parityIfEven);

            IwTArray<IwPolyEdge> junk2Edges = new IwTArray<IwPolyEdge>();

            this.CutFace(parityIfEven, edgeCW, radialEdge, associatedFaces, junk2Edges);
        }

        /// <summary>
        /// Returns false only when the face has a single loop; otherwise it returns true whether or
        /// not any cut was made.
        /// </summary>
        private bool TryQuaddingForThisTask(IwPavingRow testRow, IwPolyFace face)
        {
            IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            face.GetPolyLoops(polyLoops);
            if (polyLoops.Size < 2)
            {
                 return false;
            }
            IwExtent3d outerBox = new IwExtent3d();
            IwTArray<IwPolyEdge> outerEdges = null;

            // Assume the first one that has Orientation equal to Periphery is the outer loop
            for (int i = 0; i < polyLoops.Size; i++)
            {
                if (polyLoops[i].Orientation == IwOrientationType.SameOrientation)
                {
                    // Rotating the array puts the periphery loop first, so the outer box and edges
                    // are set before any inner loop is measured against them.
                    polyLoops.RotateArray(i);
                    break;
                }
            }

            outerBox = new IwExtent3d();

            outerEdges = null;

            foreach (IwPolyLoop polyLoop in polyLoops)
            {
                polyLoop.GetPolyEdges(polyEdges);
                IwExtent3d box = new IwExtent3d();
                box.Init();
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    IwExtent3d boundingBox = new IwExtent3d();
                    boundingBox.Init();
                    polyEdge.CalculateBoundingBox(ref boundingBox);

                    box.Union(boundingBox, ref box);
                }

                if (polyLoop.Orientation == IwOrientationType.SameOrientation)
                {
                    outerBox = box;
                    outerEdges = new IwTArray< IwPolyEdge >( polyEdges);
                }
                else
                {
                    // Only inner loops whose box lies in the containment relation with the outer
                    // box are cut. The closest pair is found by squared distance, which gives the
                    // same ordering as true distance while avoiding the square roots.
                    if (box.IsContainedBy(outerBox))
                    {
                        double distance = 1.7976931348623158e+307;
                        IwPolyEdge from = null;
                        IwPolyEdge to = null;
                        foreach (IwPolyEdge edge in outerEdges)
                        {
                            foreach (IwPolyEdge checkme in polyEdges)
                            {
                                IwVector3d point1 = this.GetPoint(edge.StartVertex);
                                IwVector3d point2 = this.GetPoint(checkme.EndVertex);
                                double dist = point1.DistanceBetweenSquared(point2);
                                if (dist < distance)
                                {
                                    from = checkme;
                                    to = edge;
                                    distance = dist;
                                }
                            }
                        }

                        IwTArray<IwPolyFace> cutFaces = new IwTArray<IwPolyFace>();
                        IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();

                        double dist2;
                        // These outputs stay null when no mergeable pair is found, and the loop is
                        // then skipped.
                        this.LocateClosestCompatibleEdges(from, to, out IwPolyEdge closestFrom, out IwPolyEdge closestTo, out dist2);
                        if (closestFrom == null || closestTo == null)
                        {
                            continue;
                        }

                        // a cut close to the loop
                        this.SawTheseCutsAndWhack(closestFrom, closestTo, cutFaces);

                        bool cutSuccess = this.ShouldWeTryToQuadAtEdge(closestFrom);
                        bool cutSuccess2 = this.ShouldWeTryToQuadAtEdge(closestTo);

                    }
                }
            }

            return true;
        }
    }
}
