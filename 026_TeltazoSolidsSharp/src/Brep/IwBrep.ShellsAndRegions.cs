using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable
    {
        /// <summary>
        /// Traverses the faceuses of all faces and groups them by connected shell.
        /// </summary>
        public void ReSortShells()
        {
            IwTArray<IwFace> arrpFaces = GetFaces();

            // Setup the list of faceuses to process
            IwTArray<IwFaceuse> arrpFaceuseQueue = new IwTArray<IwFaceuse>();
            HashSet<IwFaceuse> faceuseHash = new HashSet<IwFaceuse>();
            IwTArray<IwTArray<IwFaceuse>> arrpShellGroups = new IwTArray<IwTArray<IwFaceuse>>();

            // Don't forget the opposite faceuses...
            foreach (IwFace pFace in arrpFaces)
            {
                arrpFaceuseQueue.Add(pFace.UpwardFaceuse);
                // Both faceuses of every face are queued, so each side of a face gets placed in a
                // group.
                arrpFaceuseQueue.Add(pFace.UpwardFaceuse.OtherFaceuse);
            }

            bool bTraversalStatus = true; // ok so far

            IwTopologyTraverser pTopologyTrav = new IwTopologyTraverser();

            // Walk from each faceuse not yet reached and collect the
            // faceuses connected to it as one group, until every
            // faceuse has been reached.
            while (faceuseHash.Count < arrpFaceuseQueue.Size)
            {
                // Find a faceuse that has not been reached yet
                IwFaceuse pSeedFaceuse = null;
                foreach (IwFaceuse pFaceuse in arrpFaceuseQueue)
                {
                    if (faceuseHash.Contains(pFaceuse))
                        continue;

                    pSeedFaceuse = pFaceuse;
                    break;
                }

                // Leave if there is no seed for this...
                if (pSeedFaceuse == null) break;

                // Not used further
                IwShell pShell = pSeedFaceuse.Shell;

                bool bSuccess;
                IwTArray<IwFaceuse> arrpShellFaceuses = new IwTArray<IwFaceuse>();
                pTopologyTrav.FaceuseTraversal(pSeedFaceuse, out bSuccess, arrpShellFaceuses);
                // A failed traversal is recorded but its faceuses are still grouped and marked as
                // reached.
                if (!bSuccess)
                    bTraversalStatus = false;

                // Mark the faceuses of this group as reached
                foreach (IwFaceuse pFaceuse in arrpShellFaceuses)
                {
                    bool bElementWasAdded = faceuseHash.Add(pFaceuse);
                }
                arrpShellGroups.Add(arrpShellFaceuses);
            }

            // The groups, the traversal status and these region and shell lists are gathered but
            // not used to change the model.
            IwTArray<IwRegion> arrpRegionsAfter = this.GetRegions();
            IwTArray<IwShell> arrpShellsAfter = this.GetShells();
        }

        public void DoShellAndRegionFixup()
        {
            IwTArray<IwRegion> arrpRegions = new IwTArray<IwRegion>();
            IwTArray<IwShell> arrpShells = new IwTArray<IwShell>();

            IwTopologyTraverser pTopologyTrav = new IwTopologyTraverser();

            //
            // METHOD:
            // (A) Make sure faceuses on a shell of the infinite region are
            //     really on that shell -- if not, move faceuse to that shell.
            //     Shells are not split here.
            // (B) Mark only the infinite region as a void region.
            // (C) If the opposite faceuses of a shell lead back to the same
            //     shell, move them to a new shell in a new region.
            // (D) Remove shells without faceuses that are neither vertex nor
            //     wire shells, then remove regions without shells.
            // (E) Make sure that a shell is not in the same region as its 
            //     opposeds. If it is, then move it.
            // (F) Find the infinite region again when there is more than one.
            //

            //
            // The following will fix up any shell trouble -- let faces be
            // in the wrong place completely...
            //
            this.InfiniteRegion.GetShells(arrpShells);
            IwTArray<IwFaceuse> arrpFaceuses = new IwTArray<IwFaceuse>();
            // arrpShellsAfter is filled once empty shells and regions are removed, and the
            // region-matching pass further down runs over it.
            IwTArray<IwShell> arrpShellsAfter = new IwTArray<IwShell>();
            foreach (IwShell pShell in arrpShells)
            {
                if (pShell.GetFirstFaceuse() == null)
                    continue;

                // Check the faceuse shell is really in correct shell: the traversal starts from
                // each faceuse of the shell, as a shell left in pieces (the pieces of a body cut
                // in two) reaches from its first faceuse only the piece of that faceuse.
                IwTArray<IwFaceuse> arrpShellFaceuses = new IwTArray<IwFaceuse>();
                pShell.GetFaceuses(arrpShellFaceuses);
                arrpFaceuses.ReSet();
                bool status;
                foreach (IwFaceuse pStartFaceuse in arrpShellFaceuses)
                {
                    if (arrpFaceuses.Contains(pStartFaceuse))
                        continue;
                    IwTArray<IwFaceuse> arrpReached = new IwTArray<IwFaceuse>();
                    pTopologyTrav.FaceuseTraversal(pStartFaceuse, out status, arrpReached);
                    arrpFaceuses.Append(arrpReached);
                }

                foreach (IwFaceuse pFaceuse in arrpFaceuses)
                {
                    // A faceuse reached from this shell's faceuses but held by another shell is
                    // moved here, so the shell takes in everything joined to it.
                    if (pFaceuse.Shell != pShell)
                    {
                        pFaceuse.Shell.Remove(pFaceuse);
                        pShell.PostInsert(pFaceuse);
                    }
                }
            }

            //
            // Fix up all the faceuse shells in the regions
            //
            this.GetRegions(arrpRegions);
            foreach (IwRegion pRegion in arrpRegions)
            {
                // Only the infinite region is marked as a void; every other region is marked as
                // not void.
                if (pRegion == this.InfiniteRegion)
                    pRegion.IsVoidRegion = true;
                else
                    pRegion.IsVoidRegion = false;

                pRegion.GetShells(arrpShells);
                foreach (IwShell pShell in arrpShells)
                {
                    if (pShell.GetFirstFaceuse() != null)
                    {
                        arrpFaceuses.ReSet();
                        bool status;
                        pTopologyTrav.FaceuseTraversal(pShell.GetFirstFaceuse().OtherFaceuse, out status, arrpFaceuses);

                        if (status)
                        {
                            // If the traversal from the opposite side comes back to this same
                            // shell, both sides of the surface share one shell, so the opposite
                            // side is split off into a new region.
                            if (arrpFaceuses[0].Shell == pShell)
                            {
                                // Move the opposite faceuses to a new shell in a new region
                                IwShell pNewShell = new IwShell();
                                pNewShell.SetShellType(pShell.m_tShellType);

                                IwRegion pNewRegion = new IwRegion();
                                this.PostInsert(pNewRegion);
                                pNewRegion.PostInsert(pNewShell);
                                // Move faces to new shell
                                foreach (IwFaceuse pFaceuse in arrpFaceuses)
                                {
                                    pFaceuse.Shell.Remove(pFaceuse);
                                    pNewShell.PostInsert(pFaceuse);
                                }
                            }
                        }
                    }
                }
            }

            //
            // Shells with no faceuses that are neither vertex nor wire shells
            // are removed here.
            //
            foreach (IwRegion pRegion in arrpRegions)
            {
                pRegion.GetShells(arrpShells);
                foreach (IwShell pShell in arrpShells)
                {
                    // Vertex and wire shells carry no faceuses by design, so only other empty
                    // shells are discarded.
                    if (pShell.GetFirstFaceuse() == null && !pShell.IsVertexShell() && !pShell.IsWireShell())
                    {
                        pRegion.Remove(pShell);
                        pShell.Dispose();
                    }
                }
            }

            //
            // Regions left without shells are removed
            //
            foreach (IwRegion pRegion in arrpRegions)
            {
                pRegion.GetShells(arrpShells);
                // This runs after the empty shells are removed, so regions emptied by that step
                // are removed as well.
                if (arrpShells.Size == 0)
                {
                    this.Remove(pRegion);
                    pRegion.Dispose();
                }
            }

            //
            // Make sure the region of a shell matches that of its opposeds
            //
            Dictionary<IwShell, IwTArray<IwShell>> shellConnections = new Dictionary<IwShell, IwTArray<IwShell>>();
            arrpShellsAfter = this.GetShells();
            foreach (IwShell pShell in arrpShellsAfter)
            {
                pShell.GetFaceuses(arrpFaceuses);
                foreach (IwFaceuse pCheckFaceuse in arrpFaceuses)
                {
                    IwShell pOtherShell = pCheckFaceuse.OtherFaceuse.Shell;
                    if (pOtherShell != pShell)
                    {
                        if (!shellConnections.ContainsKey(pShell))
                        {
                            IwTArray<IwShell> value = new IwTArray<IwShell>();
                            shellConnections.Add(pShell, value);
                        }

                        // If the shells are in the same region, then create a new region for them...
                        if (pShell.Region == pOtherShell.Region)
                        {
                            IwRegion pNewRegion = new IwRegion();
                            pOtherShell.Region.Remove(pOtherShell);
                            pNewRegion.PostInsert(pOtherShell);
                            this.PostInsert(pNewRegion);
                        }

                        bool bElemAdded = shellConnections[pShell].AddUnique(pCheckFaceuse.OtherFaceuse.Shell);
                    }
                }
            }

            // Make sure that the inside void region makes sense here
            this.GetRegions(arrpRegions);
            // With a single region it must be the infinite one, so there is no need to fire a ray;
            // it is set again, as the region held before may have been removed above as empty.
            if (arrpRegions.Size == 1)
            {
                // Just one region...must be the inside void shell
                m_pInfiniteRegion = arrpRegions[0];
                return;
            }
            else
            {
                // More than one region: find the infinite region again
                this.FindAndSetInfiniteRegion(null);

            } // end getting inside void
        }

        /// <summary>
        /// Finds and sets the topological infinite region, which is the containing region in which all other void elements must exist and which must contain all other volumetric elements
        /// </summary>
        /// <param name="pOptShellToTest">Optional shell to test. When this is present, it gets tested before anything else if it is faceuse shell</param>
        public void FindAndSetInfiniteRegion(IwShell pOptShellToTest)
        {
            IwTArray<IwRegion> arrpRegions = new IwTArray<IwRegion>();
            GetRegions(arrpRegions);

            // If there are no regions...
            if (arrpRegions.Size == 0)
            {
                // No regions means no infinite region, so the field is cleared.
                m_pInfiniteRegion = null;
                return;
            }

            // There if there is just one region...
            if (arrpRegions.Size == 1)
            {
                m_pInfiniteRegion = arrpRegions[0];
                return;
            }

            IwExtent3d exModelExtent = default(IwExtent3d);
            CalculateBoundingBox(ref exModelExtent, true);

            // The start point lies beyond the model's max corner by half the box diagonal, so it
            // is outside every shell. With Min (0,0,0) and Max (2,2,2) the point is (3,3,3).
            IwVector3d vTestPoint = exModelExtent.Max + 0.5 * (exModelExtent.Max - exModelExtent.Min);
            // Five fixed fractions along each edge interval are sampled, chosen so they avoid the
            // interval ends and midpoint.
            double[] po5Intermediates = new double[] { 0.12345, 0.34567, 0.56789, 0.78912, 0.86571 };

            // Use a quicker method if looking only at one shell
            if (pOptShellToTest != null)
            {
                if (!pOptShellToTest.IsFaceuseShell())
                {
                    IwAssert.Fails(); // Only check faceuse shells here
                }

                IwTArray<IwFaceuse> arrpFaceuses = new IwTArray<IwFaceuse>();
                pOptShellToTest.GetFaceuses(arrpFaceuses);

                IwVector3d vClosest = new IwVector3d(1, 1, 1);
                // The start value is near the largest double, so the first sample always becomes
                // the closest.
                double dMinDist = 1.7976931348623158e+307;
                IwEdge pCloseEdge = null;

                // Find the closest edge of the target shell to the extent
                foreach (IwFaceuse pF in arrpFaceuses)
                {
                    IwFaceuse pOF = pF.OtherFaceuse;

                    // A faceuse whose opposite lies in the same shell is skipped.
                    if (pF.Shell == pOF.Shell)
                    {
                        continue;
                    }

                    IwFace pFace = pF.Face;

                    IwTArray<IwEdge> arrpFaceEdges = new IwTArray<IwEdge>();
                    pFace.GetEdges(arrpFaceEdges);
                    if (arrpFaceEdges.Size < 1)
                    {
                        IwAssert.Fails();
                    }


                    foreach (IwEdge pE in arrpFaceEdges)
                    {
                        IwVector3d vE = default(IwVector3d);

                        // Sample the edge in several spots
                        for (int i = 0; i < 5; i++)
                        {
                            pE.Curve.EvaluatePoint(pE.Interval.Evaluate(po5Intermediates[i]), out vE);

                            // Set up the offset to vE -- this is where we start firing from
                            IwVector3d vOffsetTest = vE - vTestPoint;

                            // Squared distances are compared, which gives the same order as true
                            // distances without a square root.
                            if (vOffsetTest.LengthSquared() < dMinDist)
                            {
                                pCloseEdge = pE;
                                vClosest = vOffsetTest;
                                dMinDist = vOffsetTest.LengthSquared();
                            }
                        }
                    }
                }

                vClosest.Unitize();

                // Now fire against the closest edge
                bool isEditingEnabled = this.EditingEnabled;
                // Editing is turned off while rays are fired and turned back on in the finally
                // block, even when every ray fails.
                this.EditingEnabled = false;
                try
                {
                    IwPointClass eFireClass = default(IwPointClass);
                    IwRegion pVoidRegion = null;

                    try
                    {
                        pOptShellToTest.RayFire(vTestPoint, vClosest, out pVoidRegion, ref eFireClass);
                    }
                    catch
                    {
                        // If firing along the closest direction throws, retry toward the edge's
                        // 0.789 point, then from past the min corner toward its 0.189 point.
                        IwEdge pReTest = pCloseEdge;
                        IwAssert.NotNull(pReTest);

                        IwVector3d vReT = default(IwVector3d);
                        pReTest.Curve.EvaluatePoint(pReTest.Interval.Evaluate(0.789), out vReT);

                        IwVector3d vDirection = vReT - vTestPoint;

                        // Try another sample
                        try
                        {
                            pOptShellToTest.RayFire(vTestPoint, vDirection, out pVoidRegion, ref eFireClass);
                        }
                        catch
                        {
                            pReTest.Curve.EvaluatePoint(pReTest.Interval.Evaluate(0.189), out vReT);

                            vTestPoint = exModelExtent.Min - 0.5 * (exModelExtent.Max - exModelExtent.Min);

                            vDirection = vReT - vTestPoint;

                            try
                            {
                                pOptShellToTest.RayFire(vTestPoint, vDirection, out pVoidRegion, ref eFireClass);
                            }
                            catch
                            {
                                // This really should not happen...
                                IwAssert.Fails();
                            }
                        }
                    }

                    // If the ray found a region other than the current infinite one, the two swap:
                    // the old one takes the found region's void flag and the found region becomes
                    // the void infinite region.
                    if (pVoidRegion != null && pVoidRegion != m_pInfiniteRegion)
                    {
                        // We have inverted it ...
                        m_pInfiniteRegion.IsVoidRegion = pVoidRegion.IsVoidRegion;
                        m_pInfiniteRegion = pVoidRegion;
                        m_pInfiniteRegion.IsVoidRegion = true;
                    }
                }
                finally
                {
                    this.EditingEnabled = isEditingEnabled;
                }
            } // end testing one shell
            else
            {
                // Must mean we are looking at all of the shells...
                IwTArray<IwEdge> arrpEdges = new IwTArray<IwEdge>();
                GetEdges(arrpEdges);

                // Firing needs at least one edge, both to aim the ray and for the retries that use
                // edge 0.
                if (arrpEdges.Size == 0)
                {
                    // no edges
                    IwAssert.Fails();
                }

                IwVector3d vClosest = new IwVector3d(1, 1, 1);
                double dMinDist = 1.7976931348623158e+307;
                foreach (IwEdge pE in arrpEdges)
                {
                    IwVector3d vE = default(IwVector3d);

                    // Sample the edge in several spots
                    for (int i = 0; i < 5; i++)
                    {
                        pE.Curve.EvaluatePoint(pE.Interval.Evaluate(po5Intermediates[i]), out vE);

                        // Set up the offset to vE -- this is where we start firing from
                        IwVector3d vOffsetTest = vE - vTestPoint;

                        if (vOffsetTest.LengthSquared() < dMinDist)
                        {
                            vClosest = vOffsetTest;
                            dMinDist = vOffsetTest.LengthSquared();
                        }
                    }
                }

                vClosest.Unitize();

                // Now fire against the closest sample
                bool isEditingEnabled = this.EditingEnabled;
                this.EditingEnabled = false;
                try
                {
                    IwPointClass eFireClass = default(IwPointClass);
                    IwRegion pVoidRegion;

                    try
                    {
                        RayFire(vTestPoint, vClosest, out pVoidRegion, ref eFireClass);
                    }
                    catch
                    {
                        IwEdge pReTest = arrpEdges[0];
                        IwVector3d vReT = default(IwVector3d);
                        pReTest.Curve.EvaluatePoint(pReTest.Interval.Evaluate(0.789), out vReT);

                        IwVector3d vDirection = vReT - vTestPoint;

                        // Try another sample
                        try
                        {
                            RayFire(vTestPoint, vDirection, out pVoidRegion, ref eFireClass);
                        }
                        catch
                        {
                            pReTest.Curve.EvaluatePoint(pReTest.Interval.Evaluate(0.189), out vReT);

                            vTestPoint = exModelExtent.Min - 0.5 * (exModelExtent.Max - exModelExtent.Min);

                            vDirection = vReT - vTestPoint;

                            // The last retry has no catch, so a failure here propagates to the
                            // caller after editing is restored.
                            RayFire(vTestPoint, vDirection, out pVoidRegion, ref eFireClass);
                        }
                    }

                    if (pVoidRegion != null && pVoidRegion != m_pInfiniteRegion)
                    {
                        // We have inverted it ...
                        m_pInfiniteRegion.IsVoidRegion = pVoidRegion.IsVoidRegion;
                        m_pInfiniteRegion = pVoidRegion;
                        m_pInfiniteRegion.IsVoidRegion = true;
                    }
                }
                finally
                {
                    this.EditingEnabled = isEditingEnabled;
                }
            }
        }
    }
}
