/*
 * Models one stretch of a flow transition area's boundary as an ordered run of poly edges, with a
 * merge cost that ranks it among the boundary edges held by the owning area's optimizer.
 * Neighbouring boundary edges are found by asking that optimizer, reached through OwningFTA, about
 * the poly edge at an end of the run or beside each poly edge. OwningFTA must therefore be set
 * before those calls, SplitLargestEdge or Dispose, and the list-only constructor leaves it unset.
 * SplitLargestEdge refines the run by cutting its longest poly edge near the middle, and Dispose
 * takes the edge out of the optimizer's sorted set before disposing its edge array.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

#endregion

namespace Teltazo.SolidsApplications
  {
  [CLSCompliant(false)]
  public class IwBoundaryEdge : IwAObject, IComparable<IwBoundaryEdge>
    {

    private IwFlowTransitionArea m_pOwningFTA;
    private double m_dMergeCost;
    public IwTArray<IwPolyEdge> EdgesOfBoundary;
    private IwCurve m_crvBoundary;
    private int m_iPavingLevel;

    public IwBoundaryEdge(IwTArray<IwPolyEdge> edges)
      {
      this.EdgesOfBoundary = new IwTArray<IwPolyEdge>(edges);
      // The starting cost is about a tenth of double.MaxValue, so an edge without a real cost
      // sorts after costed ones under CompareTo, and the sorter's relative bump of 1e-12 added to
      // it stays finite.
      this.MergeCost = 1.7976931348623158e+307;
      }

    public IwBoundaryEdge(IwFlowTransitionArea fta)
      {
      this.OwningFTA = fta;
      this.EdgesOfBoundary = new IwTArray<IwPolyEdge>();
      this.MergeCost = 1.7976931348623158e+307;
      }

    //------------------------------------------------------------------------
    // Property access methods.
    //------------------------------------------------------------------------
    public IwFlowTransitionArea OwningFTA
      {
      get { return m_pOwningFTA; }
      set { m_pOwningFTA = value; }
      }

    public double MergeCost
      {
      get { return m_dMergeCost; }
      set
        {
        m_dMergeCost = value;
        }
      }

    public IwCurve BoundaryCurve
      {
      get { return m_crvBoundary; }
      set { m_crvBoundary = value; }
      }

    public int PavingLevel
      {
      get { return m_iPavingLevel; }
      set { m_iPavingLevel = value; }
      }

    public IwPolyVertex SplitLargestEdge()
      {
      // Starting from -1 and 0.0 means only edges of strictly positive length can win, and ties
      // keep the earliest index; an empty run or one of all zero-length edges asserts and returns
      // null.
      int iMaxEdge = -1;
      double dMaxLen = 0.0;
      for (int i = 0; i < EdgesOfBoundary.Size; i++)
        {
        double dLen = EdgesOfBoundary[i].Length();
        if (dLen > dMaxLen)
          {
          dMaxLen = dLen;
          iMaxEdge = i;
          }
        }
      if (iMaxEdge == -1)
        {
        IwAssert.Fails();
        return null;
        }

      IwPolyEdge pTargetEdge = EdgesOfBoundary[iMaxEdge];
      IwVector3d v3dSplitPoint = pTargetEdge.Evaluate(0.5);
      // For a manifold edge the two face normals are summed before unitizing, so two perpendicular
      // unit normals give a direction at 45 degrees to each; otherwise only the edge's own face
      // normal is used.
      IwVector3d v3dNormal = pTargetEdge.PolyFace.GetNormal(true);
      if (pTargetEdge.IsManifold())
        v3dNormal += pTargetEdge.Radial.PolyFace.GetNormal(true);
      v3dNormal.Unitize();
      v3dSplitPoint = OwningFTA.Optimizer.DropPointWithNormal(v3dSplitPoint, v3dNormal);

      IwPolyEdge pFirstBranch;
      IwPolyVertex pVertSplit;
      pTargetEdge.PolyBrep.MakeVertexSplitPolyEdge(pTargetEdge, v3dSplitPoint, out pFirstBranch, out pVertSplit);
      // The new branch goes in directly after the target edge, which keeps its own slot in the
      // list.
      EdgesOfBoundary.InsertAt(iMaxEdge + 1, pFirstBranch);

      return pVertSplit;
      }

    //------------------------------------------------------------------------
    // Get the length by summing all the PolyEdge lengths
    //------------------------------------------------------------------------
    public double Length()
      {
      double dLength = 0.0;
      foreach (IwPolyEdge e in this.EdgesOfBoundary)
        {
        dLength += e.Length();
        }
      return dLength;

      }

    //------------------------------------------------------------------------
    // Get the BoundaryEdge that is CCW to this one (at the last PolyEdge)
    //------------------------------------------------------------------------
    public IwBoundaryEdge CCWBoundaryEdge()
      {
      IwPolyEdge pCCWedge = EdgesOfBoundary.LastElement.CCWPolyEdge;
      return this.OwningFTA.Optimizer.GetBoundaryEdge(pCCWedge);
      }

    //------------------------------------------------------------------------
    // Get the BoundaryEdge that is CW to this one (at the first PolyEdge)
    //------------------------------------------------------------------------
    public IwBoundaryEdge CWBoundaryEdge()
      {
      IwPolyEdge pCWedge = EdgesOfBoundary.FirstElement.CWPolyEdge;
      return this.OwningFTA.Optimizer.GetBoundaryEdge(pCWedge);
      }

    //------------------------------------------------------------------------
    // Check if all adjacent are paved with 4 sides
    //------------------------------------------------------------------------
    public bool HasAllAdjacent4Sided()
      {
      // An empty run returns true; any edge with no radial, or whose radial face does not have
      // exactly 4 poly edges, returns false.
      foreach (IwPolyEdge pe in this.EdgesOfBoundary)
        {
        if (pe.Radial == null)
          return false;
        if (pe.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
          return false;
        }
      return true;
      }

    //------------------------------------------------------------------------
    // Check if all boundary edges adjacent. Fill the boundary edge array
    //------------------------------------------------------------------------
    public bool CanGetAdjacentBoundaryEdges(IwTArray<IwBoundaryEdge> adjacentEdges)
      {
      // The caller's array is cleared first, then consecutive repeats are collapsed, so lookups
      // giving A, A, B, A fill it with A, B, A. A null lookup returns false and leaves a partly
      // filled array, and an empty run also returns false.
      adjacentEdges.ReSet();
      foreach (IwPolyEdge pe in this.EdgesOfBoundary)
        {
        IwBoundaryEdge be = this.OwningFTA.Optimizer.GetAdjacentBoundaryEdge(pe);
        if (be == null)
          return false;
        if (adjacentEdges.Size == 0)
          adjacentEdges.Add(be);
        else
          {
          if (adjacentEdges.LastElement != be)
            adjacentEdges.Add(be);
          }
        }
      if (adjacentEdges.Size == 0)
        return false;
      return true;
      }

    //------------------------------------------------------------------------
    // Comparison methods
    //------------------------------------------------------------------------
    public int CompareTo(IwBoundaryEdge that)
      {
      // Edges with equal cost compare as equal, and the sorter's Add raises a cost while Contains
      // still reports a match, which lets equal-cost edges sit side by side.
      return this.MergeCost.CompareTo(that.MergeCost);
      }


    protected override void Dispose(bool disposing)
      {

      if (!IsDisposed)
        {
        if (disposing)
          {
          // The reference check makes sure this very object is in the tree, not just some edge
          // whose cost compares equal, before Remove is called.
          if (this.OwningFTA.Optimizer.SortedBoundaryEdges.Contains(this) &&
              this.OwningFTA.Optimizer.SortedBoundaryEdges.m_treeSort.Any(e => ReferenceEquals(e, this)))
            this.OwningFTA.Optimizer.SortedBoundaryEdges.Remove(this);
          EdgesOfBoundary.Dispose();
          }
        // IsDisposed is set whether or not disposing is true, so a second call does nothing.
        this.IsDisposed = true;
        }

      }


    public void DrawHighlighted()
      {
      // Draw also draws the curve in cyan, so the following red DrawCurve call paints over it and
      // leaves the curve red.
      Gfx.Cyan();
      this.Draw();
      Gfx.Red();
      this.DrawCurve();
      }

    //------------------------------------------------------------------------
    // Drawing methods
    //------------------------------------------------------------------------
    public void Draw()
      {
      foreach (IwPolyEdge e in this.EdgesOfBoundary)
        {
        e.Draw();
        }
      this.DrawCurve();
      }
    public void DrawCurve()
      {
      if (this.BoundaryCurve != null)
        this.BoundaryCurve.Draw();
      }

    }
  }
