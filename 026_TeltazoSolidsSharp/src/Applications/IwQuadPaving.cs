/*
 * Repairs a quad brep against a reference mesh by cutting out bad faces and refilling the holes
 * with quad paving projected onto the mesh. Bad faces are those with bridge edges that span a
 * concavity of the mesh, faces facing away from the mesh, and faces whose neighbours' removal
 * would leave awkward boundaries. FixConcaveAreasWithQuadPaving drives a run.
 * RemoveBridgeAndOtherBadFaces collects the faces through FindBridgeAndOtherBadFaces and the Add
 * passes, keeps a copy of them split into shells, and deletes them. FillLaminaHoles then caps each
 * hole and paves the caps on separate breps through FillLaminaFaces and QuadFillFacesWithPaving,
 * splicing successes into m_quadWrapBrep and copying original faces back where paving fails. Face
 * MaterialID and vertex UserIndex1 on m_quadWrapBrep are overwritten along the way.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Holds the brep under repair and its reference mesh for one run. Instance methods read and
    /// edit m_quadWrapBrep directly, while the two QuadFill methods are static and take the brep
    /// and mesh as arguments.
    /// </summary>
    public class IwQuadPaving
    {
        /// <summary>
        /// The brep being repaired; faces are deleted from it and paved faces copied into it, so
        /// the caller's brep carries the result.
        /// </summary>
        internal IwPolyBrep m_quadWrapBrep;
        /// <summary>
        /// Reference mesh that brep vertices are projected onto and that paving follows.
        /// </summary>
        internal IwMesh m_mesh;
        /// <summary>
        /// Size estimate set by the constructor; only FindVerySmallFaces reads it.
        /// </summary>
        internal double m_edgeSize;
        /// <summary>
        /// Fixed at 2.0 by the constructor and passed through QuadFillFacesWithPaving to the
        /// smoothing step.
        /// </summary>
        internal double m_maxProjectionScale;
        /// <summary>
        /// When false, the run only removes bad faces and leaves the resulting holes open.
        /// </summary>
        private bool m_fillHoles;

        /// <summary>
        /// IwQuadPaving -- Magic numbers/things
        /// 
        /// m_edgeSize = 1.75*(average edge length of the brep) -- an estimate of the edge size absent any other information
        /// MaxProjectionScale = 2.0
        /// 
        /// </summary>
        /// <param name="brepToFix"></param>
        /// <param name="referenceMesh"></param>
        /// <param name="fillHoles"></param>
        internal IwQuadPaving(IwPolyBrep brepToFix, IwMesh referenceMesh, bool fillHoles)
        {  
            IwTArray<IwPolyEdge> edges=brepToFix.GetPolyEdges();
            double edgeSum=0.0;
            foreach(IwPolyEdge e in edges)
            {
                edgeSum+=e.Length();
            }

            // Example: three edges of length 1, 2 and 3 give averageSize 2.0 and m_edgeSize 3.5.
            // With no edges the quotient is 0.0/0, which makes m_edgeSize NaN.
            double averageSize=edgeSum/edges.Size;
            m_edgeSize =averageSize*1.75;
            m_maxProjectionScale=2.0;
            m_quadWrapBrep=brepToFix;
            m_mesh=referenceMesh;
             m_fillHoles=fillHoles;
        }

        /// <summary>
        /// Runs the whole repair: reset materials, cut bad faces out, optionally refill the holes,
        /// then clear degenerate faces and collapsed edges. It returns Success on every path, so a
        /// failed fill is not visible in the status; FillLaminaHoles reports its counts through
        /// IwAssert.Message instead.
        /// </summary>
        internal IwStatus FixConcaveAreasWithQuadPaving(IwProgressTracker progress)
        {
            foreach(IwPolyFace f in m_quadWrapBrep.GetPolyFaces())
            {
                // Every face starts at material 0. QuadFillFacesWithPaving later takes the
                // material handed to smoothing from fill faces and their neighbours.
                f.MaterialID=0;
            }
            double fixForFacesTwoTimesNominalToRemove=0.75;
            IwPolyBrep removeBrep;
            IwRelation<IwPolyEdge,IwPolyEdge> laminaConnections;  // Faces in the original brep to be
                // removed and that are connected to laminas in the paving brep.

            RemoveBridgeAndOtherBadFaces(fixForFacesTwoTimesNominalToRemove, out removeBrep,out laminaConnections);

            // removeBrep holds the deleted faces grouped into shells; FillLaminaHoles uses it both
            // to locate holes and to copy originals back where paving fails.
            if(m_fillHoles)
            {
                FillLaminaHoles(removeBrep, laminaConnections);
            }

            // Runs after any filling, so faces and edges left degenerate by splicing and sewing
            // are cleared; it also runs when no holes were filled.
            m_quadWrapBrep.RemoveDegenerateFaces(360.0);
            m_quadWrapBrep.RemoveCollapsedEdges();


            return(IwStatus.Success);
        }

        /// <summary>
        /// Works in three phases. Per removed shell, each open loop left in m_quadWrapBrep is
        /// capped with one polygon face. Next, each shell's caps are paved on copies through
        /// FillLaminaFaces. Finally, overlapping growing-boundary results are re-paved together,
        /// and every outcome is either spliced into m_quadWrapBrep or rolled back to the shell's
        /// original faces.
        /// </summary>
        internal void FillLaminaHoles(IwPolyBrep removeBrep,  IwRelation<IwPolyEdge, IwPolyEdge> laminaConnections)
        {
            // Get the laminas in the paving Brep.
            IwTArray<IwPolyEdge> laminas=new IwTArray<IwPolyEdge>();
            // Gathered after the bad faces were deleted, so the list holds the rims of the new
            // holes as well as any boundary the brep already had.
            m_quadWrapBrep.GetLaminaEdges(laminas);

            int failedCount=0;
            int successCount=0;
            int growingBoundaryCount=0;
            IwTArray<IwPolyFace> tempLaminaFaces=new IwTArray<IwPolyFace>();

            // Marks every edge of a loop already handled, so a hole reached from several removed
            // faces or edges is capped once.
            HashSet<IwPolyEdge> doneLaminaEdges=new HashSet<IwPolyEdge>();
            IwTArray<IwPolyShell> removeShells=new IwTArray<IwPolyShell>();
            removeBrep.GetPolyShells(removeShells);
            IwTArray<IwPolyShell> laminaFacesOrigFaces=new IwTArray<IwPolyShell>();
            IwTArray<IwTArray<IwPolyFace>> laminaFacesFinal= new IwTArray<IwTArray<IwPolyFace>>();  // These are the faces that pave a particular lamina hole/loop
            IwTArray<IwTArray<IwPolyEdge>> laminaLoopsFinal= new IwTArray<IwTArray<IwPolyEdge>>();    // Laminas corresponding to the faces in laminaFacesFinal.
            // The three per-shell arrays share the shell index i; entries stay null for shells
            // whose holes produced no single-face cap.
            laminaFacesFinal.SetSize(removeShells.Size);
            laminaLoopsFinal.SetSize(removeShells.Size);
            laminaFacesOrigFaces.SetSize(removeShells.Size);

            IwTArray<IwPolyFace> tempShellFaces=new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> shellLaminaEdges=new IwTArray<IwPolyEdge>();
            for (int i=0; i < removeShells.Size; i++)
            {
                IwPolyShell removeShell=removeShells[i];
                removeShell.GetPolyFaces(tempShellFaces);
                
                foreach(IwPolyFace f in tempShellFaces)
                {
                    // Only open edges of the removed copy matter here; laminaConnections links
                    // them to the neighbouring edge left in m_quadWrapBrep, which was opened when
                    // the faces were deleted.
                    f.GetPolyEdges(shellLaminaEdges);

                    foreach(IwPolyEdge testLaminaEdge in shellLaminaEdges)
                    {
                        if(testLaminaEdge.IsLamina()==false)
                        {
                            continue;
                        }

                        // Edges that were already open in m_quadWrapBrep before removal were never
                        // related, and partners that are no longer open are skipped too.
                        IwPolyEdge removedLaminaEdge=laminaConnections.GetSecond(testLaminaEdge);
                        if(removedLaminaEdge==null || removedLaminaEdge.IsLamina()==false)
                        {
                            continue; // Lamina edge was deleted
                        }
                        if(doneLaminaEdges.Contains(removedLaminaEdge))  // The lamina has already been done.
                        {
                            continue; 
                        }
                        IwTArray<IwPolyEdge> currentLamina=new IwTArray<IwPolyEdge>();
                        bool found=IwPolyBrep.FindLaminaLoop(laminas, removedLaminaEdge, currentLamina, true);  // Gets CCW ordered
                        if(found==false)
                        {
                            continue; // Couldn't find the corresponding lamina in the paving brep.
                        }
                        // All loop edges are marked before filling, so the rest of the same loop
                        // is skipped even if the fill below yields no usable cap.
                        foreach(IwPolyEdge e in currentLamina)
                        {
                            doneLaminaEdges.Add(e);
                        }
                        
                        // Fill in the hole
                        m_quadWrapBrep.FillLaminaHole(currentLamina,tempLaminaFaces, false);
                        // Only a fill that produced exactly one face is queued for paving; other
                        // fill results are not queued.
                        if(tempLaminaFaces.Size==1)
                        {
                            IwPolyFace p=tempLaminaFaces[0];
                            // The per-shell arrays are created on the first cap found for shell i,
                            // so one shell can collect caps from several holes.
                            if(laminaFacesFinal[i]==null)
                            {
                                laminaFacesFinal[i]=new IwTArray<IwPolyFace>();
                            }
                            if(laminaLoopsFinal[i]==null)
                            {
                                laminaLoopsFinal[i]=new IwTArray<IwPolyEdge>();
                            }

                            laminaFacesFinal[i].Add(p);
                            laminaLoopsFinal[i].Append(currentLamina);
                            // Remembers which removed shell the cap came from, so a failure can
                            // copy that shell's original faces back.
                            laminaFacesOrigFaces[i]=removeShell;
                        }                        
                    }
                }
            }

   
            
            IwTArray<IwPolyBrep> pavedBreps=new IwTArray<IwPolyBrep>();
            IwTArray<IwTArray<IwPolyFace>> origFacesAr=new IwTArray<IwTArray<IwPolyFace>>();
            int sizeN=removeShells.Size;
            
            IwTArray<IwPolyBrep> growingPavedBreps=new IwTArray<IwPolyBrep>();
            IwTArray<IwTArray<IwPolyEdge>> growingProblemLoops=new IwTArray<IwTArray<IwPolyEdge>>();    // The original boundary.
            IwTArray<IwTArray<IwPolyFace>> growingProblemFaces=new IwTArray<IwTArray<IwPolyFace>>();    // The faces that were paved.
            IwTArray<IwPolyShell> growingProblemShells=new IwTArray<IwPolyShell>();
            IwTArray<IwTArray<IwPolyEdge>> failedLoops=new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<IwTArray<IwPolyFace>> failedLoopsFaces=new IwTArray<IwTArray<IwPolyFace>>();
            IwTArray<IwPolyShell> failedLoopsShells=new IwTArray<IwPolyShell>();

            // Each shell's caps are paved as one group. FillLaminaFaces files the outcome into the
            // paved, failed or growing lists, and within each family the entries at one index
            // belong together.
            for (int i=0; i < sizeN; i++)
            {
                IwTArray<IwPolyFace> paveFaces=laminaFacesFinal[i];
                if(laminaFacesFinal[i]==null)
                {
                    continue;
                }

                FillLaminaFaces( i,paveFaces, ref successCount, ref failedCount,
                                laminaFacesOrigFaces, laminaLoopsFinal,
                                pavedBreps, origFacesAr,failedLoopsFaces, failedLoops, failedLoopsShells,

                                ref growingBoundaryCount, growingPavedBreps, 
                                growingProblemLoops, growingProblemFaces, growingProblemShells);
                    
            }

            
            // Look to see any problems with crossing over paving breps.
            if(growingProblemLoops.Size>1)
            {
                // Growing-boundary results from different shells may overlap. Each pass gathers
                // every remaining pair whose bounding boxes intersect and re-paves all their faces
                // in one call with input edges left free. A successful merge retires those results
                // and runs another pass; a failed merge leaves repeat true, ending the loop and
                // leaving the rest for rollback.
                bool repeat=false;
                while (repeat==false)
                {
                    // Stays true, ending the loop, unless a merge below succeeds.
                    repeat=true;
                    IwTArray<IwPolyFace> boundaryFaces=new IwTArray<IwPolyFace>();
                    IwTArray<int> ind=new IwTArray<int>();
                    // Only pairs i<j are visited, and results nulled by an earlier merge are
                    // skipped.
                    for (int i=0; i < growingPavedBreps.Size-1; i++)
                    {
                        IwPolyBrep brep=growingPavedBreps[i];
                        IwPolyBrep brepTwo;
                        if(brep==null)
                            continue;
                        
                        IwExtent3d brebExtent=new IwExtent3d();
                        brep.CalculateBoundingBox(ref brebExtent);  // Now in world coords.

                        for(int j=i+1; j < growingPavedBreps.Size; j++)
                        {
                            brepTwo=growingPavedBreps[j];
                            if(brepTwo==null)
                                continue;
                            IwExtent3d breb2Extent=new IwExtent3d();
                            brepTwo.CalculateBoundingBox(ref breb2Extent);  // Now in world coords.
                            // A result overlapping several others contributes its faces once per
                            // pair, while ind holds each index only once.
                            if(!brebExtent.AreDisjoint(breb2Extent))
                            {
                                boundaryFaces.Append(growingProblemFaces[i]);
                                boundaryFaces.Append(growingProblemFaces[j]);
                                ind.AddUnique(i);
                                ind.AddUnique(j);
                            }
                        }
                    }

                    // With no overlapping pair the list stays empty and the loop ends.
                    if(boundaryFaces.Size>1)
                    {
                        bool problemFound;
                        bool growingBoundaryProblem;
                        IwPolyBrep resultBrep;
                        IwTArray<IwPolyFace> origPavedFaces;
                        QuadFillFacesWithPaving(m_quadWrapBrep, m_mesh,  0, m_maxProjectionScale,
                                    boundaryFaces, false, false ,out problemFound, out growingBoundaryProblem,
                                    out resultBrep, out origPavedFaces);

                        if(problemFound==false && growingBoundaryProblem==false)
                        {
                            // Forces another pass so other overlapping results can still be
                            // merged.
                            repeat = false;
                            foreach (int jj in ind)
                            {
                                // Nulled entries are skipped by later passes and by the rollback
                                // loop below, since their faces are now replaced through the
                                // merged result.
                                growingPavedBreps[jj].Dispose();
                                growingPavedBreps[jj]=null;
                            }
                            successCount++;
                            lock(pavedBreps)
                            {
                                pavedBreps.Add(resultBrep);
                                origFacesAr.Add(origPavedFaces);
                            }
                            
                        }
                        else
                        {
                            // The merged attempt is dropped; the individual growing results stay
                            // and are rolled back below.
                            resultBrep.Dispose();
                            
                            continue;
                        }
                    }
                }
            }


            // Failed areas: the filled faces are deleted and the shell's original faces are copied
            // back from removeBrep, once per shell.
            HashSet<IwPolyShell> restoredShells=new HashSet<IwPolyShell>();
            // restoredShells is shared with the growing-result loop below, so a shell that appears
            // in both lists is copied back only once.
            for (int jj=0; jj < failedLoopsFaces.Size; jj++)
            {
                IwTArray<IwPolyFace> faceToDelete=failedLoopsFaces[jj];
                m_quadWrapBrep.DeletePolyFaces(faceToDelete,false,true,true);
                if(!restoredShells.Add(failedLoopsShells[jj]))
                    continue;
                IwTArray<IwPolyFace> facesOriginFaces=new IwTArray<IwPolyFace>();
                failedLoopsShells[jj].GetPolyFaces(facesOriginFaces);
                m_quadWrapBrep.CopyFacesFrom(removeBrep, facesOriginFaces,false,false);
            }

            // growingPavedBreps and growingProblemFaces are appended in step by FillLaminaFaces,
            // so jj addresses the same result in both.
            for(int jj=0; jj < growingProblemFaces.Size; jj++)
            {
                IwPolyBrep brep=growingPavedBreps[jj];
                if(brep==null)
                    continue;
                brep.Dispose();
                IwTArray<IwPolyFace> faceToDelete=growingProblemFaces[jj];
                m_quadWrapBrep.DeletePolyFaces(faceToDelete,false,true,true);
                if(!restoredShells.Add(growingProblemShells[jj]))
                    continue;
                IwTArray<IwPolyFace> faces=new IwTArray<IwPolyFace>();
                growingProblemShells[jj].GetPolyFaces(faces);
                m_quadWrapBrep.CopyFacesFrom(removeBrep, faces,false,false);
            }

            // origFacesAr[jj] holds the caps plus the neighbouring faces copied for smoothing, and
            // the paving brep holds smoothed versions of all of them, so the whole region is
            // replaced.
            for(int jj=0; jj < pavedBreps.Size; jj++)
            {
                IwPolyBrep brep=pavedBreps[jj];
                m_quadWrapBrep.DeletePolyFaces(origFacesAr[jj],false,true,true);                              
                IwTArray<IwPolyFace> newPaveFaces=brep.GetPolyFaces();
                m_quadWrapBrep.CopyFacesFrom(brep, newPaveFaces,false,false);
                brep.Dispose();
            }

            // Sewing joins the spliced faces to their neighbours in m_quadWrapBrep at the brep's
            // tolerance.
            m_quadWrapBrep.Sew(m_quadWrapBrep.Tolerance, true, false, false, out var nOpenAfter, out var nTopolErrors, false, false);

            StringBuilder sb=new StringBuilder();
            // Successes include merged results; failures and growing issues count either whole
            // shell groups or single caps retried alone.
            sb.AppendFormat("FillLaminaHoles -- Failed = {0},  Success = {1}, Growing Issues = {2}", failedCount, successCount, growingBoundaryCount);
            IwAssert.Message(sb.ToString());
        }


        /// <summary>
        /// Paves facesToFill on a copy and, only when paving reports no problem, replaces them in
        /// polyBrep and sews. Unlike QuadFillFacesWithPaving it splices the result itself, drops
        /// the neighbouring faces copied for context, and does no smoothing. On an empty input or
        /// any failure, polyBrep is left as it was and success is false.
        /// </summary>
        internal static void QuadFillLaminaWithPaving(IwPolyBrep polyBrep, IwMesh mesh, int numberRings, double maxProjectionScale,
                      IwTArray<IwPolyFace> facesToFill, bool freezeAllInputEdges, bool triangluate5Sided, out bool success)
        {
            success=false;
            if(facesToFill.Size==0)
            {
                return;
            }
            IwVector3d closestTestPoint;
            IwVector3d closestNormal;
            mesh.CanGetClosestPointOnMeshWithRadius(IwVector3d.Zero, 10.0, 1.0e-12, out closestTestPoint, out closestNormal);

            IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();
            int numberEdges=0;
            double averageEdgeLength=0.0;
            IwTArray<double> lengths=new IwTArray<double>();
            // Edges are counted once per face, so an edge shared by two fill faces weighs twice.
            // Example: two quads with all edges of length 1 give 8 samples, an average of 1.0 and
            // a paving target of 1.2.
            foreach (IwPolyFace f in facesToFill)
            {
                f.GetPolyEdges(edges);
                foreach (IwPolyEdge e in edges)
                {
                    double length=e.Length();
                    averageEdgeLength+=length;
                    lengths.Add(length);
                    numberEdges++;
                }
            }
            averageEdgeLength=averageEdgeLength/numberEdges;

            IwTArray<IwPolyFace> origFaces=new IwTArray<IwPolyFace>();
            // origFaces is filled through this wrapper; AddUnique keeps a face reached both as a
            // fill face and as a neighbour from being copied twice.
            IwHashArray<IwPolyFace> origFacesHashed=new IwHashArray<IwPolyFace>(origFaces,20);

            foreach(IwPolyFace f in facesToFill)
            {
                origFacesHashed.AddUnique(f);
                // We also want to extend by one face to support smoothing at the edges.
                IwTArray<IwPolyFace> adjacentFaces=new IwTArray<IwPolyFace>();
                f.GetAdjacentPolyFaces(true, 0.0, adjacentFaces);  // Get them all (closed or not).
                foreach(IwPolyFace g in adjacentFaces)
                {
                    origFacesHashed.AddUnique(g);
                }
            }

            IwPolyBrep pavingBrep= new IwPolyBrep(polyBrep.Tolerance);
            Dictionary<Object,Object> origFacesToPavingFaces=new Dictionary<object, object>();
            // The dictionary maps each polyBrep face to its copy in pavingBrep and is how fill
            // faces and neighbours are found in the copy.
            pavingBrep.CopyFacesFrom(polyBrep, origFaces,true,true, null, origFacesToPavingFaces);

            // The extra faces that were only copied to support smoothing.
            IwTArray<IwPolyFace> extraPavingFaces=new IwTArray<IwPolyFace>();
            // Neighbour copies only give the paver context and are deleted again before splicing.
            foreach(IwPolyFace f in origFaces)
            {
                if(!facesToFill.DoesContainElement(f))
                {
                    IwPolyFace pavingFace=origFacesToPavingFaces[f] as IwPolyFace;
                    if(pavingFace!=null)
                    {
                        extraPavingFaces.Add(pavingFace);
                    }
                }
            }

            IwExtent3d extentOfNewPavingBrep=new IwExtent3d();
            pavingBrep.CalculateBoundingBox(ref extentOfNewPavingBrep);
            extentOfNewPavingBrep.ExpandRelative(0.2);

            IwTArray<IwPolyFace> pavingFaces=new IwTArray<IwPolyFace>();
            foreach (IwPolyFace f in  facesToFill)
            {
                pavingFaces.Add(origFacesToPavingFaces[f] as IwPolyFace);
            }

            IwTArray<IwPolyEdge> newEdges=new IwTArray<IwPolyEdge>();
            foreach(IwPolyFace face in pavingFaces)
            {   
                face.GetPolyEdges(newEdges);
                foreach (IwPolyEdge e in newEdges)
                {
                    // Edges tagged as SubD creases with weight above 99 are frozen along with
                    // their end vertices so paving keeps them. Only edges of fill faces are
                    // checked.
                    if(ExtensionMethodsForSubDModeling.IsSubDCrease(e,out double weight) && weight>99.0)
                    {
                        e.IsFrozen=true;
                        e.StartVertex.IsFrozen=true;
                        e.EndVertex.IsFrozen=true;
                    }
                }
            }

            // Freezes every edge and vertex of the copy, neighbours included.
            if(freezeAllInputEdges)
            {
                foreach(IwPolyEdge e in pavingBrep.GetPolyEdges())
                {
                    e.IsFrozen=true;
                    e.StartVertex.IsFrozen=true;
                    e.EndVertex.IsFrozen=true;
                }
            }
            // When the counter yields 0, the paving input is drawn.
            new IwDebugCounter("PaveFacesOnMeshWithQuads", out int testNumber);
            if (testNumber == 0)
            {
                Gfx.Erase();
                pavingBrep.Draw();
                Gfx.Show(false);
            }

            bool problemFound;
            bool growingBoundaryProblem;
            try
            {
                // The target edge length is 1.2 times the measured average. A nonzero result, an
                // exception, or either problem flag below counts as failure.
                var result = (new IwQuadTessOnSculptedMesh(mesh, numberRings, averageEdgeLength * 1.2, 180.0) { Triangulate5Sided = triangluate5Sided }).PaveFacesOnMeshWithQuads(pavingBrep, out problemFound, out growingBoundaryProblem);
                if (result != 0)
                {
                    success = false;
                    return;
                }
            }
            catch
            {
                success=false;
                return;
            }

            if(problemFound==true || growingBoundaryProblem==true)
            {  
                success=false;
                return;
            }

            // The neighbour copies go first so only the paved fill region is copied back.
            pavingBrep.DeletePolyFaces(extraPavingFaces,false,true,true);

            // Originals are deleted before copying so the new faces take their place; Sew then
            // joins them at polyBrep's tolerance.
            polyBrep.DeletePolyFaces(facesToFill,false,true,true);
            polyBrep.CopyFacesFrom(pavingBrep, pavingBrep.GetPolyFaces(),false,false);

            polyBrep.Sew(polyBrep.Tolerance, true, false, true, out var nOpenAfterTWO, out var nTopolErrorsTWO, false, false);
            success=true;
        }


        /// <summary>
        /// Paves facesToFill plus their neighbours on a new brep, returned through pavingBrep, with
        /// origFaces listing the polyBrep faces it stands for. polyBrep is not changed, so callers
        /// delete origFaces and copy the result in. pavingBrep is null only when no fill face has
        /// more than four edges. After a paving failure it is an empty or trimmed brep with
        /// problemFound set, and the caller still disposes it.
        /// </summary>
        public static void QuadFillFacesWithPaving(IwPolyBrep polyBrep, IwMesh mesh, int numberRings, double maxProjectionScale,
                                            IwTArray<IwPolyFace> facesToFill, bool freezeAllInputEdges, bool triangulate5Sided ,
                                            out bool problemFound, out bool growingBoundaryProblem,
                                            out IwPolyBrep pavingBrep, out IwTArray<IwPolyFace> origFaces, bool skipSmoothing=false,
                                            bool skipGettingExtraFaces=false)
        {

            problemFound=false;
            growingBoundaryProblem=false;
            pavingBrep=null;
            origFaces=new IwTArray<IwPolyFace>();
            IwVector3d closestTestPoint;
            IwVector3d closestNormal;

            IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();
            int numberEdges=0;
            double averageEdgeLength=0.0;
            // The material starts as that of the first fill face, so facesToFill must hold at
            // least one face.
            int faceMatId=facesToFill[0].MaterialID;
            IwTArray<double> lengths=new IwTArray<double>();
            // Unlike QuadFillLaminaWithPaving, only faces with more than four edges are measured;
            // edges are still counted once per face.
            foreach (IwPolyFace f in facesToFill)
            {
                f.GetPolyEdges(edges);
                if(edges.Size<=4)
                {
                    continue;  // Only faces with more than four edges are measured.
                }
                foreach (IwPolyEdge e in edges)
                {
                    double length=e.Length();
                    averageEdgeLength+=length;
                    lengths.Add(length);
                    numberEdges++;
                }
            }
            // Every fill face has four or fewer edges, so nothing is paved and pavingBrep stays
            // null.
            if(numberEdges==0)
                return;

            IwHashArray<IwPolyFace> origFacesHashed=new IwHashArray<IwPolyFace>(origFaces,20);

            foreach(IwPolyFace f in facesToFill)
            {
                origFacesHashed.AddUnique(f);
                if(!skipGettingExtraFaces)
                {
                    // We also want to extend by one face to support smoothing at the edges.
                    IwTArray<IwPolyFace> adjacentFaces=new IwTArray<IwPolyFace>();
                    f.GetAdjacentPolyFaces(true, 0.0, adjacentFaces);  // Get them all (closed or not).
                    // faceMatId is overwritten for each fill face that has neighbours, ending as
                    // the material of the first neighbour of the last such face.
                    if(adjacentFaces.Size>0)
                    {
                        faceMatId=adjacentFaces[0].MaterialID;
                    }
                    foreach(IwPolyFace g in adjacentFaces)
                    {
                        origFacesHashed.AddUnique(g);
                    }
                }
            }

            pavingBrep= new IwPolyBrep(polyBrep.Tolerance);
            Dictionary<Object,Object> origFacesToPavingFaces=new Dictionary<object, object>();
            // Copies fill faces and neighbours together; the map then locates the fill faces in
            // the copy.
            pavingBrep.CopyFacesFrom(polyBrep, origFaces,true,true, null, origFacesToPavingFaces);

            IwExtent3d extentOfNewPavingBrep=new IwExtent3d();
            pavingBrep.CalculateBoundingBox(ref extentOfNewPavingBrep);
            extentOfNewPavingBrep.ExpandRelative(0.2);

            mesh.CanGetClosestPointOnMeshWithRadius(IwVector3d.Zero, 10.0, 1.0e-12, out closestTestPoint, out closestNormal);

            averageEdgeLength=averageEdgeLength/numberEdges;
            // Example: a measured average of 2.6 becomes 2.0 here, so the paver target is 2.4 and
            // smoothing receives 2.0.
            averageEdgeLength=averageEdgeLength/1.3;  // By definition at this point of the code averageEdgeLength>0.0
            IwTArray<IwPolyFace> pavingFaces=new IwTArray<IwPolyFace>();
            foreach (IwPolyFace f in  facesToFill)
            {
                pavingFaces.Add(origFacesToPavingFaces[f] as IwPolyFace);
            }

            IwTArray<IwPolyEdge> newEdges=new IwTArray<IwPolyEdge>();
            // As in QuadFillLaminaWithPaving, heavy SubD creases on fill faces are frozen.
            foreach(IwPolyFace face in pavingFaces)
            {   
                face.GetPolyEdges(newEdges);
                foreach (IwPolyEdge e in newEdges)
                {
                    if(ExtensionMethodsForSubDModeling.IsSubDCrease(e,out double weight) && weight>99.0)
                    {
                        e.IsFrozen=true;
                        e.StartVertex.IsFrozen=true;
                        e.EndVertex.IsFrozen=true;
                    }
                }
            }

            // FillLaminaHoles passes true on first attempts per shell or cap and false when
            // merging overlapping results.
            if(freezeAllInputEdges)
            {
                foreach(IwPolyEdge e in pavingBrep.GetPolyEdges())
                {
                    e.IsFrozen=true;
                    e.StartVertex.IsFrozen=true;
                    e.EndVertex.IsFrozen=true;
                }
            }
            

            try
            {
                var pavingResult = (new IwQuadTessOnSculptedMesh(mesh, numberRings, averageEdgeLength * 1.2, 180.0) { Triangulate5Sided = triangulate5Sided }).PaveFacesOnMeshWithQuads(pavingBrep, out problemFound, out growingBoundaryProblem);
                // The partial brep is replaced by an empty one of the same tolerance, so
                // pavingBrep is never handed back disposed. Dispose is wrapped so a throw there is
                // reported instead of escaping.
                if (pavingResult != 0)
                {
                    problemFound = true;
                    try
                    {
                        pavingBrep.Dispose();
                    }
                    catch
                    {
                        IwAssert.Message("Possible Corrupt PolyBrep found");
                    }
                    pavingBrep = new IwPolyBrep(polyBrep.Tolerance);
                }
                
            }
            catch
            {
                // Any exception from the paver is handled like a nonzero result.
                problemFound=true;
                try
                {
                    pavingBrep.Dispose();
                }
                catch
                {
                    IwAssert.Message("Possible Corrupt PolyBrep found");
                }
                pavingBrep = new IwPolyBrep(polyBrep.Tolerance);
            }

            // A growing-boundary result returns unsmoothed, still holding its faces, so
            // FillLaminaHoles can try merging it with overlapping results.
            if(growingBoundaryProblem==true)
            {  
                return;
            }
            // After a failure, faces with more than six edges are removed before smoothing;
            // problemFound stays set, so callers still treat the result as failed.
            if(problemFound==true)
            {
                IwTArray<IwPolyFace> pavingFaceArray= pavingBrep.GetPolyFaces();
                IwTArray<IwPolyFace> badPavingFaceArray=new IwTArray<IwPolyFace>();
                foreach(IwPolyFace p in pavingFaceArray)
                {
                    if(p.GetNumberOfPolyEdges()>6)
                    {
                        badPavingFaceArray.Add(p);
                    }
                }
                if(badPavingFaceArray.Size>0)
                {
                    pavingBrep.DeletePolyFaces(badPavingFaceArray,false,true, true);
                }
            }

            //  Get the smoothing done
            if (!skipSmoothing)
            {
                // Smoothing works on the paving brep only, using the reduced average edge length
                // and faceMatId.
                IwQuadWrapWithOccTree.PostProcessSmoothingAndCleanup(pavingBrep, mesh, maxProjectionScale, averageEdgeLength, faceMatId);
            }
        }


        /// <summary>
        /// Paves the caps of removed shell i and files the outcome. All caps are tried together
        /// first. If that fails and there are several, each cap is retried alone. Successes go to
        /// pavedBreps and origFacesAr, failures to the three failed lists, and growing-boundary
        /// results to the four growing lists; each family is appended together so one index
        /// addresses one outcome.
        /// </summary>
        protected void FillLaminaFaces(int i, IwTArray<IwPolyFace> paveFaces,
                                        ref int successCount, ref int failedCount,
                                        IwTArray<IwPolyShell> laminaFacesOrigFaces,
                                        IwTArray<IwTArray<IwPolyEdge>> laminaLoopsFinal,
                                        IwTArray<IwPolyBrep> pavedBreps,  
                                        IwTArray<IwTArray<IwPolyFace>> origFacesAr,
                                        IwTArray<IwTArray<IwPolyFace>> failedLoopsFaces,
                                        IwTArray<IwTArray<IwPolyEdge>> failedLoops,
                                        IwTArray<IwPolyShell> failedLoopsShells,
                                        ref int growingBoundaryCount, 
                                        IwTArray<IwPolyBrep> growingPavedBreps, 
                                        IwTArray<IwTArray<IwPolyEdge>> growingProblemLoops,
                                        IwTArray<IwTArray<IwPolyFace>> growingProblemFaces,
                                        IwTArray<IwPolyShell> growingProblemShells)
        {
            bool problemFound;
            bool growingBoundaryProblem;
            IwPolyBrep resultPavingBrep;
            IwTArray<IwPolyFace> origFaces;
            // Input edges are frozen on this attempt.
            QuadFillFacesWithPaving( m_quadWrapBrep, m_mesh,  0, m_maxProjectionScale,
                paveFaces, true, false ,out problemFound, out growingBoundaryProblem,
                out resultPavingBrep, out origFaces);
            if(resultPavingBrep==null)
            {
                return;  // No face has more than four edges, so nothing needs paving.
            }

            if(problemFound==false && growingBoundaryProblem==false)  // Everything good.
            {
                lock(this)
                {
                    successCount++;
                    lock(pavedBreps)
                    {
                        pavedBreps.Add(resultPavingBrep);
                        origFacesAr.Add(origFaces);
                    }
                }
                return;
            }
            else if(paveFaces.Size>1) 
            {
                // The failed group result is discarded before the per-cap retries.
                resultPavingBrep.Dispose();
                //  Try one face at a time
                for (int j=0; j < paveFaces.Size; j++)
                {
                    IwPolyFace p=paveFaces[j];
                    IwTArray<IwPolyFace> singleFaceArray=new IwTArray<IwPolyFace>();
                    singleFaceArray.Add(p);
                    QuadFillFacesWithPaving( m_quadWrapBrep, m_mesh,  0, m_maxProjectionScale,
                                    singleFaceArray, true, false ,out problemFound, out growingBoundaryProblem,
                                    out resultPavingBrep, out origFaces);
                    if(resultPavingBrep==null)
                    {
                        continue;  // The face has at most four edges, so nothing needs paving.
                    }
                    lock(this)
                    {
                        if(problemFound==false && growingBoundaryProblem==false)
                        {
                            successCount++;
                            lock(pavedBreps)
                            {
                                pavedBreps.Add(resultPavingBrep);
                                origFacesAr.Add(origFaces);
                            }
                            continue;
                        }
                        else if(problemFound==true)
                        {
                            // A cap with problemFound set is filed as failed even when
                            // growingBoundaryProblem is also set; its loop slot is null because
                            // single caps carry no recorded loop.
                            failedCount++;
                            failedLoopsFaces.Add(singleFaceArray);
                            failedLoops.Add(null);
                            failedLoopsShells.Add(laminaFacesOrigFaces[i]);
                            
                            resultPavingBrep.Dispose();
                            continue;
                        }
                        else if(growingBoundaryProblem==true)
                        {
                            // Growing results keep their paving brep, which the merge pass in
                            // FillLaminaHoles reads for bounding boxes and disposes on rollback.
                            growingBoundaryCount++;
                            growingProblemFaces.Add(singleFaceArray);
                            growingProblemLoops.Add(null);
                            growingPavedBreps.Add(resultPavingBrep);
                            // These are rejected faces, so put them in the list so that we can try to merge a
                            // couple of them that have a common boundary.
                            growingProblemShells.Add(laminaFacesOrigFaces[i]);
                        }
                    }
                }
                // Returns here, so the group-level filing below applies only to shells with a
                // single cap.
                return;
            }
            lock(this)
            {
                // For a single cap the flags are checked in the opposite order, so both flags set
                // files it as a growing problem.
                if(growingBoundaryProblem==true)
                {
                    growingBoundaryCount++;
                    lock(growingProblemLoops)
                    {
                        growingProblemLoops.Add(laminaLoopsFinal[i]);
                        growingProblemFaces.Add(paveFaces);
                        // The loop moves to the growing list and its slot in laminaLoopsFinal is
                        // cleared.
                        laminaLoopsFinal[i]=null;
                        growingPavedBreps.Add(resultPavingBrep);
                        // These are rejected faces, so put them in the list so that we can try to merge a
                        // couple of them that have a common boundary.
                        growingProblemShells.Add(laminaFacesOrigFaces[i]);
                    }
                }
                else if(problemFound==true)
                {
                    // Only the cap faces and the shell are kept for rollback; the failed brep is
                    // released.
                    resultPavingBrep.Dispose();
                    failedCount++;
                    failedLoops.Add(laminaLoopsFinal[i]);
                    failedLoopsFaces.Add(paveFaces);
                    failedLoopsShells.Add(laminaFacesOrigFaces[i]);
                }
                
            }        
        }        

        /// <summary>
        /// Deletes the bad faces from m_quadWrapBrep and returns a copy of them as
        /// removedFacesBrep, split into one shell per connected group. It also returns a one-to-one
        /// relation from open edges of that copy to the edge each one shared in m_quadWrapBrep.
        /// </summary>
        internal void RemoveBridgeAndOtherBadFaces(double removalFactor, out IwPolyBrep removedFacesBrep, out IwRelation<IwPolyEdge,IwPolyEdge> laminaConnections)
        {
            HashSet<IwPolyFace> facesToBeRemoved=new HashSet<IwPolyFace>();
            
            FindBridgeAndOtherBadFaces(removalFactor,0,facesToBeRemoved);
            laminaConnections=new IwRelation<IwPolyEdge, IwPolyEdge>(IwRelationCardinalityType.OneToOne);

            // Create a new brep that contains just the removed faces.

            IwTArray<IwPolyFace> listToBeRemoved=new IwTArray<IwPolyFace>();
            foreach (IwPolyFace f in facesToBeRemoved)
            {
                listToBeRemoved.Add(f);
            }
            removedFacesBrep=new IwPolyBrep(m_quadWrapBrep.Tolerance);
            Dictionary<Object,Object> orgPavingFacesToRemovePavingFaces=new Dictionary<Object,Object>();
            // The dictionary given in this position is looked up with edges of removedFacesBrep
            // and yields the matching edges of m_quadWrapBrep; a key missing from it would throw
            // from the Dictionary indexer.
            removedFacesBrep.CopyFacesFrom(m_quadWrapBrep, listToBeRemoved   ,false, false,orgPavingFacesToRemovePavingFaces);
            // Shells group connected removed faces; FillLaminaHoles handles holes and rollback per
            // shell.
            removedFacesBrep.CreateShellsFromConnectedFaceGroups();

            IwTArray<IwPolyEdge> removedBrepLaminaEdges=new IwTArray<IwPolyEdge>();
            removedFacesBrep.GetLaminaEdges(removedBrepLaminaEdges);
            foreach(IwPolyEdge removedBrepLaminaEdge in removedBrepLaminaEdges)
            {
                IwPolyEdge removedFacesBrepEdge=orgPavingFacesToRemovePavingFaces[removedBrepLaminaEdge] as IwPolyEdge;
                // Only edges that were shared in m_quadWrapBrep get a partner. Radial is read
                // before the deletion below, which leaves that partner edge open in
                // m_quadWrapBrep.
                if(removedFacesBrepEdge.IsManifold())
                {
                    IwPolyEdge otherEdge=removedFacesBrepEdge.Radial;
                    // Relate the removed face laminas to their manifold counterparts
                    // in the paving brep.
                    laminaConnections.RelatePair(removedBrepLaminaEdge, otherEdge);
                }
            }
            
            // Deletion comes last because the loop above still follows the original edges' Radial
            // links.
            m_quadWrapBrep.DeletePolyFaces(listToBeRemoved,false,true,true);
        }

        // Returns the faces to be removed in bridgeFaces.
        internal void FindBridgeAndOtherBadFaces(double bridgeRemovalFactor, int subdivisionLevel, HashSet<IwPolyFace> bridgeFaces)
        {
            // Go through every edge and see if its hollow.  If it is, check whether the
            // path on the mesh between its end points has a chordal height smaller than
            // 1.5 times the shortest nearby edge; if not, the edge is a bridge and its faces
            // are marked for removal.
            IwTArray<IwPolyEdge> edges=m_quadWrapBrep.GetPolyEdges();

            // Get Unique List of Edges
            HashSet<IwPolyEdge> doneEdges=new HashSet<IwPolyEdge>();
            // Each shared edge is tested once, since its Radial is marked done with it; wire edges
            // are skipped.
            IwTArray<IwPolyEdge> uniqueEdges=new IwTArray<IwPolyEdge>();
            foreach(IwPolyEdge w in edges)
            {
                if (doneEdges.Contains(w)==false)
                {
                    if(w.IsWire())
                    {
                        continue;
                    }
                    doneEdges.Add(w);
                    uniqueEdges.Add(w);
                    if (w.Radial!=null)
                    {
                        doneEdges.Add(w.Radial);
                    }
                }
            }
            foreach(IwPolyFace f in m_quadWrapBrep.GetPolyFaces())
            {
                f.GetNormal(true);
            }

            IwTArray<IwPolyVertex> allVerts=m_quadWrapBrep.GetPolyVertices();
            int count=0;
            foreach(IwPolyVertex allVert in allVerts)
            {
                // UserIndex1 numbers vertices 0..n-1 and is used as the slot in pntsOnMesh and
                // facesOnMesh; any earlier values are overwritten.
                allVert.UserIndex1=count;
                count++;
            }

            int cpuProcessorCount=System.Environment.ProcessorCount;
            int vertexCount=allVerts.Size;
            if (vertexCount==0)
            {
                return;
            }
            double tolerance=m_quadWrapBrep.Tolerance;
            m_mesh.ClosestPointFindFace(allVerts[0].Point, tolerance, null,
                                        out bool foundA,out IwVector3d closestA,out double distA,out int faceA);
            m_mesh.CreateEdgeTopology(); // Make sure the mesh is topologized before Parallel.For
                                        // to avoid the potential for a race.

            var partitionerCallSomething = Partitioner.Create(0, vertexCount, Math.Max(1, (vertexCount / cpuProcessorCount)));
            IwTArray<IwVector3d> pntsOnMesh=new IwTArray<IwVector3d>();
            IwTArray<int> facesOnMesh=new IwTArray<int>();
            pntsOnMesh.SetSize(vertexCount);
            facesOnMesh.SetSize(vertexCount);
            // Each vertex writes only its own slot, so the arrays need no lock. Example chunk
            // size: 1000 vertices on 8 processors give ranges of 125, while 5 vertices give a
            // quotient of 0, which is raised to 1.
            Parallel.ForEach(partitionerCallSomething,range=>
            {
                bool found;
                IwVector3d pntOnMesh;
                double triDistance;
                int faceMesh;
                for(int i=range.Item1; i < range.Item2; i++)
                {
                    m_mesh.ClosestPointFindFace(allVerts[i].Point, tolerance, null, out found,out pntOnMesh,out triDistance,out faceMesh);
                    if (found==false)
                    {
                        // A vertex with no projection is reported, and the outputs of that call
                        // are still stored in its slot.
                        IwAssert.Fails();
                    }
                    int ind=allVerts[i].UserIndex1;
                    pntsOnMesh[ind]=pntOnMesh;
                    facesOnMesh[ind]=faceMesh;
                }
            });

            int sizeN=uniqueEdges.Size;
            var partitionerAgain = Partitioner.Create(0, sizeN, Math.Max(1, (sizeN / cpuProcessorCount)));
            HashSet<IwPolyEdge> bridgeEdges=new HashSet<IwPolyEdge>();
            Parallel.ForEach(partitionerAgain,range=>
                {
                    for(int ii=range.Item1; ii < range.Item2; ii++)
                    {
                        IwPolyEdge polyEdge=uniqueEdges[ii];
                        double edgeLength=polyEdge.Length();
                        double testEdgeLengthCW=polyEdge.CWPolyEdge.Length();
                        double testEdgeLengthCCW=polyEdge.CCWPolyEdge.Length();
                        // Shortest of the edge and its two neighbours in the same face. Example:
                        // lengths 1.0, 0.8 and 1.2 give 0.8, so the mesh path must stay under a
                        // chord height of 1.2.
                        double minEdgeLength=Math.Min(edgeLength, Math.Min(testEdgeLengthCW, testEdgeLengthCCW));
                        // Open edges keep 1.0 and go straight to the mesh-path test.
                        double dotProdAtHollow=1.0;
                        IwVector3d normAvg=polyEdge.PolyFace.GetNormal(true);
                        if (polyEdge.PolyFace!=null && polyEdge.Radial!=null && polyEdge.Radial.PolyFace!=null)
                        {
                            IwVector3d normTwo=polyEdge.Radial.PolyFace.GetNormal();
                            // A dot of zero or less means the faces turn by 90 degrees or more;
                            // such an edge skips the mesh test and is marked a bridge.
                            dotProdAtHollow=normAvg.Dot(normTwo);
                            normAvg+=normTwo;
                            normAvg.Unitize();
                        }
                        if (dotProdAtHollow>0.0)
                        {
                            IwVector3d dirA=polyEdge.CCWVector;
                            IwVector3d dirB=polyEdge.CWPolyEdge.CWVector;
                            // An edge with a degenerate direction on either side is skipped and
                            // never marked.
                            if(dirA.LengthSquared()<1.0e-24
                                || dirB.LengthSquared()<1.0e-24)
                            {
                                continue;
                            }

                            int startVertInd=polyEdge.StartVertex.UserIndex1;
                            int endVertInd=polyEdge.EndVertex.UserIndex1;
                            // The path runs between the projected end points using the averaged
                            // normal; if it fails in one direction the ends are swapped.
                            IwMeshPath  path=m_mesh.IntersectFaceToFace( facesOnMesh[startVertInd], facesOnMesh[endVertInd],
                                                        pntsOnMesh[startVertInd],pntsOnMesh[endVertInd],
                                                        normAvg,false);
                            if(path==null)
                            {
                                // try swapping the ordering
                                path=m_mesh.IntersectFaceToFace( facesOnMesh[endVertInd], facesOnMesh[startVertInd],
                                                            pntsOnMesh[endVertInd],pntsOnMesh[startVertInd],
                                                            normAvg,false);
                            }

                            // The edge is kept only when a path exists, its m_pathOutsideEnds flag
                            // is false and its chord height is below 1.5 times minEdgeLength; a
                            // missing path counts as a bridge.
                            if(path!=null && path.m_pathOutsideEnds==false)
                            {
                                if(path!=null
                                    &&path.m_chordHeight<(minEdgeLength*1.5))
                                {
                                    continue;
                                }
                            }
                        }

                        // Get to this point means we found a bridge
                        lock(bridgeEdges)
                        {
                            // Both sides of a shared edge are added, so faces on either side match
                            // in the face scan below.
                            bridgeEdges.Add(polyEdge);
                            if (polyEdge.Radial!=null)
                            {
                                bridgeEdges.Add(polyEdge.Radial);
                            }
                        }
                    }
                }
            );

            // Get the faces that need to be removed.
            IwTArray<IwPolyFace> tempPolyBrepFaces=m_quadWrapBrep.GetPolyFaces();
            
            IwTArray<IwPolyEdge> edArray=new IwTArray<IwPolyEdge>();
            // A face with at least one bridge edge is removed.
            foreach(IwPolyFace f in tempPolyBrepFaces)
            {
                f.GetPolyEdges(edArray);
                int badCount=0;
                foreach(IwPolyEdge t in edArray)
                {
                    if (bridgeEdges.Contains(t))
                    {
                        badCount++;
                    }
                }
                if (badCount>=1)
                {
                    bridgeFaces.Add(f);
                }
            }

            // Begin addition of "other bad faces."
            AddFacesThatThatWouldHaveThreeLaminas(bridgeFaces);

            // This code removes faces that are on the wrong side of a mesh
            AddFacesOnWrongSideOfMesh(bridgeFaces);

            AddFacesOfVerticesWithMoreThan2LaminaEdges(bridgeFaces);

            AddFacesBetweenTwoLaminas(bridgeFaces);
            // The three-lamina pass runs again because the passes since its first run can leave
            // more kept faces with three removed neighbours.
            AddFacesThatThatWouldHaveThreeLaminas(bridgeFaces);
        }

        /// <summary>
        /// Marks faces whose normal agrees with the nearest mesh face normal at no more than one
        /// vertex, but adds only those that touch another such face or lack a manifold neighbour on
        /// some edge.
        /// </summary>
        internal void AddFacesOnWrongSideOfMesh(HashSet<IwPolyFace> alreadyRemoveFaces)

        {
            IwTArray<IwPolyFace> allPolyFaces=m_quadWrapBrep.GetPolyFaces();
            IwTArray<IwPolyVertex> testVertices=m_quadWrapBrep.GetPolyVertices();
            int sizeN=testVertices.Size;
            Dictionary<IwPolyVertex, IwVector3d> meshNormals=new Dictionary<IwPolyVertex, IwVector3d>();
            int cpuProcessorCount=System.Environment.ProcessorCount;
            var partitionedSomething = Partitioner.Create(0, sizeN, Math.Max(1, (sizeN / cpuProcessorCount)));
            IwSolutionArray meshPointSolveAR=new IwSolutionArray(4);
            double tolerance=m_quadWrapBrep.Tolerance;
            // This is added here to initialze the bounding box tree
            IwMeshSolverBVH.MeshPointSolve(m_mesh,new IwVector3d(0.0,0.0,0.0)
                            ,IwSolverOperationType.Minimize
                            ,IwSolutionRequestedType.Single, tolerance,1.7976931348623158e+307, null, meshPointSolveAR);


            // Each worker uses its own solution array, so solves on different threads do not share
            // results; only the dictionary insert is locked.
            Parallel.ForEach(partitionedSomething, range =>
            {
                IwSolutionArray meshPointSolveAR=new IwSolutionArray(4);
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwPolyVertex polyVert=testVertices[i];
                    IwVector3d pointOnMesh=polyVert.Point;
                    double searchR=1.7976931348623158e+307;
                    IwMeshSolverBVH.MeshPointSolve(m_mesh,pointOnMesh
                            ,IwSolverOperationType.Minimize
                            ,IwSolutionRequestedType.Single, tolerance,searchR, null, meshPointSolveAR);
                    // A vertex gets a normal only when exactly one solution is returned.
                    if(meshPointSolveAR.Size==1)
                    {
                        IwSolution solution=meshPointSolveAR[0];
                        IwBVHObject bvhObject=solution.Objects[0] as IwBVHObject;
                        IwVector3d normalOnMesh=m_mesh.ComputeFaceNormal(bvhObject.m_meshFace);

                        lock(meshNormals)
                        {
                            meshNormals.Add(polyVert, normalOnMesh);
                        }
                    }
                }
            }
            );

            // A face whose normal agrees with the mesh normal at no more than one of
            // its vertices is on the wrong side of the mesh.
            HashSet<IwPolyFace> wrongMeshFacesAr=new HashSet<IwPolyFace>();
            IwTArray<IwPolyVertex> meshVertices=new IwTArray<IwPolyVertex>();
            foreach(IwPolyFace face in allPolyFaces)
            {
                int agreeingMeshVertexCount=0;
                face.GetPolyVertices(meshVertices);
                IwVector3d testNormal=face.GetNormal(true);
                foreach(IwPolyVertex meshVertex in meshVertices)
                {
                    // Every vertex of every face must have received a normal above; the Dictionary
                    // indexer throws on a missing vertex.
                    IwVector3d meshNormal=meshNormals[meshVertex];
                    double dot=meshNormal.Dot(testNormal);
                    if(dot>0.0)
                    {
                        agreeingMeshVertexCount++;
                    }
                }

                // Example: a quad agreeing at one vertex, or at none, is wrong-side; agreeing at
                // two vertices it is kept.
                if (agreeingMeshVertexCount<=1)
                {
                    wrongMeshFacesAr.Add(face);
                }
            }

            IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();
            foreach(IwPolyFace face in wrongMeshFacesAr)
            {
                if(alreadyRemoveFaces.Contains(face)==false)
                {
                    face.GetPolyEdges(edges);
                    int numberNotAdjacent=0;
                    foreach(IwPolyEdge edge in edges)
                    {
                        IwPolyEdge other=edge.Radial;
                        if(other!=null && other.IsManifold())
                        {
                            IwPolyFace otherFace=other.PolyFace;
                            if(wrongMeshFacesAr.Contains(otherFace)==false)
                            {
                                numberNotAdjacent++;
                            }
                        }
                    }
                    // numberNotAdjacent counts edges whose manifold neighbour is not wrong-side.
                    // The face is added when some edge goes uncounted, because its neighbour is
                    // also wrong-side or it has no manifold neighbour. A wrong-side quad whose
                    // four manifold neighbours all agree gives 4, not below 4, so it stays.
                    if (numberNotAdjacent<edges.Size)
                    {
                        alreadyRemoveFaces.Add(face);
                    }
                }
            }
        }

        /// <summary>
        /// Adds kept faces with three or more manifold edges whose neighbour is already chosen,
        /// since removal would leave them with that many open edges. Whole passes repeat until one
        /// adds nothing, so additions cascade.
        /// </summary>
        internal void AddFacesThatThatWouldHaveThreeLaminas(HashSet<IwPolyFace> facesToBeRemoved)
        {
            // repeat never changes; the loop ends only through the break below.
            bool repeat=false;
            while (repeat==false)
            {
                bool done=true;
                IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();
                foreach (IwPolyFace u in m_quadWrapBrep.GetPolyFaces())
                {
                    if ( facesToBeRemoved.Contains(u)==false)
                    {
                        u.GetPolyEdges(edges);
                        int numBadEdges=0;
                        foreach(IwPolyEdge e in edges)
                        {
                            if (e.IsManifold())
                            {
                                IwPolyEdge other=e.Radial;
                                if(facesToBeRemoved.Contains(other.PolyFace))
                                {
                                    numBadEdges++;
                                }
                            }
                        }
                        if (numBadEdges>=3)
                        {
                            facesToBeRemoved.Add(u);
                            done=false;
                        }
                    }
                }
                if(done)
                {
                    break;
                }
            }
        }

        // Removes quads whose removed neighbours lie on two opposite edges.
        internal void AddFacesBetweenTwoLaminas(HashSet<IwPolyFace> facesToBeRemoved)
        {
            bool done=false;
            // Reused for each quad; entry i records whether edge i borders a chosen face.
            bool[] removedFaces=new bool[4];
            while (done==false)
            {
                bool noMatch=true;
                IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();
                foreach (IwPolyFace f in m_quadWrapBrep.GetPolyFaces())
                {
                    if ( facesToBeRemoved.Contains(f)==false)
                    {
                        f.GetPolyEdges(edges);
                        if(edges.Size==4)
                        {
                            int numBadEdges=0;
                            for (int i=0; i < 4; i++)
                            {
                                removedFaces[i]=false;
                                IwPolyEdge e=edges[i];
                                if (e.IsManifold())
                                {
                                    IwPolyEdge other=e.Radial;
                                    if(facesToBeRemoved.Contains(other.PolyFace))
                                    {
                                        removedFaces[i]=true;
                                        numBadEdges++;
                                    }
                                }
                            }
                            if (numBadEdges==2)
                            {
                                // With exactly two flags set, equal opposite pairs means the flags
                                // sit on edges 0 and 2 or on 1 and 3. Example:
                                // true,false,true,false adds the quad; true,true,false,false does
                                // not.
                                if (removedFaces[0]==removedFaces[2] && removedFaces[1]==removedFaces[3])
                                {
                                    facesToBeRemoved.Add(f);
                                    noMatch=false;
                                }
                            }

                        }
                    }
                }
                // Passes repeat until one adds nothing, since each addition can create new cases.
                if(noMatch)
                {
                    break;
                }
            }

        }

        /// <summary>
        /// For each vertex, counts starting manifold edges whose two faces differ in whether they
        /// are chosen; those edges would be open after removal. More than two at one vertex adds
        /// the faces of its starting edges, and passes repeat until none is added. Example: faces
        /// around a vertex alternating chosen, kept, chosen, kept give four such edges.
        /// </summary>
        internal void AddFacesOfVerticesWithMoreThan2LaminaEdges(HashSet<IwPolyFace> alreadyRemoveFaces)
        {
            bool done=false;
            while (done==false)
            {
                done=true;
                IwTArray<IwPolyVertex> listOfVerticesOnPavingBrep=m_quadWrapBrep.GetPolyVertices();
                IwTArray<IwPolyEdge> startingPolyEdges=new IwTArray<IwPolyEdge>();
                foreach (IwPolyVertex v in listOfVerticesOnPavingBrep)
                {
                    v.GetStartingPolyEdges(startingPolyEdges);
                    int numBadManifoldEdges=0;
                    foreach (IwPolyEdge e in startingPolyEdges)
                    {
                        if (e.IsManifold())
                        {
                            IwPolyEdge other=e.Radial;
                            if(alreadyRemoveFaces.Contains(e.PolyFace)!=
                                    alreadyRemoveFaces.Contains(other.PolyFace))
                            {
                                numBadManifoldEdges++;
                            }
                        }
                    }

                    if (numBadManifoldEdges>2)
                    {
                        foreach (IwPolyEdge w in startingPolyEdges)
                        {
                            // Faces are taken from every starting edge of the vertex, not only the
                            // edges that would be open.
                            if (w.PolyFace!=null && alreadyRemoveFaces.Contains(w.PolyFace)==false)
                            {
                                alreadyRemoveFaces.Add(w.PolyFace);
                                done=false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws every face whose average edge length is below a quarter of m_edgeSize halved level
        /// times; nothing is changed. Example: m_edgeSize 3.5 and level 1 give 1.75, so faces
        /// averaging under 0.4375 are drawn.
        /// </summary>
        internal void FindVerySmallFaces(int level)
        {
            IwTArray<IwPolyFace> polyFaces=new IwTArray<IwPolyFace>();
            m_quadWrapBrep.GetPolyFaces(polyFaces);
            IwTArray<IwPolyEdge> edges=new IwTArray<IwPolyEdge>();
            double avgEdgeTolerance=m_edgeSize;
            for (int i=0; i < level; i++)
            {
                avgEdgeTolerance=avgEdgeTolerance/2.0;
            }

            {
                int endAR=polyFaces.Size;
                for(int iAR=0; iAR < endAR; iAR++)
                {
                    
                    IwPolyFace testFace=polyFaces[iAR];
                    testFace.GetPolyEdges(edges);
                    double length=0.0;
                    foreach(IwPolyEdge e in edges)
                    {
                        length+=e.Length();
                    }
                    if (length/edges.Size<avgEdgeTolerance/4.0)
                    {
                        testFace.Draw();
                    }
                }
            }



        }

    }
}
