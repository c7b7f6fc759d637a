using System;
using System.Linq;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Teltazo.SolidsSharp.BrepOperations
{
   public partial class IwSew
   {
      /// <summary>
      /// Consulted by DoSewing for every vertex pair and edge pair it is about to join. It reports
      /// which side survives (the flipped flag) and a thickness, and a pair whose thickness exceeds
      /// the limit is left unjoined.
      /// </summary>
      private IwSewCallBack m_pSewCallBack;
      /// <summary>
      /// Distance limit for joining in DoSewing, and half-width of the search boxes in UnifyNormals
      /// and FindAdjacentEdgeuses. EdgeLengthSewing overwrites it on every step, so its value after
      /// that call is the one from the last step.
      /// </summary>
      private double m_dSewingTolerance;

      /// <summary>
      /// When true, DoSewing runs shell and region fixup after sewing and, if more than one region
      /// results, finds the infinite region with editing switched off.
      /// </summary>
      public bool m_bDoRegionNesting;
      /// <summary>
      /// When true, DoSewing validates the brep pointers as its last step, but only when whisker
      /// faces were collected, because the method returns earlier otherwise.
      /// </summary>
      public bool m_bValidateResult;
      /// <summary>
      /// When true, an exception thrown by GlueEdgesGeneral is swallowed and sewing continues; when
      /// false the catch calls IwAssert.Fails.
      /// </summary>
      public bool m_bIgnoreProblems;
      /// <summary>
      /// When true, edge pairs are accepted on the coarse 10-sample distance check alone, and the
      /// second distance measurement with a sample count of 0 is skipped.
      /// </summary>
      public bool m_bFastEdgeCompare;
      /// <summary>
      /// When true, DoSewing first squeezes open edges shorter than the tolerance, and vertex
      /// gluing may squeeze a tiny lamina or wire edge that joins the two vertices; when false,
      /// such vertex pairs are left unjoined.
      /// </summary>
      public bool m_bSqueezeSmallEdges;
      /// <summary>
      /// When true, each sewing round splits lamina edges at lamina vertices lying within tolerance
      /// of them, and a round that creates any new vertex triggers another round.
      /// </summary>
      public bool m_bSplitEdgesWithVertices;
      /// <summary>
      /// When true, only lamina edges and lamina vertices take part, so edges already shared by two
      /// faces are never squeezed or glued again.
      /// </summary>
      public bool m_bMakingManifoldSolid;

      /// <summary>
      /// Edge splitting is on by default and the other flags not taken as arguments are off.
      /// Callers change the public flags after construction, because DoSewing reads them only while
      /// it runs.
      /// </summary>
      public IwSew
      (
         IwSewCallBack rSewCallBack,
         double dSewingTolerance,
         bool  bDoRegionNesting,
         bool bValidateResult = false
      )
      {
         m_pSewCallBack = rSewCallBack;
         m_dSewingTolerance = dSewingTolerance;
         m_bDoRegionNesting = bDoRegionNesting;
         m_bValidateResult = bValidateResult;
         m_bIgnoreProblems = false;
         m_bFastEdgeCompare = false;
         m_bSqueezeSmallEdges = false;
         m_bSplitEdgesWithVertices = true;
         m_bMakingManifoldSolid = false;
      }

      /// <summary>
      /// Affects only later DoSewing calls. EdgeLengthSewing replaces this value on each step
      /// anyway.
      /// </summary>
      public void SetSewingTolerance(double dSewingTolerance)
      {
         m_dSewingTolerance = dSewingTolerance;
      }

      /// <summary>
      /// Projects crPoint onto the edge curve and, if the foot lies away from both end vertices,
      /// splits the edge there. Example: an edge from (0,0,0) to (10,0,0), point (4,0.001,0) and
      /// dTol 0.01 drops at x = 4, which is 4 from each end, so the edge splits and the middle
      /// vertex lands at x = 4. Both outputs stay null when the point does not drop, when it lands
      /// within tolerance of an end vertex, or when the split fails.
      /// </summary>
      public static void my_test_and_split_edge
      (
         IwEdge pEdge,
         IwVector3d crPoint,
         double dTol,
         out IwVertex rpNewVertex,
         out IwEdge rpNewEdge
      )
      {
         // Both outputs are cleared first so every early return below reports no split.
         rpNewVertex = null;
         rpNewEdge = null;

         IwCurve pCurve = pEdge.Curve;
         IwAssert.NotNull(pCurve);

         double dCurveParam;
         bool bDropped;
         // The search distance adds the edge's own tolerance to dTol, so points on a loose edge
         // are still found.
         pCurve.DropPoint(pEdge.Interval, crPoint, null, dTol + pEdge.Tolerance, null, out bDropped, out dCurveParam, out double dDist);

         if(!bDropped)
            return;

         IwVector3d cNewPoint = new IwVector3d();
         pCurve.EvaluatePoint(dCurveParam, out cNewPoint);

         IwVertex pExistingStartVertex = pEdge.Vertex;

         // A foot within tolerance of an end vertex would leave a near-zero-length piece, so the
         // edge is left whole. The same test is applied to the other end below.
         if(pExistingStartVertex.Point.DistanceBetween(cNewPoint) < dTol + pExistingStartVertex.Tolerance)
            return;

         IwVertex pExisitingEndVertex = pEdge.GetOtherVertex(pExistingStartVertex);

         if(pExisitingEndVertex.Point.DistanceBetween(cNewPoint) < dTol + pExisitingEndVertex.Tolerance)
            return;

         IwEdge pFirstSplitEdge;
         IwEdge pSecondSplitEdge;
         IwVertex pMiddleVertex;

         // A non-success status and a thrown exception are treated alike: the outputs stay null
         // and the caller sees no split.
         try
         {
            if(pEdge.Brep.MakeVertexSplitEdge(pEdge, dCurveParam, out pFirstSplitEdge, out pSecondSplitEdge, out pMiddleVertex) != IwStatus.NO_ERROR)
               return;
         }
         catch
         {
            return;
         }

         // Once the split has succeeded, a middle vertex is expected.
         IwAssert.NotNull(pMiddleVertex);

         rpNewVertex = pMiddleVertex;

         // MakeVertexSplitEdge may hand back pEdge as either piece, so the piece that is not pEdge
         // is reported as new. DoSewing adds that piece to its edge tree, where pEdge already
         // sits.
         rpNewEdge = pSecondSplitEdge;
         if(pSecondSplitEdge == pEdge)
            rpNewEdge = pFirstSplitEdge;
      }

      /// <summary>
      /// Sews in two stages. First a 20-step length-ordered sew runs with a base tolerance of
      /// diagonal / 1,000,000, followed by one full pass with region nesting if that leaves no
      /// lamina edges. Then passes run with a tolerance that starts at brep tolerance / 10 and is
      /// multiplied by 4 while it stays below the brep tolerance. For a brep tolerance of 1.0 the
      /// passes use 0.1 and 0.4, and the loop ends at 1.6. numLaminaEdges reports the count from
      /// the last pass of the second stage, and stays 0 if that loop never runs.
      /// </summary>
      public static void TrimmedSurfaceSewing(IwBrep pBrep, double d3DSewingTolerance, out int numLaminaEdges)
      {
         numLaminaEdges = 0;

         IwExtent3d cBoundingBox = new IwExtent3d();

         pBrep.CalculateBoundingBox(ref cBoundingBox, true);

         IwVector3d cDiagonal = cBoundingBox.DiagonalVector;

         double dDiagonal = cDiagonal.Length();

         // Starting tolerance of the second stage, one tenth of the brep tolerance, growing by a
         // factor of 4 per pass in the loop below.
         double d3DTol = pBrep.Tolerance / 10.0;

         int lSewnEdges;
         int lForLaminaEdges;

         /////////////////////////////////////////////////////////////////////////////////
         //
         // EdgeLengthSewing

         // find edges that are lamina
         // sort edges by lenght, short first
         // sew edges in subsets - shortest subset first

         var parallelOptions = new ParallelOptions
         {
            MaxDegreeOfParallelism = System.Environment.ProcessorCount
         };

         int lForLoopCounter = 0;

         IwSewCallBack pSewCallBack; pSewCallBack = new IwSewCallBack();

         // The base tolerance scales with the model size. For example, a diagonal of 100 gives
         // 0.0001, which EdgeLengthSewing then scales again on each step by the longest edge it
         // picks.
         double dBaseTol = dDiagonal / 1000000.0;

         // Problems are ignored and validation is off for this stage, so a failing glue does not
         // stop the length-ordered sewing.
         IwSew cEdgeClusterSew = new IwSew(pSewCallBack, dBaseTol, false, false);

         cEdgeClusterSew.m_bDoRegionNesting = false;
         cEdgeClusterSew.m_bMakingManifoldSolid = false;
         cEdgeClusterSew.m_bIgnoreProblems = true;
         cEdgeClusterSew.m_bValidateResult = false;
         cEdgeClusterSew.m_bSplitEdgesWithVertices = true;

         int lNumSlew;

         // Twenty steps, each taking a larger share of the shortest lamina edges. lForLaminaEdges
         // receives the lamina count left after the last step.
         cEdgeClusterSew.EdgeLengthSewing(pBrep, parallelOptions, 20, out lNumSlew, out lForLaminaEdges);

         // The full pass with region nesting runs only when the length-ordered stage already
         // closed every lamina edge.
         if(lForLaminaEdges == 0)
         {
            cEdgeClusterSew.m_bDoRegionNesting = true;

            cEdgeClusterSew.DoSewing(pBrep, parallelOptions, null, null, out lSewnEdges, out lForLaminaEdges, out double dNestMaxVertexGap, out double dNestMaxEdgeGap);
         }

         // second pass with gradually looser tolerances
         for(; d3DTol < pBrep.Tolerance; d3DTol *= 4.0)
         {
            lForLoopCounter++;

            IwSewCallBack pNewSewCallBack; pNewSewCallBack = new IwSewCallBack();

            // A fresh callback and sewer are made on each pass with that pass's tolerance. Region
            // nesting is switched off below, so these passes only sew.
            IwSew cSimpleSew = new IwSew(pNewSewCallBack, d3DTol, true, false);

            cSimpleSew.m_bMakingManifoldSolid = false;
            cSimpleSew.m_bDoRegionNesting = false;
            // These passes accept edge pairs on the coarse sampled distance check alone.
            cSimpleSew.m_bFastEdgeCompare = true;
            cSimpleSew.m_bSplitEdgesWithVertices = false;

            // Edge splitting is enabled only from the third pass on; the earlier passes leave
            // lamina edges unsplit.
            if(lForLoopCounter > 2)
               cSimpleSew.m_bSplitEdgesWithVertices = true;

            double dMaxVertexGap;
            double dMaxEdgeGap;

            cSimpleSew.DoSewing(pBrep, parallelOptions, null, null, out lSewnEdges, out numLaminaEdges, out dMaxVertexGap, out dMaxEdgeGap);

            // Stops as soon as a pass leaves no lamina edges, so the tolerance is not raised
            // further than needed.
            if(numLaminaEdges == 0)
               break;
         }
      }

      /// <summary>
      /// Sews in lNumberSteps passes, each limited to the shortest lamina edges. The share of the
      /// original lamina count that is left out shrinks from (n-1)/n to 0, so the last step takes
      /// every lamina edge. On each step the tolerance is the starting tolerance times the longest
      /// chosen edge's length divided by the model diagonal, so short edges are joined with a tight
      /// tolerance first. The method returns as soon as no lamina edges remain. rlLaminaEdges holds
      /// the count from the last DoSewing call.
      /// </summary>
      public void EdgeLengthSewing
      (
         IwBrep pBrepToSew,
         ParallelOptions parallelOptions,
         int lNumberSteps,
         out int rlSewnEdges,
         out int rlLaminaEdges
      )
      {
         rlSewnEdges = 0;
         rlLaminaEdges = 0;

         IwExtent3d cBoundingBox = new IwExtent3d();

         pBrepToSew.CalculateBoundingBox(ref cBoundingBox, true);

         double dDiagonal = cBoundingBox.DiagonalVector.Length();

         // The starting tolerance is captured here because m_dSewingTolerance is overwritten on
         // every step below.
         double dTol3D = m_dSewingTolerance;

         IwTArray<IwEdge>  pLaminaEdges; pLaminaEdges = new IwTArray<IwEdge>(64);
         IwTArray<IwEdge>  pCanidateEdges; pCanidateEdges = new IwTArray<IwEdge>(64);
         IwTArray<IwVertex> pCanidateVertices; pCanidateVertices = new IwTArray<IwVertex>(128);

         IwTArray<double> cLaminaEdgeToLengthArray = new IwTArray<double>();
         IwTArray<int> cSortedIndexes = new IwTArray<int>();

         pBrepToSew.GetLaminaEdges(pLaminaEdges);

         // Limits are computed as fractions of this initial count, not of the edges that remain.
         int lInitialEdgeCount = pLaminaEdges.Size;

         for(int lForLoopCounter = 1; lForLoopCounter < lNumberSteps + 1; lForLoopCounter++)
         {
            // Fraction left out on this step. With 20 steps it is 19/20 = 0.95 on step 1, 0.5 on
            // step 10 and 0 on step 20.
            double dPercentLarger = ((lNumberSteps - lForLoopCounter) * 1.0) / (lNumberSteps * 1.0);

            // Lamina edges are fetched again because the previous DoSewing merged some of them and
            // split others.
            pBrepToSew.GetLaminaEdges(pLaminaEdges);

            if(pLaminaEdges.Size == 0)
               return;

            // sort edges by length
            cSortedIndexes.ReSet();
            cLaminaEdgeToLengthArray.ReSet();

            // set up lenth arrays
            for(int i = 0; i < pLaminaEdges.Size; i++)
            {
               IwEdge pEdge = pLaminaEdges[i];
               // Approximate length from 6 samples, used only for ordering and for scaling the
               // tolerance.
               double dLength = pEdge.Curve.ApproximateLength(pEdge.Interval, 6);
               cLaminaEdgeToLengthArray.Add(dLength);
               // remember the index into the length array
               pEdge.UserIndex1 = cLaminaEdgeToLengthArray.Size-1;
            }

            // do a sort
            for(int i = 0; i < pLaminaEdges.Size; i++)
            {
               // Insertion sort by binary search: cSortedIndexes holds indices into pLaminaEdges
               // in ascending length order. Example: with sorted lengths [1,3,5,7] and a current
               // length of 4, the search starts at l1=0, l2=3; pivot 1 (length 3) moves l1 to 1;
               // pivot 2 (length 5) moves l2 to 2; the loop stops and the index is inserted at 2,
               // giving [1,3,4,5,7].
               IwEdge pEdgeCurrent = pLaminaEdges[i];
               double dLengthCurrent = cLaminaEdgeToLengthArray[pEdgeCurrent.UserIndex1];

               if(cSortedIndexes.Size == 0)
                  cSortedIndexes.Add(i);
               else
               {
                  int l1 = 0;
                  int l2 = cSortedIndexes.Size - 1;

                  // Lengths equal to the current maximum are appended at the end, and lengths at
                  // or below the current minimum go to the front, so the binary search only ever
                  // runs strictly between the two.
                  if(dLengthCurrent >= cLaminaEdgeToLengthArray[pLaminaEdges[cSortedIndexes.LastElement].UserIndex1])
                     cSortedIndexes.Add(i);
                  else
                  {
                     if(dLengthCurrent <= cLaminaEdgeToLengthArray[pLaminaEdges[cSortedIndexes[0]].UserIndex1])
                        cSortedIndexes.InsertAt(0, i);
                     else
                     {
                        // The loop keeps length[l1] < current <= length[l2] and stops when the two
                        // bounds are adjacent, so inserting at l2 keeps the order.
                        while(l1 != l2 - 1 && l1 != l2)
                        {
                           int lPivot = (l1 + l2) / 2;

                           double dTempLength = cLaminaEdgeToLengthArray[pLaminaEdges[cSortedIndexes[lPivot]].UserIndex1];

                           if(dLengthCurrent > dTempLength)
                              l1 = lPivot;
                           else
                              l2 = lPivot;
                        }

                        cSortedIndexes.InsertAt(l2, i);
                     }
                  }
               }
            }

            // Every lamina edge must have been placed exactly once.
            IwAssert.IsTrue(cSortedIndexes.Size == pLaminaEdges.Size);


            // take the shorter edges, leaving out a percentage of the longest ones
            int lLimitFirstPass = (int)(dPercentLarger * lInitialEdgeCount);

            // lNumberToSkip holds how many of the sorted edges are taken. Example: 100 initial
            // edges, step 1 of 20: the limit is 95, so with 100 edges remaining the 5 shortest are
            // taken. When no more edges remain than the limit, all of them are taken.
            int lNumberToSkip = pLaminaEdges.Size;

            if(pLaminaEdges.Size > lLimitFirstPass)
            {
               lNumberToSkip = pLaminaEdges.Size - lLimitFirstPass;
            }

            pCanidateEdges.ReSet();
            pCanidateVertices.ReSet();

            // Chosen edges and their end vertices become the candidates that DoSewing is
            // restricted to. A closed edge adds only its one vertex, and a vertex shared by two
            // chosen edges is listed twice.
            for(int i = 0; i < lNumberToSkip; i++)
            {
               IwEdge pEdge = pLaminaEdges[cSortedIndexes[i]];

               pCanidateEdges.Add(pEdge);
               pCanidateVertices.Add(pEdge.StartVertex);

               if(!pEdge.IsClosed())
               {
                  pCanidateVertices.Add(pEdge.GetOtherVertex(pCanidateVertices.LastElement));
               }
            }

            // The last candidate is the longest chosen edge because the order is ascending.
            // Example: a starting tolerance of 0.0001, a longest chosen edge of 2.0 and a diagonal
            // of 100 give 0.000002 for this step.
            m_dSewingTolerance = dTol3D * cLaminaEdgeToLengthArray[pCanidateEdges.LastElement.UserIndex1] / dDiagonal;

            int lSewnEdges;

            // The candidate lists restrict squeezing, vertex gluing, edge gluing and splitting to
            // these edges and vertices.
            DoSewing(pBrepToSew, parallelOptions, pCanidateVertices, pCanidateEdges, out lSewnEdges, out rlLaminaEdges, out double dMaxVertexGap, out double dMaxEdgeGap);
         }
      }

      /// <summary>
      /// Tags every lamina edge with a double attribute under a fixed application id. The attribute
      /// holds the edge's approximate length from 20 samples and uses StandaloneCopy behaviour. The
      /// attributes are also collected in a local list, and the bounding box is computed but not
      /// read afterwards.
      /// </summary>
      public void EdgePrioritySewing
      (
         IwBrep pBrepToSew
      )
      {
         IwExtent3d cBoundingBox = new IwExtent3d();

         pBrepToSew.CalculateBoundingBox(ref cBoundingBox, true);

         const int lAppID = 1234567;

         IwTArray<IwEdge> pEdges; pEdges = new IwTArray<IwEdge>();
         pBrepToSew.GetEdges(pEdges);

         // tag edge lenght
         IwTArray<IwDoubleAttribute> pEdgePriorityAttributes;

         pEdgePriorityAttributes = new IwTArray<IwDoubleAttribute>();

         for(int i = 0; i < pEdges.Size; i++)
         {
            IwEdge pEdge = pEdges[i];

            if(pEdge.IsLamina())
            {
               double dLength = pEdge.Curve.ApproximateLength(pEdge.Interval, 20);

               IwDoubleAttribute pDoubleAttribute = new IwDoubleAttribute
               (
                  lAppID,
                  dLength,
                  IwAttributeBehaviorType.StandaloneCopy
               );

               pEdge.AddAttribute(pDoubleAttribute);

               pEdgePriorityAttributes.Add(pDoubleAttribute);
            }
         }
      }

      /// <summary>
      /// Sews pBrepToSew in place. Short edges are squeezed if enabled; then up to ten rounds each
      /// glue close vertices, glue edges that share both end vertices, and split lamina edges at
      /// nearby lamina vertices, repeating only while splitting creates new vertices. Non-null
      /// candidate arrays limit every stage to those vertices and edges. Edges glued during the
      /// call are added to the candidate list. Afterwards the method counts lamina edges,
      /// optionally fixes region nesting, and deletes faces that gluing collapsed. Editing is
      /// enabled for the call and the previous setting is restored in the finally block.
      /// </summary>
      public void DoSewing
      (
         IwBrep pBrepToSew,
         ParallelOptions parallelOptions,
         IwTArray<IwVertex> cpOptCanidateVertices,
         IwTArray<IwEdge> cpOptCanidateEdges,
         out int rlSewnEdges,
         out int rlLaminaEdges,
         out double rdMaxVertexGap,
         out double rdMaxEdgeGap,
         bool AlwaysGlueVertices = false
      )
      {
         // A new mark is taken before the candidates are marked, and the squeeze step tests
         // IsMarked to recognise candidate edges.
         int lSewMark = pBrepToSew.NewMark();

         if(cpOptCanidateVertices != null)
         {
            for(int i = 0; i < cpOptCanidateVertices.Size; i++)
               cpOptCanidateVertices[i].Mark();
         }

         if(cpOptCanidateEdges != null)
         {
            for(int i = 0; i < cpOptCanidateEdges.Size; i++)
               cpOptCanidateEdges[i].Mark();
         }

         // The caller's editing state is saved so the finally block can restore it even when
         // sewing throws.
         bool bOldEditingEnabled = pBrepToSew.EditingEnabled;

         pBrepToSew.EditingEnabled = true;

         try
         {
            // The pre-edit notification is sent before any topology changes.
            pBrepToSew.Notify
            (
               IwNotifyOperation.PreEditNotification,
               null,
               null
            );

            rdMaxVertexGap = 0;
            rdMaxEdgeGap = 0;

            // initalise the output stats
            rlLaminaEdges = 0;
            rlSewnEdges = 0;

            IwTArray<IwEdge> cCommonEdges; cCommonEdges = new IwTArray<IwEdge>();

            IwTArray<IwEdge> cCandidateEdges; cCandidateEdges = new IwTArray<IwEdge>();

            // A working copy of the candidate edges, which grows as glued edges survive, so later
            // stages still accept the edge that replaced two candidates.
            if(cpOptCanidateEdges != null)
               cCandidateEdges.Append(cpOptCanidateEdges);

            IwTArray<IwVertex> cVertexArray; cVertexArray = new IwTArray<IwVertex>();
            IwTArray<IwVertex> cCommonVertices; cCommonVertices = new IwTArray<IwVertex>();

            IwTArray<IwEdge> cEdgeBuffer; cEdgeBuffer = new IwTArray<IwEdge>();
            IwTArray<IwEdge> cBrepEdges; cBrepEdges = new IwTArray<IwEdge>();

            IwTArray<IwFace> cEdgeFaces; cEdgeFaces = new IwTArray<IwFace>();

            IwTArray<IwFace> cWhiskerFaces = new IwTArray<IwFace>();

            // The hash array writes into cWhiskerFaces, which collects every face touching a
            // squeezed or glued edge so the end of the method can check it for collapse.
            IwHashArray<IwFace> cEdgesWhiskerFaces = new IwHashArray<IwFace>(cWhiskerFaces, 20);

            //////////////////////////////////////
            // Squeeze Small Edges

            double dMinLength = 1.7976931348623158e+307;

            // The shortest length among the edges that were considered and kept starts very large
            // and is lowered only here. With squeezing off it stays large, so the vertex-gap check
            // against it further down never rejects a pair.
            if(m_bSqueezeSmallEdges)
            {
               pBrepToSew.GetEdges(cBrepEdges);

               for(int i = 0; i < cBrepEdges.Size; i++)
               {
                  IwEdge pEdge = cBrepEdges[i];

                  // With candidate edges given, only the edges marked above are considered.
                  if(cpOptCanidateEdges != null && !pEdge.IsMarked())
                     continue;

                  if(m_bMakingManifoldSolid && !pEdge.IsLamina())
                     continue;

                  double dLen = pEdge.Curve.ApproximateLength(pEdge.Interval, 5);

                  // Only open edges are squeezed. A closed short edge falls through and still
                  // counts toward the minimum length.
                  if(dLen < m_dSewingTolerance)
                  {
                     if(pEdge.IsClosed() == false)
                     {
                        // Faces of the squeezed edge go into the whisker set because squeezing can
                        // collapse them.
                        pEdge.GetFaces(cEdgeFaces);

                        for(int j = 0; j < cEdgeFaces.Size; j++)
                           cEdgesWhiskerFaces.AddUnique(cEdgeFaces[j]);

                        IwVertex pStartVertex = pEdge.Vertex;
                        IwVertex pEndVertex = pEdge.GetOtherVertex(pStartVertex);

                        if(cpOptCanidateVertices != null)
                        {
                           // With candidate vertices given, an edge is squeezed only when both of
                           // its end vertices are candidates; otherwise it is skipped without
                           // counting toward the minimum length.
                           if(!cpOptCanidateVertices.FindElement(pStartVertex, out int lIndex) || !cpOptCanidateVertices.FindElement(pEndVertex, out lIndex))
                              continue;
                        }

                        // The edge collapses onto its start vertex, and continue keeps it out of
                        // the minimum-length count.
                        pBrepToSew.SqueezeEdge(pEdge, pStartVertex);

                        continue;
                     }
                  }

                  if(dLen < dMinLength)
                     dMinLength = dLen;
               }
            }


            //////////////////////////////////////
            // Sew Vertices

            IwTArray<IwEdge> pWireEdges = new IwTArray<IwEdge>(64);

            double dThickness;

            // Each round glues vertices, glues edges and splits edges. Another round runs only if
            // splitting produced new vertices, capped at 10 rounds.
            bool bRefineHit = true;

            int lIter1 = 0;

            while(bRefineHit && lIter1 < 10)
            {
               // The wire-edge list is handed to GlueVertices and kept current when a tiny edge is
               // squeezed below.
               pBrepToSew.GetWireEdges(pWireEdges);

               lIter1++;
               bRefineHit = false;

               pBrepToSew.GetVertices(cVertexArray);

               // With candidate vertices given, only they take part in gluing, instead of every
               // brep vertex.
               if(cpOptCanidateVertices != null)
               {
                  cVertexArray.ReSet();
                  cVertexArray.Append(cpOptCanidateVertices);
               }

               IwExtent3d cVertexArrayExtents = new IwExtent3d();
               cVertexArrayExtents.Init();

               foreach(IwVertex pVertex in cVertexArray)
               {
                  cVertexArrayExtents.AddPoint3d(pVertex.Point);
               }

               // The tree extent is grown by 100 times the brep tolerance around the outermost
               // vertices.
               cVertexArrayExtents.ExpandAbsolute(pBrepToSew.Tolerance*100);
                     
               // Each vertex enters the tree as a point box, so box queries return vertices whose
               // points fall inside the search box.
               IwTree<IwVertex> pVertexTree = new IwTree<IwVertex>(cVertexArrayExtents);

               foreach(IwVertex pVertex in cVertexArray)
               {
                  IwExtent3d cBoxToAdd = new IwExtent3d();
                  cBoxToAdd.Init();
                  cBoxToAdd.AddPoint3d(pVertex.Point);

                  pVertexTree.AddToSpatialTree(cBoxToAdd, pVertex);
               }  


               IwTArray<IwVertex> ary = new IwTArray<IwVertex>();


               // Holds vertices already used as a seed or joined to one, so each pair is examined
               // once and absorbed vertices never start a cluster of their own.
               HashSet<IwVertex> vertHash = new HashSet<IwVertex>();

               for(int i = 0; i < cVertexArray.Size; i++)
               {
                  IwVertex pVertex1 = cVertexArray[i];

                  if(vertHash.Contains(pVertex1))
                     continue;

                  vertHash.Add(pVertex1);

                  cCommonVertices.ReSet();
                  
                  IwExtent3d cSearchExtent = new IwExtent3d();
                  cSearchExtent.Init();
                  cSearchExtent.AddPoint3d(pVertex1.Point);
                  // The search box is widened by the seed's own tolerance, but the exact distance
                  // test below uses the sewing tolerance alone.
                  cSearchExtent.ExpandAbsolute(m_dSewingTolerance + pVertex1.Tolerance);                  

                  pVertexTree.GetObjectsInBox(cSearchExtent, ary);
     
                  for(int k = 0; k < ary.Size; k++)
                  {
                     IwVertex pVertex2 = ary[k];

                     if(vertHash.Contains(pVertex2))
                        continue;


                     IwVector3d newPoint = pVertex1.Point;

                     double dGap = newPoint.DistanceBetween(pVertex2.Point);

                     // Example: with a tolerance of 0.01, a vertex 0.004 away joins the cluster
                     // and raises rdMaxVertexGap to 0.004 if that is the largest so far, even if
                     // later checks leave the pair unglued.
                     if(dGap < m_dSewingTolerance)
                     {
                        cCommonVertices.AddUnique(pVertex2);

                        if(dGap > rdMaxVertexGap)
                           rdMaxVertexGap = dGap;
                     }
                  }

                  // keep only the candidate vertices
                  if(cpOptCanidateVertices != null)
                  {
                     // Cluster members that are not candidates are dropped, so gluing stays inside
                     // the candidate set.
                     IwTArray<IwVertex> cVerticesFiltered; cVerticesFiltered = new IwTArray<IwVertex>(16);

                     for(int l = 0; l < cCommonVertices.Size; l++)
                     {
                        if(cpOptCanidateVertices.FindElement(cCommonVertices[l], out int lIndex))
                        {
                           cVerticesFiltered.AddUnique(cCommonVertices[l]);
                        }
                     }

                     cCommonVertices.ReSet();
                     cCommonVertices.Append(cVerticesFiltered);
                  }

                  for(int j = 0; j < cCommonVertices.Size; j++)
                  {
                     bool bFlipped = false;

                     IwVertex pVertex2 = cCommonVertices[j];


                     // The partner is recorded as handled even if the checks below skip it, so it
                     // is not a seed later.
                     vertHash.Add(pVertex2);

                     // A glue earlier in this loop may already have disposed either vertex.
                     if(pVertex1.IsDisposed)
                        continue;

                     if(pVertex2.IsDisposed)
                        continue;

                     if(m_bMakingManifoldSolid)
                     {
                        if(!pVertex1.IsLaminaVertex())
                           continue;

                        if(!pVertex2.IsLaminaVertex())
                           continue;
                     }  

                     IwVector3d cPoint = pVertex1.Point;

                     double dDist = cPoint.DistanceBetween(pVertex2.Point);

                     // Pairs farther apart than the shortest kept edge are not glued; this only
                     // has effect when squeezing recorded a length.
                     if(dDist > dMinLength)
                        continue;

                     if(dDist > m_dSewingTolerance)
                        continue;

                     // The callback picks which vertex survives (bFlipped) and returns a
                     // thickness. The pair is skipped when the thickness exceeds the sewing
                     // tolerance plus both vertex tolerances.
                     m_pSewCallBack.SelectTopologyToKeep(pVertex1, pVertex2, dDist, out dThickness, out bFlipped);

                     if(dThickness > m_dSewingTolerance + pVertex1.Tolerance + pVertex2.Tolerance)
                        continue;

                     bool bTinyEdgeBetween = false;

                     bool bOneEdgeBetween = true;
                     IwEdge pWireEdge = null;

                     // look for a tiny edge between the two vertices
                     pVertex1.GetCommonEdges(pVertex2, cCommonEdges);

                     // Scans the edges joining the two vertices that are shorter than twice their
                     // gap. The first such lamina or wire edge marks a tiny edge to squeeze. A
                     // short edge that is neither lamina nor wire clears both flags, and a short
                     // edge found after a tiny one clears both and stops the scan. With no short
                     // edge, bOneEdgeBetween stays true and the vertices are glued. Example: a gap
                     // of 0.004 and a lamina edge of length 0.006 < 0.008 mark a tiny edge.
                     for(int lEdgeIndex = 0; lEdgeIndex < cCommonEdges.Size; lEdgeIndex++)
                     {
                        IwEdge pEdge = cCommonEdges[lEdgeIndex];

                        IwCurve pEdgeCurve = pEdge.Curve;

                        double dEdgeLength = pEdgeCurve.ApproximateLength(pEdge.Interval, 10);

                        if(dEdgeLength < 2.0*dDist)
                        {
                           if(bTinyEdgeBetween)
                           {
                              bTinyEdgeBetween = false;
                              bOneEdgeBetween = false;
                              break;
                           }

                           if(pEdge.IsLamina() || pEdge.IsWire())
                           {
                              bTinyEdgeBetween = true;
                              bOneEdgeBetween = false;
                              pWireEdge = pEdge;
                           }
                           else
                           {
                              bTinyEdgeBetween = false;
                              bOneEdgeBetween = false;
                           }
                        }
                     }

                     // This option forces a plain glue whatever edges join the pair.
                     if(AlwaysGlueVertices)
                     {
                        bTinyEdgeBetween = false;
                        bOneEdgeBetween = true;
                     }

                     // A tiny edge is handled only when squeezing is enabled; otherwise the pair
                     // is left alone. With both flags cleared, neither branch below acts.
                     if(!bTinyEdgeBetween || m_bSqueezeSmallEdges)
                     {
                        // Flipped keeps pVertex1: the tiny edge is squeezed onto it, or pVertex2
                        // is glued with pVertex1 passed first.
                        if(bFlipped)
                        {
                           if(bTinyEdgeBetween)
                           {
                              pBrepToSew.SqueezeEdge(pWireEdge, pVertex1);

                              if(pWireEdges.FindElement(pWireEdge, out int lDelIndex))
                              {
                                 // The squeezed edge no longer exists, so it is taken out of the
                                 // wire list handed to later glues.
                                 pWireEdges.RemoveAt(lDelIndex, 1);
                              }

                              continue;
                           }
                           else if(bOneEdgeBetween)
                           {
                              pBrepToSew.GlueVertices(pVertex1, pVertex2, pWireEdges);
                           }
                        }
                        else
                        {
                           if(bTinyEdgeBetween)
                           {
                              // Unflipped keeps pVertex2: the tiny edge is squeezed onto it, or
                              // the vertices are glued with pVertex2 passed first.
                              pBrepToSew.SqueezeEdge(pWireEdge, pVertex2);
                              if(pWireEdges.FindElement(pWireEdge, out int lDelIndex))
                                 pWireEdges.RemoveAt(lDelIndex, 1);
                           }
                           else if(bOneEdgeBetween)
                           {
                              pBrepToSew.GlueVertices(pVertex2, pVertex1, pWireEdges);
                           }

                           // The survivor becomes the reference vertex, so later cluster members
                           // are compared with the vertex that still exists.
                           pVertex1 = pVertex2;
                        }
                     }
                  }
               }

               // Vertices are fetched again because gluing removed some.
               pBrepToSew.GetVertices(cVertexArray);

               // now sew the edges that share both vertices
               for(int lIndex2 = 0; lIndex2 < cVertexArray.Size ; lIndex2++)
               {
                  IwVertex pVertex = cVertexArray[lIndex2];

                  // The edges around a vertex are rescanned after every successful glue, because a
                  // glue changes that vertex's edge list.
                  bool bVertexRefine = true;

                  while(bVertexRefine)
                  {
                     bVertexRefine = false;

                     pVertex.GetEdges(cEdgeBuffer);

                     for(int l = 0; l < cEdgeBuffer.Size; l++)
                     {
                        IwEdge pEdge1 = cEdgeBuffer[l];

                        // A null slot is an edge that a glue earlier in this scan removed or
                        // moved.
                        if(pEdge1 == null)
                           continue;

                        if(m_bMakingManifoldSolid && !pEdge1.IsLamina())
                           continue;

                        for(int lEdge2Index = l+1; lEdge2Index <  cEdgeBuffer.Size; lEdge2Index++)
                        {
                           IwEdge pEdgePtr1 = cEdgeBuffer[l];
                           IwEdge pEdgePtr2 = cEdgeBuffer[lEdge2Index];

                           if(pEdgePtr2 == null)
                              continue;

                           if(m_bMakingManifoldSolid && !pEdgePtr2.IsLamina())
                              continue;

                           // pEdgePtr1 does not change inside this inner loop, so a non-lamina
                           // first edge ends the scan for it.
                           if(m_bMakingManifoldSolid && !pEdgePtr1.IsLamina())
                              break;

                           // Both edges meet at pVertex, so requiring the same far vertex means
                           // the pair shares both end vertices.
                           if(pEdgePtr1.GetOtherVertex(pVertex) != pEdgePtr2.GetOtherVertex(pVertex))
                              continue;

                           if(cpOptCanidateEdges != null)
                           {
                              // With candidates given, both edges must be candidates, or edges
                              // that replaced them through earlier glues.
                              if(!cCandidateEdges.FindElement(pEdgePtr2, out int lFoundIndex) || !cCandidateEdges.FindElement(pEdgePtr1, out lFoundIndex))
                                 continue;
                           }

                           IwCurve pCurve1, pCurve2;

                           pCurve1 = pEdgePtr1.Curve;
                           pCurve2 = pEdgePtr2.Curve;

                           IwVector3d crLocation; crLocation = new IwVector3d();

                           double dMaxEdgeGap = m_dSewingTolerance;

                           // The midpoint of edge 1 must drop onto edge 2 within tolerance, or the
                           // pair is not close enough to glue.
                           pCurve1.EvaluatePoint(pEdgePtr1.Interval.Evaluate(0.5), out crLocation);

                           pCurve2.DropPoint(pEdgePtr2.Interval, crLocation, null, dMaxEdgeGap, null, out bool bDropped, out double dCurveParam, out double dGap);

                           if(!bDropped)
                              continue;

                           IwVector3d[] cTangents1, cTangents2;

                           cTangents1 = new IwVector3d[2];
                           cTangents2 = new IwVector3d[2];

                           // First derivatives at matching points decide the sense. A negative
                           // dot, such as (1,0,0) against (-1,0,0), marks edge 2 as opposite and
                           // swaps its interval ends for the distance measurement.
                           pCurve1.Evaluate(pEdgePtr1.Interval.Evaluate(0.5), 1, true, cTangents1);
                           pCurve2.Evaluate(dCurveParam, 1, true, cTangents2);

                           IwOrientationType eSenceOfSecondEdge;

                           eSenceOfSecondEdge = IwOrientationType.SameOrientation;

                           double dEdge2Start = pEdgePtr2.Interval.Min;
                           double dEdge2End = pEdgePtr2.Interval.Max;

                           if(cTangents1[1].Dot(cTangents2[1]) < 0.0)
                           {
                              eSenceOfSecondEdge = IwOrientationType.OppositeOrientation;
                              double dTemp = dEdge2Start;
                              dEdge2Start = dEdge2End;
                              dEdge2End = dTemp;
                           }

                           double dMaxDistance;

                           // The coarse check samples 10 points and rejects the pair if any gap
                           // exceeds the tolerance.
                           pCurve1.CurveMaxDistanceBetween(pEdgePtr1.Interval, pCurve2, dEdge2Start, dEdge2End, 10, dMaxEdgeGap, out dMaxDistance);

                           if(dMaxDistance > dMaxEdgeGap)
                              continue;

                           // The second measurement, with a sample count argument of 0, allows up
                           // to 10 times the tolerance. Example: a tolerance of 0.01 passes a
                           // second reading of 0.05 but rejects 0.12.
                           if(!m_bFastEdgeCompare)
                           {
                              pCurve1.CurveMaxDistanceBetween(pEdgePtr1.Interval, pCurve2, dEdge2Start, dEdge2End, 0, dMaxEdgeGap, out dMaxDistance);

                              if(dMaxDistance > dMaxEdgeGap * 10)
                                 continue;
                           }

                           if(dMaxDistance > rdMaxEdgeGap)
                              rdMaxEdgeGap = dMaxDistance;

                           // The callback picks which edge survives. The pair is skipped when the
                           // returned thickness exceeds twice the sewing tolerance.
                           m_pSewCallBack.SelectTopologyToKeep(pEdgePtr1, pEdgePtr2, dMaxDistance, out double dEdgeThickness, out bool bFlipped2);

                           if(dEdgeThickness > m_dSewingTolerance*2.0)
                              continue;

                           if(bFlipped2)
                           {
                              // Faces of both edges go into the whisker set before gluing, since
                              // the glue can collapse them.
                              pEdgePtr2.GetFaces(cEdgeFaces); // get the faces and throw them in the hash to remove later

                              for(int i = 0; i < cEdgeFaces.Size; i++)
                                 cEdgesWhiskerFaces.AddUnique(cEdgeFaces[i]);

                              pEdge1.GetFaces(cEdgeFaces); // get the faces and throw them in the hash to remove later

                              for(int i = 0; i < cEdgeFaces.Size; i++)
                                 cEdgesWhiskerFaces.AddUnique(cEdgeFaces[i]);

                              // Edge 2 is removed by the glue, so its slot is cleared before the
                              // call.
                              cEdgeBuffer[lEdge2Index] = null; // to be deleted by the glue process

                              try
                              {
                                 pBrepToSew.GlueEdgesGeneral(pEdgePtr1, eSenceOfSecondEdge, dMaxDistance, false, pEdgePtr2);

                                 // A successful glue ends this scan so the vertex's edges are
                                 // fetched again.
                                 bVertexRefine = true;
                              }
                              catch
                              {
                                 if(!m_bIgnoreProblems)
                                    IwAssert.Fails();
                              }
                           }
                           else
                           {
                              pEdgePtr2.GetFaces(cEdgeFaces); // get the faces and throw them in the hash

                              for(int i = 0; i < cEdgeFaces.Size; i++)
                                 cEdgesWhiskerFaces.AddUnique(cEdgeFaces[i]);

                              pEdge1.GetFaces(cEdgeFaces); // get the faces and throw them in the hash

                              for(int i = 0; i < cEdgeFaces.Size; i++)
                                 cEdgesWhiskerFaces.AddUnique(cEdgeFaces[i]);

                              // Edge 2 survives, so it moves into slot l and the slot of the
                              // absorbed edge 1 is cleared.
                              cEdgeBuffer[l] = pEdgePtr2;
                              cEdgeBuffer[lEdge2Index] = null; // to be deleted by the glue process

                              try
                              {
                                 pBrepToSew.GlueEdgesGeneral(pEdgePtr2, eSenceOfSecondEdge, dMaxDistance, false, pEdge1);

                                 // pEdge1 follows the survivor so the candidate list below records
                                 // the edge that still exists.
                                 pEdge1 = pEdgePtr2;

                                 bVertexRefine = true;
                              }
                              catch
                              {
                                 if(!m_bIgnoreProblems)
                                    IwAssert.Fails();
                              }
                           }

                           // The survivor joins the candidates so later stages and rounds still
                           // accept it.
                           if(cpOptCanidateEdges != null)
                              cCandidateEdges.Add(pEdge1);

                           // Every pair that passed the checks is counted, including one whose
                           // glue threw while problems were being ignored.
                           rlSewnEdges++;

                           if(bVertexRefine)
                              break;
                        } // for

                        if(bVertexRefine)
                           break;
                     } // for
                  } // while

               } // for

               // The edge tree for splitting holds lamina edges only, limited to candidates when
               // given, within the current brep extent.
               IwExtent3d cBrepExtents = new IwExtent3d();
               pBrepToSew.CalculateBoundingBox(ref cBrepExtents, false);

               pBrepToSew.GetEdges(cBrepEdges);

               var pEdgeTree = new IwTree<IwEdge>(cBrepExtents);

               IwAssert.NotNull(pEdgeTree);

               for(int lEdgeIndex = 0; lEdgeIndex < cBrepEdges.Size; lEdgeIndex++)
               {
                  IwEdge pEdge = cBrepEdges[lEdgeIndex];
                  if(cpOptCanidateEdges != null)
                  {
                     if(!cCandidateEdges.FindElement(pEdge, out int lFoundIndex))
                        continue;
                  }

                  if(!pEdge.IsLamina())
                     continue;

                  IwExtent3d cBoundingBox = new IwExtent3d();
                  pEdge.Curve.CalculateBoundingBox(pEdge.Interval, ref cBoundingBox);

                  pEdgeTree.AddToSpatialTree(cBoundingBox, pEdge);
               }


               IwTArray<IwEdge> cSplitEdgeList = new IwTArray<IwEdge>();

               cCommonVertices.ReSet();


               pBrepToSew.GetVertices(cVertexArray);

               // New vertices from splits are collected in cCommonVertices, which was reset above,
               // so its size tells whether this round split anything.
               if(m_bSplitEdgesWithVertices)
               {
                  for(int lVertexIndex = 0; lVertexIndex < cVertexArray.Size; lVertexIndex++)
                  {
               
                     IwVertex pVertex = cVertexArray[lVertexIndex];

                     if(cpOptCanidateVertices != null)
                     {
                        if(!cpOptCanidateVertices.FindElement(pVertex, out int lIndex))
                           continue;
                     }

                     // Only lamina vertices split edges, because they are the ones still missing a
                     // partner along an open boundary.
                     if(!pVertex.IsLaminaVertex())
                        continue;

                     IwExtent3d cBoxToSearch = new IwExtent3d(pVertex.Point);
                     // The search box is widened by the vertex tolerance plus the sewing tolerance
                     // around the vertex point.
                     cBoxToSearch.ExpandAbsolute(pVertex.Tolerance + m_dSewingTolerance);

                     pEdgeTree.GetObjectsInBox(cBoxToSearch, cSplitEdgeList);

                     for(int lIndex2 = 0; lIndex2 < cSplitEdgeList.Size; lIndex2++)
                     {
                        IwEdge pEdge = cSplitEdgeList[lIndex2];

                        if(!pEdge.IsLamina())
                           continue;

                        // The split test uses the larger of the vertex tolerance and the sewing
                        // tolerance, plus the edge's own tolerance inside the split helper.
                        double dMaxTol = Math.Max(pVertex.Tolerance, m_dSewingTolerance);

                        my_test_and_split_edge(pEdge, pVertex.Point, dMaxTol, out IwVertex pNewVertex, out IwEdge pNewEdge);

                        if(pNewVertex != null)
                        {
                           // The new vertex takes the larger of the two tolerances.
                           double dNewTol = Math.Max(pVertex.Tolerance, pNewVertex.Tolerance);

                           pNewVertex.Tolerance = dNewTol;

                           cCommonVertices.Add(pNewVertex);
                        }

                        if(pNewEdge != null)
                        {
                           IwExtent3d cNewEdgeExtents = new IwExtent3d();
                           pNewEdge.Curve.CalculateBoundingBox(pNewEdge.Interval, ref cNewEdgeExtents);

                           // The new piece is added to the tree so vertices later in this round
                           // can split it too. The original edge keeps its old tree box.
                           pEdgeTree.AddToSpatialTree(cNewEdgeExtents, pNewEdge);
                        }

                     } // for

                  } // for

               } // if

               // Any split means the next round may find new vertex and edge pairs, so the outer
               // loop runs again, up to its cap.
               if(cCommonVertices.Size != 0)
                  bRefineHit = true;

            }// while


            // Lamina edges are counted after all rounds; this is the figure the drivers use to
            // stop raising the tolerance.
            pBrepToSew.GetEdges(cBrepEdges);

            for(int lIndex = 0; lIndex < cBrepEdges.Size; lIndex++)
            {
               IwEdge pEdge = cBrepEdges[lIndex];

               if(pEdge.IsLamina())
                  rlLaminaEdges++;
            }


            IwTArray<IwRegion> cRegions = new IwTArray<IwRegion>();

            if(m_bDoRegionNesting)
            {
               pBrepToSew.DoShellAndRegionFixup();

               pBrepToSew.GetRegions(cRegions);

               // The infinite region is located only when fixup produced more than one region.
               if(cRegions.Size > 1)
               {
                  bool bOldEigingSetting = pBrepToSew.EditingEnabled;

                  // Editing is switched off for this call and restored in the finally block even
                  // if it throws.
                  pBrepToSew.EditingEnabled = false;
                  try
                  {
                     pBrepToSew.FindAndSetInfiniteRegion(null);
                  }
                  finally
                  {
                     pBrepToSew.EditingEnabled = bOldEigingSetting;
                  }
               }
            }

            IwTArray<IwFace> cBrokenFaces = new IwTArray<IwFace>();

            // Without whisker faces there is nothing to check, and the method returns here before
            // the optional validation.
            int lWhiskerTotal = cWhiskerFaces.Size;

            if(lWhiskerTotal == 0)
               return;

            // clean it up
            int lNumThreads = Environment.ProcessorCount;
                      
            // create a Partitioner
            Partitioner<Tuple<int,int>> rangePartitioner;
            // Chunk size is the face count divided by the processor count, at least 1. Example:
            // 100 faces on 8 processors gives chunks of 12: [0,12), [12,24), …, [96,100).
            rangePartitioner = Partitioner.Create(0, lWhiskerTotal, Math.Max(1, lWhiskerTotal / lNumThreads));

            // Loop over the partitions in parallel.
            Parallel.ForEach(rangePartitioner, (range, loopState) => FindBrokenWhiskerFaces(range, loopState, cWhiskerFaces, cBrokenFaces));

            // Faces are deleted only after the parallel search finishes, on this thread, so the
            // workers only read the brep.
            if(cBrokenFaces.Size > 0)
            {
               foreach(IwFace pFaceToDelete in cBrokenFaces)
               {
                  pBrepToSew.DeleteFace(pFaceToDelete);
               }
            }

            // Validation runs only on this path, after broken faces are deleted.
            if(m_bValidateResult)
               pBrepToSew.ValidatePointers();
         }
         finally
         {
            // Runs on every exit, including the early return and exceptions.
            pBrepToSew.EditingEnabled = bOldEditingEnabled;
         }
      }

      /// <summary>
      /// Worker of the broken-face check after sewing: a face of cWhiskerFaces[range) is broken when
      /// it is still in the brep but has no edge left that it uses only once, i.e. squeezing and
      /// gluing collapsed it into whiskers (or it has vertex loops only).
      /// </summary>
      private static void FindBrokenWhiskerFaces
      (
         Tuple<int,int> range,
         ParallelLoopState loopState,
         IwTArray<IwFace> cWhiskerFaces,
         IwTArray<IwFace> rBrokenFaces
      )
      {
         // Each worker has its own edge buffer, because the buffer is overwritten per face.
         IwTArray<IwEdge> cFaceEdges = new IwTArray<IwEdge>();

         for(int i = range.Item1; i < range.Item2; i++)
         {
            IwFace pFace = cWhiskerFaces[i];

            // Faces disposed during sewing are skipped.
            if(pFace == null || pFace.IsDisposed)
               continue;

            pFace.GetEdges(cFaceEdges);

            bool bBroken = true;

            // The scan stops at the first edge used once by the face. Example: a face whose every
            // edge appears twice in its own loops, after its boundary was glued onto itself, stays
            // broken.
            for(int j = 0; j < cFaceEdges.Size && bBroken; j++)
               if(cFaceEdges[j].GetNumberFaceOccurances(pFace) == 1)
                  bBroken = false;

            if(bBroken)
            {
               // Workers append concurrently, so adding to the shared list is locked.
               lock(rBrokenFaces)
                  rBrokenFaces.Add(pFace);
            }
         }
      }

      /// <summary>
      /// Sews toward a closed manifold solid with a tolerance that starts at brep tolerance / 10
      /// and doubles while it stays below diagonal / 200. Example: a brep tolerance of 0.01 and a
      /// diagonal of 100 give passes at 0.001, 0.002, …, 0.256, which is at most 9. The sewn counts
      /// are summed and the largest vertex and edge gaps over all passes are kept. rbProducesASolid
      /// is set only when no lamina edges remain and region nesting leaves more than one region.
      /// </summary>
      public static void SewIntoSolid
      (
         IwBrep pBrepToSew,
         ParallelOptions parallelOptions,
         out bool rbProducesASolid,
         out int rlSewnEdges,
         out double rdMaxVertexGap,
         out double rdMaxEdgeGap
      )
      {
         rbProducesASolid = false;

         rlSewnEdges = 0;
         rdMaxVertexGap = 0.0;
         rdMaxEdgeGap = 0.0;

         IwExtent3d cBoundingBox = new IwExtent3d();

         pBrepToSew.CalculateBoundingBox(ref cBoundingBox, false);

         IwVector3d cDiagonal = cBoundingBox.DiagonalVector;

         double dDiagonal = cDiagonal.Length();

         double dTol3D = pBrepToSew.Tolerance / 10.0;

         // Starts at 0 so that, if the loop never runs, the region test below still happens.
         int lNumLaminaEdges = 0;

         for(; dTol3D < dDiagonal / 200.0; dTol3D *= 2.0)
         {
            IwSewCallBack pSewCallBack = new IwSewCallBack();

            IwSew cSew = new IwSew(pSewCallBack, dTol3D, true, false);

            cSew.m_bFastEdgeCompare = true;
            cSew.m_bSplitEdgesWithVertices = true;
            // Manifold-solid mode limits sewing to lamina edges and vertices, so shared edges are
            // never glued a third time.
            cSew.m_bMakingManifoldSolid = true;

            double dNewMaxVertexGap;
            double dNewMaxEdgeGap;

            cSew.DoSewing(pBrepToSew, parallelOptions, null, null, out int lSelSewnEdges, out lNumLaminaEdges, out dNewMaxVertexGap, out dNewMaxEdgeGap);

            if(dNewMaxVertexGap > rdMaxVertexGap)
               rdMaxVertexGap = dNewMaxVertexGap;

            if(dNewMaxEdgeGap > rdMaxEdgeGap)
               rdMaxEdgeGap = dNewMaxEdgeGap;

            rlSewnEdges += lSelSewnEdges;

            // The tolerance stops growing once a pass closes every lamina edge.
            if(lNumLaminaEdges == 0)
               break;
         }

         if(lNumLaminaEdges == 0)
         {
            IwTArray<IwRegion> cDegenerateCoStarters = new IwTArray<IwRegion>();

            pBrepToSew.GetRegions(cDegenerateCoStarters);

            // More than one region after nesting fixup is taken as enclosing a solid.
            if(cDegenerateCoStarters.Size > 1)
               rbProducesASolid = true;
         }

         return;
      }

      /// <summary>
      /// Sews into a shell with a tolerance that starts at brep tolerance / 2 and doubles while
      /// below diagonal × dMaxSewingRatio. Example: a tolerance of 0.01, a ratio of 0.001 and a
      /// diagonal of 100 give passes at 0.005, 0.01, 0.02, 0.04 and 0.08. No region nesting is
      /// done. Sewn counts are summed and the largest gaps kept, stopping early when no lamina
      /// edges remain.
      /// </summary>
      public static void SewIntoShell
      (
         IwBrep pBrepToSew,
         ParallelOptions parallelOptions,
         bool bShellIsWellFormed,
         double dMaxSewingRatio,
         out int rlSewnEdges,
         out double rdMaxVertexGap,
         out double rdMaxEdgeGap
      )
      {
         rlSewnEdges = 0;
         rdMaxVertexGap = 0.0;
         rdMaxEdgeGap = 0.0;

         IwExtent3d cBoundingBox = new IwExtent3d();

         pBrepToSew.CalculateBoundingBox(ref cBoundingBox, false);

         IwVector3d cDiagonal = cBoundingBox.DiagonalVector;

         double dDiagonal = cDiagonal.Length();

         double dTol3D = pBrepToSew.Tolerance / 2.0;

         int lNumLaminaEdges;

         for(; dTol3D < dDiagonal * dMaxSewingRatio; dTol3D *= 2.0)
         {
            IwSewCallBack pSewCallBack = new IwSewCallBack();

            IwSew cSew = new IwSew(pSewCallBack, dTol3D, false, false);

            cSew.m_bDoRegionNesting = false;
            cSew.m_bFastEdgeCompare = false;
            // For a shell described as well formed, a failing edge glue raises an assertion;
            // otherwise failures are ignored and sewing goes on.
            if(bShellIsWellFormed)
               cSew.m_bIgnoreProblems = false;
            else
               cSew.m_bIgnoreProblems = true;
            cSew.m_bValidateResult = false;
            cSew.m_bSqueezeSmallEdges = false;

            double dNewMaxVertexGap;
            double dNewMaxEdgeGap;

            cSew.DoSewing(pBrepToSew, parallelOptions, null, null, out int lSelSewnEdges, out lNumLaminaEdges, out dNewMaxVertexGap, out dNewMaxEdgeGap);

            if(dNewMaxVertexGap > rdMaxVertexGap)
               rdMaxVertexGap = dNewMaxVertexGap;

            if(dNewMaxEdgeGap > rdMaxEdgeGap)
               rdMaxEdgeGap = dNewMaxEdgeGap;

            rlSewnEdges += lSelSewnEdges;

            if(lNumLaminaEdges == 0)
               break;
         }

         return;
      }

      /// <summary>
      /// Spreads the orientation of pStartFace to every face reachable from it, flipping faces with
      /// SwapUV and listing them in rFlippedFaces. Faces are visited depth-first from a stack and
      /// marked once. Across manifold edges the radial neighbour is taken and flipped when its
      /// faceuse is opposite. Across other edges, sample points are matched against nearby lamina
      /// edges through a tree of edge boxes, with checks on interior position, tangent direction
      /// and binormal direction.
      /// </summary>
      public void UnifyNormals
      (
         // orient pBrep using given face
         IwBrep pBrepToOrient,
         IwFace pStartFace,
         int lNumSamples,
         // get flipped face array
         IwTArray<IwFace> rFlippedFaces
      )
      {
        rFlippedFaces.ReSet();

         // A new mark is taken; marked faces are those already reached, so each face is flipped at
         // most once.
         int lSearchMark = pBrepToOrient.NewMark();

         IwExtent3d cBrepExtents = new IwExtent3d();
         pBrepToOrient.CalculateBoundingBox(ref cBrepExtents, false);

         IwTArray<IwFace> pFaceList = new IwTArray<IwFace>(256);
         IwTArray<IwEdge> pBrepEdges = new IwTArray<IwEdge>(256);

         pBrepToOrient.GetEdges(pBrepEdges);

         // The tree holds every edge, and the lamina filter is applied when it is queried.
         IwTree<IwEdge> pEdgeTree =  new IwTree<IwEdge>(cBrepExtents);

         IwAssert.NotNull(pEdgeTree);

         for(int lWorkIndex = 0; lWorkIndex < pBrepEdges.Size; lWorkIndex++)
         {
            IwEdge pEdge = pBrepEdges[lWorkIndex];

            // process line for overlap test
            IwExtent3d cBoundingBox = new IwExtent3d();
            pEdge.Curve.CalculateBoundingBox(pEdge.Interval, ref cBoundingBox);

            pEdgeTree.AddToSpatialTree(cBoundingBox, pEdge);
         }

         pFaceList.Add(pStartFace);
         // The start face is marked so no neighbour adds it back.
         pStartFace.Mark();

         IwTArray<IwEdgeuse> pWorkEdgeuses = new IwTArray<IwEdgeuse>(256);
         IwTArray<IwEdge> pObjects = new IwTArray<IwEdge>(256);

         while(pFaceList.Size > 0)
         {
            // Taking the last element makes the traversal depth-first.
            IwFace pFace = pFaceList.LastElement;

            pFaceList.RemoveLast();

            IwFaceuse pPrimaryFaceUse = pFace.UpwardFaceuse;

            pPrimaryFaceUse.GetEdgeuses(pWorkEdgeuses);

            for(int lEUIndex = 0; lEUIndex < pWorkEdgeuses.Size; lEUIndex++)
            {
               IwEdgeuse pEU = pWorkEdgeuses[lEUIndex];

               if(pEU.Edge.IsManifold())
               {
                  IwEdgeuse pRadialEU = pEU.Radial;

                  IwFace pNeighborFace = pRadialEU.Faceuse.Face;

                  if(pNeighborFace.IsMarked())
                     continue;

                  // orientation check
                  IwVector3d cOrigin = new IwVector3d();
                  IwVector3d cNeighborBinormal = new IwVector3d();
                  IwVector3d cBinormal = new IwVector3d();

                  IwVector2d cUVWTangent1 = new IwVector2d();
                  IwVector2d cUVWTangent2 = new IwVector2d();

                  IwExtent1d cEUInterval = pEU.Edge.Interval;

                  // Both binormals are evaluated at the same parameter of the shared edge's
                  // interval, so they can be compared.
                  pRadialEU.EvaluateBinormal
                  (
                     cEUInterval.Evaluate(0.45678),
                     false,
                     out cOrigin,
                     out cNeighborBinormal,
                     out IwVector3d cTemp1,
                     out IwVector3d cTemp2,
                     out cUVWTangent1
                  );

                  pEU.EvaluateBinormal
                  (
                     cEUInterval.Evaluate(0.45678),
                     false,
                     out cOrigin,
                     out cBinormal,
                     out cTemp1,
                     out cTemp2,
                     out cUVWTangent2
                  );

                  // The angle is in radians; the 20° threshold below is about 0.349.
                  cNeighborBinormal.AngleBetweenInRadians(cBinormal, out double dAngle);

                  // skip neighbours whose binormals are almost parallel
                  if(dAngle < 20.0 * Math.PI / 180.0)
                     continue;


                  // The neighbour is flipped only when its own faceuse is opposite.
                  if(pRadialEU.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
                  {
                     rFlippedFaces.Add(pNeighborFace);
                     pNeighborFace.SwapUV();
                  }

                  // A neighbour is marked whether or not it was flipped. A neighbour skipped for a
                  // small angle stays unmarked and can still be reached from another face.
                  pNeighborFace.Mark();
                  pFaceList.Add(pNeighborFace);

               }
               else
               {
                  for(int lSampleIndex = 0; lSampleIndex < lNumSamples; lSampleIndex++)
                  {
                     // Samples stay strictly inside the edge. Example: with 3 samples the
                     // parameters are 1/5, 2/5 and 3/5.
                     double dParameter = (lSampleIndex + 1.0) / (lNumSamples + 2.0);

                     IwVector3d cValue = new IwVector3d();
                     IwVector3d cEUTangent = new IwVector3d();

                     IwExtent1d cEUInterval = pEU.Edge.Interval;

                     pEU.NormalizedEvaluate
                     (
                        dParameter,
                        false,
                        ref cValue,
                        ref cEUTangent
                     );

                     IwExtent3d cEUPointBox = new IwExtent3d(cValue);
                     // Nearby edges are searched within the sewing tolerance of the sample point.
                     cEUPointBox.ExpandAbsolute(m_dSewingTolerance);

                     pEdgeTree.GetObjectsInBox(cEUPointBox, pObjects);

                     for(int lObjIndex = 0; lObjIndex < pObjects.Size; lObjIndex++)
                     {
                        IwEdge pEdge = pObjects[lObjIndex];

                        if(!pEdge.IsLamina())
                           continue;

                        IwEdgeuse pNewEU = pEdge.PrimaryEdgeuse;

                        if(pNewEU.Face.IsMarked())
                           continue;

                        IwExtent1d cInterval = pEdge.Interval;

                        pEdge.Curve.DropPoint(cInterval, cValue, null, m_dSewingTolerance, null, out bool result, out double dNeighborCParam, out double dDistance);

                        if(!result)
                           continue;

                        // The projection must land inside the middle 96% of the other edge.
                        // Example: on an interval [0,10] a parameter of 0.1 inverts to 0.01 and is
                        // rejected.
                        cInterval.Inversion(dNeighborCParam, out double dInv);

                        if(dInv < 0.02 || dInv > 0.98)
                           continue;

                        IwVector3d[] cEdgeTangents = new IwVector3d[2];

                        pEdge.Curve.Evaluate(dNeighborCParam, 1, true, cEdgeTangents);

                        // determine cross angle
                        cEdgeTangents[1].AngleBetweenInRadians(cEUTangent, out double dCross);

                        // After conversion to degrees, only edges within 5° of parallel or
                        // antiparallel to the sample tangent go on.
                        dCross = dCross * 180.0 / Math.PI;

                        if(dCross > 5.0 && dCross < 175.0)
                           continue;

                        // When the tangents point the same way, the mate edgeuse is used, so the
                        // binormal compared below comes from the other side of that edge.
                        if(cEdgeTangents[1].Dot(cEUTangent) > 0.0)
                           pNewEU = pNewEU.Mate;

                        IwVector3d cValue1 = new IwVector3d();
                        IwVector3d cN1 = new IwVector3d();
                        IwVector3d cN0 = new IwVector3d();

                        pNewEU.EvaluateBinormal
                        (
                           dNeighborCParam,
                           false,
                           out cValue1,
                           out cN1
                        );

                        pEU.EvaluateBinormal
                        (
                           cEUInterval.Evaluate(dParameter),
                           false,
                           out cValue1,
                           out cN0
                        );

                        // check direction
                        if(cN1.Dot(cN0) > 0.0)
                           continue;

                        // Reached only when the two binormals do not point the same way, which is
                        // taken as the faces lying side by side.
                        IwFace pNewFace = pNewEU.Faceuse.Face;

                        if(pNewEU.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
                        {
                           rFlippedFaces.Add(pNewFace);
                           pNewFace.SwapUV();
                        }

                        pNewFace.Mark();
                        pFaceList.Add(pNewFace);
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Collects the faces directly around crOriginalFaces, one layer only: the given faces are
      /// popped from the work list but ring faces are never pushed. rSameOrientation holds one flag
      /// per added ring face. Manifold neighbours come through radial edgeuses; other edges go
      /// through FindAdjacentEdgeuses and the edge tree. The tree is built when pEdgeTree is null
      /// and handed back through ref so later calls reuse it.
      /// </summary>
      public void SelectRing
      (
         // orient pBrep using given face
         IwBrep pBrepToOrient,
         // original faces
         IwTArray<IwFace> crOriginalFaces,
         // processed faces
         HashSet<IwFace> rProcessedFaces,
         int lNumSamples,
         // hash data for skip edges
         HashSet<IwEdge> skipEdgesHash,
         // ring faces
         IwTArray<IwFace> rRingFaces,
         IwTArray<bool> rSameOrientation,
         // output
         ref IwTree<IwEdge> pEdgeTree
      )
      {
         rRingFaces.ReSet();
         rSameOrientation.ReSet();

         // A new mark, so the marks set here distinguish faces of this call.
         int lSearchMark = pBrepToOrient.NewMark();

         IwTArray<IwFace> pFaceList = new IwTArray<IwFace>(256);
         IwTArray<IwEdge> pBrepEdges = new IwTArray<IwEdge>(256);

         IwTArray<IwEdgeuse> pWorkEdgeuses;
         IwTArray<IwEdge> pObjects;

         IwTArray<IwEdgeuse> pRingEdgeuses;
         IwTArray<double> pBinormalAngle;
         IwTArray<bool> pSurfacesSameDirection;

         if(pEdgeTree == null)
         {
            IwExtent3d cBrepExtents = new IwExtent3d();

            pBrepToOrient.CalculateBoundingBox(ref cBrepExtents, true);

            // The tree extent is widened by 100 times the brep tolerance around the brep box.
            cBrepExtents.ExpandAbsolute(pBrepToOrient.Tolerance*100);
            
            pBrepToOrient.GetEdges(pBrepEdges);

            pEdgeTree = new IwTree<IwEdge>(cBrepExtents);

            IwAssert.NotNull(pEdgeTree);

            for(int lWorkIndex = 0; lWorkIndex < pBrepEdges.Size; lWorkIndex++)
            {
               IwEdge pEdge = pBrepEdges[lWorkIndex];

               // Edges already in the skip set when the tree is built never enter it, so later
               // searches cannot find them.
               if(skipEdgesHash.Contains(pEdge))
                  continue;

               // process line for overlap test
               IwExtent3d cBoundingBox = new IwExtent3d();
               pEdge.Curve.CalculateBoundingBox(pEdge.Interval, ref cBoundingBox);

               pEdgeTree.AddToSpatialTree(cBoundingBox, pEdge);
            }
         }

         for(int i = 0; i < crOriginalFaces.Size; i++)
            // start paint
            crOriginalFaces[i].Mark();

         int lAddIndex = pFaceList.Append(crOriginalFaces);

         pWorkEdgeuses = new IwTArray<IwEdgeuse>(256);
         pObjects = new IwTArray<IwEdge>(256);
         pRingEdgeuses = new IwTArray<IwEdgeuse>(32);
         pBinormalAngle = new IwTArray<double>(32);
         pSurfacesSameDirection = new IwTArray<bool>(32);

         // Only the original faces are examined; ring faces are added to the output, not to this
         // list.
         while(pFaceList.Size > 0)
         {
            IwFace pFace = pFaceList.LastElement;

            pFaceList.RemoveLast();

            IwFaceuse pPrimaryFaceUse = pFace.UpwardFaceuse;

            pPrimaryFaceUse.GetEdgeuses(pWorkEdgeuses);

            for(int lEUIndex = 0; lEUIndex < pWorkEdgeuses.Size; lEUIndex++)
            {
               IwEdgeuse pEU = pWorkEdgeuses[lEUIndex];

               if(pEU.Edge.IsManifold())
               {
                  IwEdgeuse pManifoldSearchEU = pEU.Radial;

                  IwFace pNeighborFace = pManifoldSearchEU.Faceuse.Face;

                  if(pNeighborFace.IsMarked())
                     continue;

                  // Faces already processed by an earlier ring are not added again.
                  if(rProcessedFaces.Contains(pNeighborFace))
                     continue;

                  // orientation check
                  IwVector3d cOrigin = new IwVector3d();
                  IwVector3d cNeighborBinormal = new IwVector3d();
                  IwVector3d cBinormal = new IwVector3d();

                  IwVector2d cUVWTangent1 = new IwVector2d();
                  IwVector2d cUVWTangent2 = new IwVector2d();

                  IwExtent1d cEUInterval = pEU.Edge.Interval;

                  pManifoldSearchEU.EvaluateBinormal
                  (
                     cEUInterval.Evaluate(0.45678),
                     false,
                     out cOrigin,
                     out cNeighborBinormal,
                     out IwVector3d cTemp1,
                     out IwVector3d cTemp2,
                     out cUVWTangent1
                  );

                  pEU.EvaluateBinormal
                  (
                     cEUInterval.Evaluate(0.45678),
                     false,
                     out cOrigin,
                     out cBinormal,
                     out cTemp1,
                     out cTemp2,
                     out cUVWTangent2
                  );

                  cNeighborBinormal.AngleBetweenInRadians(cBinormal, out double dAngle);

                  // skip neighbours whose binormals are almost parallel
                  if(dAngle < 20.0*Math.PI/180.0)
                     continue;

                  // One flag is added for each ring face, keeping rSameOrientation in step with
                  // rRingFaces.
                  if(pManifoldSearchEU.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
                  {
                     rSameOrientation.Add(false);
                  }
                  else
                  {
                     rSameOrientation.Add(true);
                  }

                  // Marking stops the same neighbour being added again through another manifold
                  // edge of the face.
                  pNeighborFace.Mark();
                  rRingFaces.Add(pNeighborFace);
               }
               else
               {
                  IwEdge pEdge = pEU.Edge;

                  if(skipEdgesHash.Contains(pEdge))
                     continue;

                  // Each non-manifold edge is processed once across every SelectRing call sharing
                  // this skip set.
                  bool bInserted = skipEdgesHash.Add(pEdge);

                  bool bNonManifold = false;

                  FindAdjacentEdgeuses
                  (
                     pEU,
                     pEdgeTree,
                     rProcessedFaces,
                     lNumSamples,
                     pRingEdgeuses,
                     pBinormalAngle,
                     pSurfacesSameDirection,
                     bNonManifold,
                     pObjects
                  );

                  if(bNonManifold)
                     continue;

                  for(int i = 0; i < pRingEdgeuses.Size; i++)
                  {
                     IwEdgeuse pNewEU = pRingEdgeuses[i];

                     // Angles from FindAdjacentEdgeuses are in degrees; edgeuses whose binormals
                     // differ by less than 80° are not taken into the ring.
                     if(pBinormalAngle[i] < 80.0)
                        continue;

                     // flipped
                     if(!pSurfacesSameDirection[i])
                     {
                        rSameOrientation.Add(false);
                     }
                     else
                     {
                        rSameOrientation.Add(true);
                     }

                     IwFace pNewFace = pNewEU.Face;

                     pNewFace.Mark();
                     rRingFaces.Add(pNewFace);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Splits faces reached from pStartFace into those oriented like it (rAdjacentFaces, which
      /// includes the start) and those oriented opposite (rOppOrientedFaces). It alternates ring
      /// searches from the like set and from the opposite set. A flag from a ring of opposite faces
      /// is inverted, since a face matching an opposite face is opposite to the start. Example: if
      /// B is opposite to A and C is opposite to B, C lands with A. The loop ends when both ring
      /// calls of a pass return no faces. rProcessedFaces and the tree are shared with the caller.
      /// </summary>
      public void FindAdjFacesOfSameOrient
      (
         // orient pBrep using given face
         IwBrep pBrepToOrient,
         IwFace pStartFace,
         int lNumSamples,
         // processed faces
         HashSet<IwFace> rProcessedFaces,
         // output
         ref IwTree<IwEdge> pEdgeTree,
         // get same oriented face array
         IwTArray<IwFace> rAdjacentFaces,
         // get opp oriented face array
         IwTArray<IwFace> rOppOrientedFaces
      )
      {
         rOppOrientedFaces.ReSet();
         rAdjacentFaces.ReSet();

         rAdjacentFaces.Add(pStartFace);

         IwTArray<IwFace> pRingFaces = new IwTArray<IwFace>(32);
         IwTArray<IwFace> pBoundaryFaces = new IwTArray<IwFace>(32);
         IwTArray<IwFace> pSearchFaces = new IwTArray<IwFace>(32);
         IwTArray<bool> pSameOrientation = new IwTArray<bool>(32);

         pBoundaryFaces.Add(pStartFace);

         // The start face counts as processed so no ring adds it to either output.
         bool b1 = rProcessedFaces.Add(pStartFace);

         // The skip set is shared by every SelectRing call of this search, so each non-manifold
         // edge is expanded once.
         HashSet<IwEdge> skipEdgesHash = new HashSet<IwEdge>();

         bool bFinished = false;

         while(!bFinished)
         {
            // A pass ends the search only when neither ring call returns a face.
            bFinished = true;

            SelectRing
            (
               pBrepToOrient,
               pBoundaryFaces,
               rProcessedFaces,
               lNumSamples,
               skipEdgesHash,
               pRingFaces,
               pSameOrientation,
               ref pEdgeTree
            );

            // The outer loop continues while either ring call returns at least one face.
            if(pRingFaces.Size > 0)
               bFinished = false;

            for(int i = 0; i < pRingFaces.Size; i++)
            {
               IwFace pFace = pRingFaces[i];

               // A face already processed is not placed again, so its first classification wins.
               if(!rProcessedFaces.Contains(pFace))
               {
                  if(pSameOrientation[i])
                  {
                     rAdjacentFaces.Add(pFace);
                     pBoundaryFaces.Add(pFace);
                  }
                  else
                  {
                     rOppOrientedFaces.Add(pFace);
                     pSearchFaces.Add(pFace);
                  }


                  rProcessedFaces.Add(pFace);
               }
            }

            // A ring is now grown from the faces found opposite to the start.
            SelectRing
            (
               pBrepToOrient,
               pSearchFaces,
               rProcessedFaces,
               lNumSamples,
               skipEdgesHash,
               pRingFaces,
               pSameOrientation,
               ref pEdgeTree
            );

            if(pRingFaces.Size > 0)
               bFinished = false;


            for(int i = 0; i < pRingFaces.Size; i++)
            {
               IwFace pFace = pRingFaces[i];

               if(!rProcessedFaces.Contains(pFace))
               {
                  // Flags are inverted here because they are relative to faces that are themselves
                  // opposite to the start.
                  if(!pSameOrientation[i])
                  {
                     rAdjacentFaces.Add(pFace);
                     pBoundaryFaces.Add(pFace);
                  }
                  else
                  {
                     rOppOrientedFaces.Add(pFace);
                     pSearchFaces.Add(pFace);
                  }

                  rProcessedFaces.Add(pFace);
               }
            }
         }
      }

      /// <summary>
      /// Gathers edgeuses of other faces meeting pEU's edge into three parallel outputs: the
      /// edgeuse, the binormal angle in degrees, and whether the two surfaces face the same way.
      /// Radial edgeuses of the same edge come first, when the edge is not lamina. Then edges found
      /// near sample points along pEU are added, projected within tolerance and nearly parallel.
      /// rObjects is scratch space for the tree query.
      /// </summary>
      public void FindAdjacentEdgeuses
      (
         // given edgeuses
         IwEdgeuse pEU,
         //given atree
         IwTree<IwEdge> pEdgeTree,
         //give processed faces
         HashSet<IwFace> rProcessedFaces,
         //give sampling count
         int lNumSamples,
         // adjacent edgeuses
         IwTArray<IwEdgeuse> rAdjacentEdgeuses,
         // binormals
         IwTArray<double> rBinormalAngle,
         //same oriented faces
         IwTArray<bool> rSurfacesSameDirection,
         // non manifold
         bool rbNonManifold,
         IwTArray<IwEdge> rObjects
      )
      {
         rbNonManifold = false;

         rAdjacentEdgeuses.ReSet();
         rBinormalAngle.ReSet();
         rSurfacesSameDirection.ReSet();

         if(pEU.Edge.IsLamina() == false)
         {
            IwTArray<IwEdgeuse> pWorkEdgeuses = new IwTArray<IwEdgeuse>(32);

            pEU.Edge.GetEdgeuses(pWorkEdgeuses);

            for(int lEUIndex = 0; lEUIndex < pWorkEdgeuses.Size; lEUIndex++)
            {
               IwEdgeuse pRadialEU = pWorkEdgeuses[lEUIndex];

               // Only radial edgeuses running opposite to pEU are taken, and only ones on a
               // different, visible face.
               if(pRadialEU.Orientation == pEU.Orientation)
                  continue;

               if(pEU.Face == pRadialEU.Face)
                  continue;

               if(pEU.Face.TestFlag(ListNodeBitFlags.HideBitFlag))
                  continue;

               if(pRadialEU.Face.TestFlag(ListNodeBitFlags.HideBitFlag))
                  continue;

               // orientation check
               IwVector3d cOrigin = new IwVector3d();
               IwVector3d cRadialBinormal = new IwVector3d();
               IwVector3d cBinormal = new IwVector3d();

               IwVector2d cRadialUVWTangent = new IwVector2d();
               IwVector2d cUVWTangent = new IwVector2d();

               IwExtent1d cEUInterval = pEU.Edge.Interval;

               pRadialEU.EvaluateBinormal
               (
                  cEUInterval.Evaluate(0.5),
                  false,
                  out cOrigin,
                  out cRadialBinormal,
                  out IwVector3d cTemp1,
                  out IwVector3d cTemp2,
                  out cRadialUVWTangent
               );

               pEU.EvaluateBinormal
               (
                  cEUInterval.Evaluate(0.5),
                  false,
                  out cOrigin,
                  out cBinormal,
                  out cTemp1,
                  out cTemp2,
                  out cUVWTangent
               );

               IwSurface pRadialSurface = pRadialEU.Face.Surface;

               IwVector3d cRadialNormal = new IwVector3d();
               IwVector3d cNormal = new IwVector3d();

               // Surface normals are evaluated at the UV points returned with each binormal, so
               // both normals belong to the same location on the edge.
               pRadialSurface.EvaluateNormal(cRadialUVWTangent, true, true, out cRadialNormal);

               pEU.Face.Surface.EvaluateNormal(cUVWTangent, true, true, out cNormal);

               cRadialBinormal.AngleBetweenInRadians(cBinormal, out double dAngle);

               rAdjacentEdgeuses.Add(pRadialEU);
               rBinormalAngle.Add(dAngle*180.0/Math.PI);

               // A dot product just below zero counts as opposite. Normals that are perpendicular,
               // or nearly so within the 1e-12 margin, count as the same direction.
               if(cNormal.Dot(cRadialNormal) < -1e-12)
               {
                  rSurfacesSameDirection.Add(false);
               }
               else
               {
                  rSurfacesSameDirection.Add(true);
               }
            }
         }

         IwTArray<IwEdgeuse> pEdgeuseBuffer = new IwTArray<IwEdgeuse>(32);

         for(int lSampleIndex = 0; lSampleIndex < lNumSamples; lSampleIndex++)
         {
            // Samples stay strictly inside the edge. Example: with 2 samples the parameters are
            // 1/4 and 2/4.
            double dParameter = (lSampleIndex + 1.0)/(lNumSamples + 2.0);

            IwVector3d cValue = new IwVector3d();
            IwVector3d cValueNormal = new IwVector3d();

            IwExtent1d cEUInterval = pEU.Edge.Interval;

            pEU.NormalizedEvaluate
            (
               dParameter,
               false,
               ref cValue,
               ref cValueNormal
            );

            // For an opposite edgeuse the parameter is mirrored, for example 0.25 becomes 0.75,
            // before being evaluated on the edge interval below.
            if(pEU.Orientation == IwOrientationType.OppositeOrientation)
            {
               dParameter = 1.0 - dParameter;
            }

            IwVector3d cEUTangent = new IwVector3d();
            IwVector2d cUVWTangent = new IwVector2d();

            IwVector3d cTemp1 = new IwVector3d();
            IwVector3d cTemp2 = new IwVector3d();

            // start
            pEU.EvaluateBinormal
            (
               cEUInterval.Evaluate(dParameter),
               false,
               out cValue,
               out cEUTangent,
               out cTemp1,
               out cTemp2,
               out cUVWTangent
            );

            IwSurface pSurface = pEU.Face.Surface;

            IwVector3d cSurfaceNormal = new IwVector3d();

            pSurface.EvaluateNormal(cUVWTangent, true, true, out cSurfaceNormal);

            IwExtent3d cEUPointBox = new IwExtent3d(cValue);
            cEUPointBox.ExpandAbsolute(m_dSewingTolerance);

            pEdgeTree.GetObjectsInBox(cEUPointBox, rObjects);

            // The first accepted foreign edgeuse at this sample clears bManifold, and a second one
            // sets rbNonManifold.
            bool bManifold = true;

            for(int lObjIndex = 0; lObjIndex < rObjects.Size; lObjIndex++)
            {
               IwEdge pEdge = rObjects[lObjIndex];

               pEdge.GetEdgeuses(pEdgeuseBuffer);

               bool bOK = true;

               // An edge whose faces are all already processed is ignored, and so is an edge with
               // no faces at all, since bOK then stays true.
               for(int lBufferIndex = 0; lBufferIndex < pEdgeuseBuffer.Size; lBufferIndex++)
               {
                  IwFace pFace = pEdgeuseBuffer[lBufferIndex].Face;
                  if(pFace != null)
                  {
                     if(!rProcessedFaces.Contains(pFace))
                        bOK = false;
                  }
               }

               if(bOK == true)
                  continue;

               IwExtent1d cInterval = pEdge.Interval;

               // project point onto edge
               pEdge.Curve.DropPoint(cInterval, cValue, null, m_dSewingTolerance, null, out bool bResult, out double dCParam, out double dDist);

               if(!bResult)
                  continue;

               cInterval.Inversion(dCParam, out double dInv);

               // The projection must fall inside the middle 96% of the found edge.
               if(dInv < 0.02 || dInv > 0.98)
                  continue;

               for(int i = 0; i < pEdgeuseBuffer.Size; i++)
               {
                  IwEdgeuse pBufferedEU = pEdgeuseBuffer[i];

                  // Only edgeuses running the same way as the edge are used, excluding ones
                  // already listed (directly or through their mate) and pEU itself.
                  if(pBufferedEU.Orientation == IwOrientationType.OppositeOrientation)
                     continue;

                  int lSurfaceIndex;

                  if(rAdjacentEdgeuses.FindElement(pBufferedEU, out lSurfaceIndex))
                     continue;

                  if(rAdjacentEdgeuses.FindElement(pBufferedEU.Mate, out lSurfaceIndex))
                     continue;

                  if(pBufferedEU == pEU)
                     continue;

                  if(pBufferedEU == pEU.Mate)
                     continue;

                  // Counting happens before the cross-angle check, so an edgeuse rejected for its
                  // angle still counts toward non-manifold detection.
                  if(bManifold == false)
                     rbNonManifold = true;

                  bManifold = false;

                  // check cross angle
                  IwVector3d[] cEdgeTangents = new IwVector3d[2];

                  pEdge.Curve.Evaluate(dCParam, 1, true, cEdgeTangents);

                  cEdgeTangents[1].AngleBetweenInRadians(cValueNormal, out double dCross);

                  dCross = dCross * 180.0 / Math.PI;

                  // The found edge's tangent must lie within 10° of parallel or antiparallel to
                  // the sampled tangent.
                  if(dCross > 10.0 && dCross < 170.0)
                     continue;

                  // When the tangents point the same way, the mate edgeuse is used so its binormal
                  // is taken from the opposite side.
                  if(cEdgeTangents[1].Dot(cValueNormal) > 0.0)
                     pBufferedEU = pBufferedEU.Mate;

                  IwVector3d cValue1 = new IwVector3d();
                  IwVector3d cN1Tangent = new IwVector3d();
                  IwVector3d cN0 = new IwVector3d();

                  IwVector2d cUVW1 = new IwVector2d();

                  pBufferedEU.EvaluateBinormal
                  (
                     dCParam,
                     false,
                     out cValue1,
                     out cN1Tangent,
                     out cN0,
                     out cN0,
                     out cUVW1
                  );

                  IwSurface pNewSurface = pBufferedEU.Face.Surface;

                  IwVector3d cNewSurfaceNormal = new IwVector3d();

                  pNewSurface.EvaluateNormal(cUVW1, true, true, out cNewSurfaceNormal);

                  // check binormal direction
                  double dBinormalAngle;
                  // The angle between the two binormals is stored in degrees alongside the
                  // edgeuse.
                  cN1Tangent.AngleBetweenInRadians(cEUTangent, out dBinormalAngle);

                  rAdjacentEdgeuses.Add(pBufferedEU);
                  rBinormalAngle.Add(dBinormalAngle*180.0/Math.PI);

                  // Below 110° the faces fold toward each other, so the averaged binormal is
                  // tested against both surface normals; equal signs mean the same direction.
                  // Example: unit binormals (1,0,0) and (0,1,0) are 90° apart and average to
                  // (0.5,0.5,0). At 110° or more the two normals are compared directly.
                  if(rBinormalAngle.LastElement < 110.0)
                  {
                     cN1Tangent.Unitize();
                     cEUTangent.Unitize();

                     IwVector3d cAverageTangent = (cN1Tangent + cEUTangent)/2.0;

                     if((cAverageTangent.Dot(cNewSurfaceNormal) * cAverageTangent.Dot(cSurfaceNormal)) > 0.0)
                        rSurfacesSameDirection.Add(true);
                     else
                        rSurfacesSameDirection.Add(false);
                  }
                  else
                  {
                     if(cSurfaceNormal.Dot(cNewSurfaceNormal) < -1e-12)
                     {
                        rSurfacesSameDirection.Add(false);
                     }
                     else
                     {
                        rSurfacesSameDirection.Add(true);
                     }
                  }

               } // for

            } // for
         } // for


         return;
      }

      /// <summary>
      /// Finds faces that overlap another face. For each visible key face in turn, it looks for
      /// faces lying along the key's edgeuses with binormals within 1°, and counts how many key
      /// edgeuses each such face matched. A face matching every key edgeuse is discarded. Below
      /// 100%, a face matching more than dMatchPercent of them causes the face with the shorter
      /// total edge length to be discarded, either the candidate or the key. rDuplicateFaces
      /// receives every discarded face.
      /// </summary>
      public void FindDuplicateFaces
      (
         IwBrep pBrepToOrient,
         double dMatchPercent,
         int lNumSamples,
         IwTArray<IwFace> rDuplicateFaces
      )
      {
         rDuplicateFaces.ReSet();

         int lMark = pBrepToOrient.NewMark();

         IwExtent3d cBrepExtents = new IwExtent3d();

         pBrepToOrient.CalculateBoundingBox(ref cBrepExtents, false);

         IwTArray<IwEdge> pBrepEdges = new IwTArray<IwEdge>(256);
         pBrepToOrient.GetEdges(pBrepEdges);

         IwTree<IwEdge> pEdgeTree =  new IwTree<IwEdge>(cBrepExtents);

         IwAssert.NotNull(pEdgeTree);

         IwTArray<IwFace> pFaces = new IwTArray<IwFace>(32);

         // Only edges with at least one visible face enter the tree, so hidden faces are never
         // matched.
         for(int lWorkIndex = 0; lWorkIndex < pBrepEdges.Size; lWorkIndex++)
         {
            IwEdge pEdge = pBrepEdges[lWorkIndex];

            pEdge.GetFaces(pFaces);

            bool bOK = false;

            for(int i = 0; i < pFaces.Size ; i++)
            {
               if(!pFaces[i].TestFlag(ListNodeBitFlags.HideBitFlag))
               {
                  bOK = true;
                  break;
               }
            }

            if(!bOK)
               continue;

            // process line for overlap test
            IwExtent3d cBoundingBox = new IwExtent3d();
            pEdge.Curve.CalculateBoundingBox(pEdge.Interval, ref cBoundingBox);

            pEdgeTree.AddToSpatialTree(cBoundingBox, pEdge);
         }

         IwTArray<IwFace> pFaceList = new IwTArray<IwFace>(256);
         pBrepToOrient.GetFaces(pFaceList);

         for(int lFaceIndex = 0; lFaceIndex < pFaceList.Size; lFaceIndex++)
         {
            IwFace pKeyFace = pFaceList[lFaceIndex];
            pKeyFace.UserIndex1 = lFaceIndex;
         }

         IwTArray<IwEdge> pWorkEdges = new IwTArray<IwEdge>(256);

         IwTArray<IwEdgeuse> pKeyEdgeuses = new IwTArray<IwEdgeuse>(32);

         IwTArray<IwEdgeuse> pWorkEdgeuses = new IwTArray<IwEdgeuse>(32);
         IwTArray<double> pBinormalAngle = new IwTArray<double>(32);
         IwTArray<bool> pSurfacesSameDirection = new IwTArray<bool>(32);

         IwTArray<IwFace> pDuplicateFaces = new IwTArray<IwFace>(32);

         IwTArray<int> pDuplicateCount = new IwTArray<int>(32);

         IwTArray<IwFace> pDiscardedFaces = new IwTArray<IwFace>(32);

         // Each key face is recorded before its search, so edges whose faces are all earlier keys
         // are ignored by FindAdjacentEdgeuses.
         HashSet<IwFace> rProcessedFaces = new HashSet<IwFace>();

         for(int lFaceIndex = 0; lFaceIndex < pFaceList.Size; lFaceIndex++)
         {
            IwFace pKeyFace = pFaceList[lFaceIndex];

            if(pKeyFace.TestFlag(ListNodeBitFlags.HideBitFlag))
               continue;

            bool bInserted = rProcessedFaces.Add(pKeyFace);

            int lFound;

            // A face already discarded as a duplicate does not become a key.
            if(pDiscardedFaces.FindElement(pKeyFace, out lFound))
               continue;

            pKeyFace.UpwardFaceuse.GetEdgeuses(pKeyEdgeuses);

            pDuplicateFaces.ReSet();
            pDuplicateCount.ReSet();

            int lFailure = 0;

            for(int lEUIndex = 0; lEUIndex < pKeyEdgeuses.Size; lEUIndex++)
            {
               IwEdgeuse pEU = pKeyEdgeuses[lEUIndex];

               bool bNonManifold = false;

               FindAdjacentEdgeuses
               (
                  pEU,
                  pEdgeTree,
                  rProcessedFaces,
                  lNumSamples,
                  pWorkEdgeuses,
                  pBinormalAngle,
                  pSurfacesSameDirection,
                  bNonManifold,
                  pWorkEdges
               );

               bool bMatchFound = false;

               for(int i = 0; i < pWorkEdgeuses.Size; i++)
               {
                  IwEdgeuse pNewEU = pWorkEdgeuses[i];

                  // Only faces whose binormal is within 1° of the key's count as lying on top of
                  // it.
                  if(pBinormalAngle[i] > 1.0)
                     continue;

                  IwFace pNewFace = pNewEU.Face;

                  if(pNewFace.TestFlag(ListNodeBitFlags.HideBitFlag))
                     continue;

                  int lFound1;
                  if(pDiscardedFaces.FindElement(pNewFace, out lFound1))
                     continue;

                  // have we found this face already
                  if(pDuplicateFaces.FindElement(pNewFace, out lFound1))
                  {
                     // Each time a face is found, its count for this key goes up.
                     pDuplicateCount[lFound1] = pDuplicateCount[lFound1] + 1;
                     bMatchFound = true;
                  }
                  else
                  {
                     pDuplicateFaces.Add(pNewFace);
                     pDuplicateCount.Add(1);
                     bMatchFound = true;
                  }
               }

               if(!bMatchFound)
               {
                  lFailure++;
                  // The scan stops once too many key edgeuses are unmatched for the percentage to
                  // be reached. Example: with 10 edgeuses and 80%, failures give 90, 100 and then
                  // 110 > 101, so it stops after the third; at 100% the first failure already
                  // gives 110.
                  if(100.0 * lFailure / pKeyEdgeuses.Size + dMatchPercent > 101.0)
                     break;
               }
            }

            for(int i = 0; i < pDuplicateFaces.Size; i++)
            {
               // A face matching every key edgeuse is discarded outright.
               if(pDuplicateCount[i] == pKeyEdgeuses.Size)
               {
                  IwFace pKeyDup = pDuplicateFaces[i];
                  pDiscardedFaces.Add(pKeyDup);
               }
               else
               {
                  if(dMatchPercent < 100.0)
                  {
                     // Example: 9 of 10 edgeuses matched is 90%, which passes a threshold of 80.
                     if((100.0 * pDuplicateCount[i] / pKeyEdgeuses.Size) > dMatchPercent)
                     {
                        IwFace pDuplicateFace = pDuplicateFaces[i];

                        pDuplicateFace.UpwardFaceuse.GetEdgeuses(pWorkEdgeuses);

                        double dKeyFaceLength = 0;

                        for(int i1 = 0; i1 < pKeyEdgeuses.Size; i1++)
                        {
                           IwEdge pEdge = pKeyEdgeuses[i1].Edge;
                           // Boundary lengths use 100 samples per edge, summed over all edgeuses
                           // of each face.
                           double dLength = pEdge.Curve.ApproximateLength(pEdge.Interval, 100);
                           dKeyFaceLength = dKeyFaceLength + dLength;
                        }

                        double dDuplicateFaceLength = 0;
                        for(int j = 0; j < pWorkEdgeuses.Size; j++)
                        {
                           IwEdge pEdge = pWorkEdgeuses[j].Edge;
                           double dLength = pEdge.Curve.ApproximateLength(pEdge.Interval, 100);
                           dDuplicateFaceLength = dDuplicateFaceLength + dLength;
                        }

                        // The face with the longer boundary is kept and the other is discarded; on
                        // equal lengths the key face is discarded.
                        if(dKeyFaceLength > dDuplicateFaceLength)
                           pDiscardedFaces.Add(pDuplicateFace);
                        else
                           pDiscardedFaces.Add(pKeyFace);
                     }
                  }
               }
            }
         }

         // The output is the list of all discarded faces in the order they were found.
         int lAddIndex = rDuplicateFaces.Append(pDiscardedFaces);

         return;
      }
   }
}
