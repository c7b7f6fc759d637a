/*
 * Refines a quad mesh held in PolyBrep over a set number of extra levels, then offers checks and a
 * merge pass over it. RefineMeshToLevel smooths the vertices with Mesh and then runs once per
 * level. Each level separates near-zero edges, resets and sets FiniteState marks on edges,
 * vertices and faces, and grows the set of faces to split. It then splits quads along cut lines
 * and other faces through SubdivideFaceComplex, and smooths again. TestAccuracy and
 * TestMeshForIssues only draw or raise messages. SimplifyMesh groups faces by the parent of their
 * tree node in faceNodes and uses FindInteriorEdgesOfAdjFaces to decide which shared edges to
 * remove.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.EntityGeometry.Entity;
using Teltazo.SolidsSharp.EntityGeometry.Geometry;
using Teltazo.SolidsSharp.EntityGeometry.Topology;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static System.Math;

namespace Teltazo.SolidsApplications
{
    public partial class IwQuadWrapWithOccTree
    {  
      /// <summary>
      /// Mutates PolyBrep in place and reports progress through the tracker; after all levels it
      /// runs three cleanup passes and then returns.
      /// </summary>
      public IwStatus RefineMeshToLevel(IwProgressTracker progress)
      {
        // Progress for level n is 0.67 + n * 0.0211..., so level 3 reports about 0.7333.
        double percentage_completed = 0.67;
        double percentage_additional_per_level = 0.021111111111111105;

        // Created once and passed to the smoothing call here and to the one at the end of every
        // level.
        HashSet<IwPolyVertex> pverts = new HashSet<IwPolyVertex>();
        // Uses factor 1.0 before any level; the per-level call below uses 0.50.
        Mesh.PlanarDepthVertexSmoothing(PolyBrep, InitialSpanZ, InitialSpanZ, pverts, 1.0);


        // With ExtraSubdivisionLevels at zero or below, no level runs and only the final cleanup
        // touches the mesh.
        for (int subLevel = 1; subLevel <= ExtraSubdivisionLevels; subLevel++)
        {
          progress.UpdateCurrentTaskPercentage(percentage_completed + (subLevel * percentage_additional_per_level));
          

          // loop through faces and subdivide faces that have max subdivisions set to
          //  the current level of subdivision
          IwTArray<IwPolyFace> tempFaces = PolyBrep.GetPolyFaces();
          // Snapshot taken before this level changes the mesh; the parallel loops below index into
          // this fixed array.
          IwTArray<IwPolyEdge> tempEdges = PolyBrep.GetPolyEdges();

          foreach (IwPolyEdge pedge in tempEdges)
          {
            // A near-zero edge gets each endpoint moved halfway toward the mean far end of the
            // edges starting there. Example: if the start's edges end at (2,0,0) and (0,2,0), the
            // mean is (1,1,0) and a start at the origin moves to (0.5,0.5,0).
            if (pedge.Length() < 1e-12)
            {
              IwTArray<IwPolyEdge> pedges_start = new IwTArray<IwPolyEdge>();
              IwTArray<IwPolyEdge> pedges_end = new IwTArray<IwPolyEdge>();

              pedge.StartVertex.GetStartingPolyEdges(pedges_start);
              pedge.EndVertex.GetStartingPolyEdges(pedges_end);

              IwVector3d pointStart = IwVector3d.Zero;

              foreach (IwPolyEdge pe in pedges_start)
              {
                pointStart += pe.EndPoint;
              }

              pointStart /= pedges_start.Size;

              IwVector3d pointEnd = IwVector3d.Zero;

              foreach (IwPolyEdge pe in pedges_end)
              {
                pointEnd += pe.EndPoint;
              }

              pointEnd /= pedges_end.Size;

              pedge.StartVertex.Point = (pedge.StartPoint + pointStart) / 2.0;
              pedge.EndVertex.Point = (pedge.EndPoint + pointEnd) / 2.0;

              // Re-checked after the move; a still-tiny edge only raises a message and processing
              // goes on.
              if (pedge.Length() < 1e-12)
              {
                IwAssert.Message(@"edges are getting closer and closer, need to change algorithm");
              }

            }
          }


          HashSet<IwPolyFace> surroundingFaces = new HashSet<IwPolyFace>();
          double[] octValues = { 0.5 };

          // Keeps one edge per radial pair. If edge e is seen first, e goes into the list and both
          // e and its radial r go into the set, so r is skipped when reached. Wire edges never
          // enter.
          HashSet<IwPolyEdge> nonWireEdges = new HashSet<IwPolyEdge>();
          IwTArray<IwPolyEdge> tempTArrayOfEdges = new IwTArray<IwPolyEdge>();
          foreach (IwPolyEdge pe in tempEdges)
          {
            if (nonWireEdges.Contains(pe))
            {
              continue; // skip it we already have it
            }

            if (pe.IsWire())
            {
              continue;
            }

            bool ok = nonWireEdges.Add(pe);
            tempTArrayOfEdges.Add(pe);

            if (pe.Radial != null)
            {
              ok = nonWireEdges.Add(pe.Radial);
            }
          }

        // Each range holds count / processors items, at least one. For 10 edges on 4 processors
        // the size is 2, giving five ranges; for 3 edges on 8 processors 3/8 is 0, so Max makes it
        // 1.
        int n_processors = Environment.ProcessorCount;
        int totalTempEdges = tempEdges.Size;

        var rangePartitionTempEdges = Partitioner.Create(0, totalTempEdges, Math.Max(1, totalTempEdges / n_processors));

        Parallel.ForEach(rangePartitionTempEdges, range =>
        {
          for (int pdge = range.Item1; pdge < range.Item2; pdge++)
          {
            // Resets every edge to 0. Parallel.ForEach returns only when all ranges finish, so the
            // marking pass below sees the full reset. After it, only the one representative per
            // radial pair holds 1.
            tempEdges[pdge].FiniteState = 0;
          }
        });

        int totalTempTArrayOfEdges = tempTArrayOfEdges.Size;

        var rangePartitionTempTArrayOfEdges = Partitioner.Create(0, totalTempTArrayOfEdges, Math.Max(1, totalTempTArrayOfEdges / n_processors));

        Parallel.ForEach(rangePartitionTempTArrayOfEdges, range =>
        {
          for (int pdge = range.Item1; pdge < range.Item2; pdge++)
          {
            tempTArrayOfEdges[pdge].FiniteState = 1;
          }
        });

        IwTArray<IwPolyVertex> pVertices = PolyBrep.GetPolyVertices();

        var rangePartitionPVerts = Partitioner.Create(0, pVertices.Size, Math.Max(1, pVertices.Size / n_processors));

        Parallel.ForEach(rangePartitionPVerts, range =>
        {
          for (int vert = range.Item1; vert < range.Item2; vert++)
          {
            // Each vertex is reset to 0. A vertex of valence 4 marks its Polygon with 1, and
            // several vertices can write that same value to one face.
            pVertices[vert].FiniteState = 0;

            for(int loopAhelper = 0; loopAhelper < 3; ++loopAhelper)
            {
            
            if(pVertices[vert].ComputeValence() == 4)
            {
                pVertices[vert].Polygon.FiniteState = 1; //Mark faces around vertices of valence4 so that local smoothing does not use the wrong point
            }

            }

          }
        });

        int totalTempFaces = tempFaces.Size;

        var rangePartitionTempFaces = Partitioner.Create(0, tempFaces.Size, Math.Max(1, tempFaces.Size / n_processors));

        Parallel.ForEach(rangePartitionTempFaces, range =>
        {
          for (int pFace = range.Item1; pFace < range.Item2; pFace++)
          {

            // Faces are relinked with their neighbours in PolyBrep and reset to 0. Those whose
            // OctTreeFaceIndex is 0 are then marked 1.
            tempFaces[pFace].SetPreviousInPolyBrep();
            tempFaces[pFace].SetNextInPolyBrep();

            tempFaces[pFace].FiniteState = 0;

            for (int loop_sh = 0; loop_sh < 5; ++loop_sh)
            {
            if (tempFaces[pFace].OctTreeFaceIndex == 0)
            {
                tempFaces[pFace].FiniteState = 1; // mark octTreeFaceFIndex ==0 (ie faces that have not been fixed yet)
            }
            }
          }

        });

        // The growth pass is skipped only on the last level when there are more than 3 levels.
        // With 4 levels, levels 1 to 3 run it once and level 4 skips it; with 3 levels every level
        // runs it.
        int changeLoopSubD = (subLevel == ExtraSubdivisionLevels && ExtraSubdivisionLevels > 3) ? 0 : 1;

        for (int changeLoop = 0; changeLoop < changeLoopSubD; ++changeLoop)
          {
            IwTArray<IwPolyFace> newTempAdjacentFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> tempAdjacentFaces = new IwTArray<IwPolyFace>();

            foreach (IwPolyFace pface in surroundingFaces)
              {
              // Neighbours are gathered into a list first and split in the next loop.
              // AddSubdividedFace receives surroundingFaces, and changing that HashSet during this
              // foreach would throw.
              pface.GetAdjacentPolyFaces(true, 0.0, newTempAdjacentFaces, surroundingFaces);

              tempAdjacentFaces.Append(newTempAdjacentFaces);
              }

            foreach (IwPolyFace pface in tempAdjacentFaces)
            {
            AddSubdividedFace(pface, surroundingFaces, subLevel - 1);
            }
          }


        //subdivision of faces
        bool subdivided = false;
        // Repeats until a whole round splits nothing, since each split changes both the mesh and
        // surroundingFaces.
        while (!subdivided)
        {
            subdivided = true;
            IwTArray<IwPolyFace> polyFaces = PolyBrep.GetPolyFaces();
            IwTArray<IwPolyFace> temptempAdjacentFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> temptempEdges = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyFace> facesToFix = new HashSet<IwPolyFace>();
            // Collects faces outside the set that lie across an edge from a face inside it.
            foreach (IwPolyFace pface in surroundingFaces)
            {
                pface.GetPolyEdges(temptempEdges);
                foreach (IwPolyEdge pe in temptempEdges)
                {
                    if (pe.Radial != null)
                    {
                        if (pe.Radial.PolyFace != null)
                        {
                            IwPolyFace rad = pe.Radial.PolyFace;
                            if (!surroundingFaces.Contains(rad))
                            {
                                bool ok = facesToFix.Add(rad);
                            }
                        }
                    }
                }
            }
            foreach (IwPolyFace pface in facesToFix)
            {
                if (!surroundingFaces.Contains(pface))
                {
                    IwPolyFace targetFace = pface;


                    // Walks a chain from each such face. The walk stops at a face without exactly
                    // 4 edges or exactly 4 radial neighbour faces.
                    while (targetFace != null)
                    {
                        temptempAdjacentFaces.ReSet();
                        targetFace.GetPolyEdges(temptempEdges);

                        if (temptempEdges.Size != 4)
                        {
                            break;
                        }

                        foreach (IwPolyEdge pe in temptempEdges)
                        {
                            if (pe.Radial != null)
                            {
                                if (pe.Radial.PolyFace != null)
                                {
                                    temptempAdjacentFaces.Add(pe.Radial.PolyFace);
                                }
                            }
                        }

                        if (temptempAdjacentFaces.Size != 4)
                        {
                            break;
                        }

                        // Counts neighbours outside the set. With 2 or more the walk stops
                        // unsplit. With exactly 1 the face is split and the walk moves to that
                        // neighbour. With 0, nextTarget stays null, so the face is split and the
                        // walk ends.
                        int badFaces = 0;
                        IwPolyFace nextTarget = null;

                        foreach (IwPolyFace pface2 in temptempAdjacentFaces)
                        {
                            if (!surroundingFaces.Contains(pface2))
                            {
                                badFaces++;
                                nextTarget = pface2;
                            }
                        }

                        if (badFaces > 1)
                        {
                            break;
                        }

                        AddSubdividedFace(targetFace, surroundingFaces, subLevel - 1);

                        targetFace = nextTarget;
                        // Any split forces another round so the changed set is scanned again.
                        subdivided = false;
                    }
                }
            }
        }

        //subdivision of faces, try to make it a bit more judicious
        bool subdivided2 = false;
        // The body runs at most one round: the flag is set true at the top and not cleared. The
        // break only skips splitting when nothing was queued.
        while (!subdivided2)
        {
            subdivided2 = true;

            HashSet<IwPolyFace> facesToFix = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> polyFaces2 = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> temptempEdges2 = new IwTArray<IwPolyEdge>();
            // Copied to a list because the loop below removes entries from surroundingFaces while
            // walking.
            foreach (IwPolyFace pface in surroundingFaces)
            {
                polyFaces2.Add(pface);
            }
            foreach (IwPolyFace pface in polyFaces2)
            {
                // Faces not at level subLevel - 1 leave the set and are queued. So are neighbours
                // below that level: on level 2, a member at level 1 queues a neighbour at level 0.
                if (GetFaceSubDLevel(pface) != subLevel - 1)
                {
                    bool ok = surroundingFaces.Remove(pface);
                    bool ok2 = facesToFix.Add(pface);
                    continue;
                }
                pface.GetPolyEdges(temptempEdges2);
                foreach (IwPolyEdge pe in temptempEdges2)
                {
                    if (pe.Radial != null)
                    {
                        if (pe.Radial.PolyFace != null)
                        {
                            IwPolyFace rad = pe.Radial.PolyFace;
                            int subRad = GetFaceSubDLevel(rad);
                            if (subRad < subLevel - 1)
                            {
                                if (surroundingFaces.Contains(rad))
                                {
                                    bool ok = surroundingFaces.Remove(rad);
                                }
                                bool ok2 = facesToFix.Add(rad);
                            }
                        }
                    }

                }

            }
            if (facesToFix.Count == 0) break;
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            // Copied to a fixed array before SubdivideFaceComplex changes the mesh.
            foreach (IwPolyFace pface in facesToFix)
            {
                faces.Add(pface);
            }

            foreach(IwPolyFace pface in faces)
            {
                SubdivideFaceComplex(pface);

            }


        }

        //setting up cut lines
        IwTArray<IwPolyFace> facesToFix3 = new IwTArray<IwPolyFace>();

        HashSet<IwPolyFace> facesToFix4 = new HashSet<IwPolyFace>();
        // Splits the set by edge count: quads get cut lines, while faces with any other count go
        // to SubdivideFaceComplex after the cut-line pass.
        foreach (IwPolyFace pf in surroundingFaces)
        {
        if (pf.GetNumberOfPolyEdges() == 4)
        {
        bool ok = facesToFix4.Add(pf);
        continue;
        }
            facesToFix3.Add(pf);
        }
        Dictionary<IwPolyFace, IwTArray<IwVector3d>> newpCutLines = IwPolyBrep.CreateSingleEdgeFaceCuttingLines(facesToFix4);
        IwTArray<IwPolyFace> facesToAddBack = new IwTArray<IwPolyFace>();
        // Receives subLevel * 1000, for example 2000 on level 2, along with the cut lines built
        // for the quads.
        SubdivideWithCutLines(PolyBrep, newpCutLines, subLevel * 1000, facesToAddBack, out HashSet<IwPolyVertex> pVertsNew);

        foreach (IwPolyFace pfaceTemp in facesToFix3)
        {
            SubdivideFaceComplex(pfaceTemp);
        }

        // An output left null is replaced by an empty set.
        if (pVertsNew == null) { pVertsNew = new HashSet<IwPolyVertex>(); }

        // Smooths at half strength after each level, using the same pverts set as the first call.
        Mesh.PlanarDepthVertexSmoothing(PolyBrep, InitialSpanZ, InitialSpanZ, pverts, 0.50);


      } // foreach level of subdivision

      // The status from CleanDiamondPolygons is stored in status1, but the method returns Success
      // whatever it holds.
      IwStatus status1 = PolyBrep.CleanDiamondPolygons();
        PolyBrep.RemoveDegenerateFaces(360.0);
        PolyBrep.RemoveCollapsedEdges();

        return IwStatus.Success;
    }

    /// <summary>
    /// Shows, in red, each Mesh vertex that lies farther than EdgeSize / 3 from a triangulated copy
    /// of PolyBrep.
    /// </summary>
    public void TestAccuracy()
    {
      // Works on a copy, so FixTriangulation and the mesh build act on pTemp rather than on
      // PolyBrep.
      IwPolyBrep pTemp = new IwPolyBrep(this.PolyBrep, false, true);
      pTemp.FixTriangulation(out int ifix);

      IwMesh tempm = pTemp.CreateMeshStructureFromPolyBrep(true, true);
      // With EdgeSize 0.6 the threshold is 0.2, so only vertices more than 0.2 from the copy get a
      // line.
      double toleranceHalf = EdgeSize / 3.0;

      PolyBrep.Draw(0);
      Gfx.Red();
      for (int iv = 0; iv < Mesh.NumberOfVertices; iv++)
      {
        IwVector3d p = Mesh.VertexPoints[iv];

        // pFound is not checked; pClose is used as returned.
        tempm.ClosestPoint(p, PolyBrep.Tolerance, out bool pFound, out IwVector3d pClose);
        if (pClose.DistanceBetween(p) > toleranceHalf)
        {
          Gfx.DrawLine(pClose, p);
        }
      }
      Gfx.Show();
    }

    /// <summary>
    /// Only raises messages and leaves the mesh unchanged. It flags valence-2 vertices that are not
    /// lamina and any face whose edge count is not exactly 4.
    /// </summary>
    public void TestMeshForIssues()
    {
      foreach (IwPolyVertex pv in PolyBrep.GetPolyVertices())
      {
        if (pv.ComputeValence() == 2)
        {
          if (!pv.IsLaminaVertex())
          {
            IwAssert.Message(@"nonmanifold vertex detected");
          }
        }
      }

      foreach (IwPolyFace pface in PolyBrep.GetPolyFaces())
      {
        int np = pface.GetNumberOfPolyEdges();
        if (np < 4)
        {
          IwAssert.Message(@"Too Few Edges");
        }
        if (np > 4)
        {
          IwAssert.Message(@"Too Many Edges");
        }
      }
    }
    
    /// <summary>
    /// Clears interiorEdges, then fills it with edges whose radial edge lies on another face of the
    /// given set, one edge per radial pair. It walks outward from each face edge not yet seen,
    /// using recurseEdges as a queue.
    /// </summary>
    public void FindInteriorEdgesOfAdjFaces(IwTArray<IwPolyFace> surroundingFaces, IwTArray<IwPolyEdge> interiorEdges)
        {
            interiorEdges.ReSet();
            // The caller reads interiorEdges afterwards, and edges reach it through AddUnique on
            // this wrapper, which keeps out duplicates.
            IwHashArray<IwPolyEdge> hInteriorEdges = new IwHashArray<IwPolyEdge>(interiorEdges, 20);
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyEdge> setEdges = new HashSet<IwPolyEdge>();
            HashSet<IwPolyFace> setFaces = new HashSet<IwPolyFace>();
            IwTArray<IwPolyEdge> recurseEdges = new IwTArray<IwPolyEdge>();

            //set faces is all faces that we are surrounding faces for
            foreach (IwPolyFace pface in surroundingFaces)
            {
                // A set of the faces gives constant-time membership tests during the walk.
                if (!setFaces.Contains(pface))
                {
                    bool ok = setFaces.Add(pface);
                }
            }

            IwTArray<IwPolyEdge> polyEdges4 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges3 = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace pface in surroundingFaces)
            {
                //A non-recursive radial walk around the verter of inspection.
                pface.GetPolyEdges(polyEdges4);
                foreach(IwPolyEdge pedge in polyEdges4)
                {
                    if(!setEdges.Contains(pedge))
                    {
                        recurseEdges.Add(pedge);
                        while(recurseEdges.Size > 0)
                        {
                            IwPolyEdge redge = recurseEdges.FirstElement;
                            recurseEdges.RemoveFirst();

                            // Each edge is handled once, and its radial partner is marked seen
                            // too. If faces A and B share e (in A) and r (in B), and e is reached
                            // first, only e is recorded.
                            if (!setEdges.Contains(redge))
                            {
                                bool ok = setEdges.Add(redge);

                                IwPolyEdge radialEdge = redge.Radial;
                                if(radialEdge != null)
                                {
                                    // A marked radial edge ends handling of this edge: nothing is
                                    // recorded and no neighbours are queued.
                                    if(!radialEdge.IsMarked())
                                    {
                                        if(!setEdges.Contains(radialEdge))
                                        {
                                            bool ok1 = setEdges.Add(radialEdge);

                                            //add the redge to our list of interiorEdges if its radial face is one of ours
                                            if(setFaces.Contains(radialEdge.PolyFace))
                                            {
                                                bool ok2 = hInteriorEdges.AddUnique(redge);
                                            }
                                            // Expands only through edges at either endpoint whose
                                            // own face and radial face are both in the set, so the
                                            // walk stays inside the patch.
                                            redge.StartVertex.GetStartingPolyEdges(polyEdges3);
                                            foreach(IwPolyEdge pe in polyEdges3)
                                            {
                                                if (!setEdges.Contains(pe))
                                                {
                                                    if (setFaces.Contains(pe.PolyFace))
                                                    {
                                                        IwPolyEdge radPE = pe.Radial;
                                                        if(radPE != null)
                                                        {
                                                            if(setFaces.Contains(radPE.PolyFace))
                                                            {
                                                                recurseEdges.Add(pe);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            redge.EndVertex.GetStartingPolyEdges(polyEdges3);
                                            foreach (IwPolyEdge pe in polyEdges3)
                                            {
                                                if (!setEdges.Contains(pe))
                                                {
                                                    if (setFaces.Contains(pe.PolyFace))
                                                    {
                                                        IwPolyEdge radPE = pe.Radial;
                                                        if (radPE != null)
                                                        {
                                                            if (setFaces.Contains(radPE.PolyFace))
                                                            {
                                                                recurseEdges.Add(pe);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Groups faces by the parent of their tree node, then merges groups of 4 or 6 faces whose
        /// interior edge count equals the group size.
        /// </summary>
        public void SimplifyMesh()
        {
            //step one: simplification
            IwTArray<IwPolyFace> polyFaces = PolyBrep.GetPolyFaces();
            HashSet<IwOccTreeNode> parentNodes = new HashSet<IwOccTreeNode>();
            foreach(IwPolyFace pface in polyFaces)
            {
                
                // Assumes faceNodes holds an entry for every face returned by GetPolyFaces.
                IwOccTreeNode parentNode = faceNodes[pface].m_parent;
                if(parentNode.m_facesOfChildren == null)
                {
                    // The child list is created on first use and appended to, so faces build up
                    // across the loop.
                    parentNode.m_facesOfChildren = new IwTArray<IwPolyFace>();
                }
                parentNode.m_facesOfChildren.Add(pface);
                if(!parentNodes.Contains(parentNode))
                {
                    bool ok = parentNodes.Add(parentNode);
                }
            }

            //now all faces are split,
            foreach (IwOccTreeNode pNode in parentNodes)
            {
                // Collects the faces adjacent to every child face of this parent.
                HashSet<IwPolyFace> surroundingFaceSet = new HashSet<IwPolyFace>();
                foreach(IwPolyFace childFace in pNode.m_facesOfChildren)
                {
                    IwTArray<IwPolyFace> adjPFaces = new IwTArray<IwPolyFace>();
                    childFace.GetAdjacentPolyFaces(true, 0.0, adjPFaces);
                    foreach(IwPolyFace pf in adjPFaces)
                    {
                        bool ok = surroundingFaceSet.Add(pf);
                    }
                }

                // For a 2x2 block of quads, the cross through the centre gives 4 interior edges,
                // one per pair, so all 4 are removed through RemoveEdgeBetweenCoplanarFaces. Any
                // other count leaves the group unchanged.
                if(pNode.m_facesOfChildren.Size == 4) { 
                //look at the edges, find all edges that are interior edges
                IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();
                FindInteriorEdgesOfAdjFaces(pNode.m_facesOfChildren, interiorEdges);

                if (interiorEdges.Size == 4)
                    {
                        foreach (IwPolyEdge pedge in interiorEdges)
                        {
                            bool badEdge = PolyBrep.RemoveEdgeBetweenCoplanarFaces(pedge, true);
                        }
                    }
                }
                // Six-face groups merge only when exactly 6 interior edges are found; the boolean
                // result of each removal is not checked.
                if (pNode.m_facesOfChildren.Size == 6)
                {
                    //look at the edges, find all edges that are interior edges
                    IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();
                    FindInteriorEdgesOfAdjFaces(pNode.m_facesOfChildren, interiorEdges);

                    if (interiorEdges.Size == 6)
                    {
                        foreach (IwPolyEdge pedge in interiorEdges)
                        {
                            bool badEdge = PolyBrep.RemoveEdgeBetweenCoplanarFaces(pedge, true);
                        }
                    }
                }

            }
        }
    }
}
