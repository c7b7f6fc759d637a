#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.AdvancedSorting;

using Teltazo.SolidsSharp.Core;

#endregion

namespace Teltazo.SolidsApplications
  {
  [CLSCompliant(false)]
  public class IwBoundaryEdgeSorter : IwAObject
    {
    public TreeBag<IwBoundaryEdge> m_treeSort = new TreeBag<IwBoundaryEdge>();

    public IwBoundaryEdgeSorter()
      {
      }

    //------------------------------------------------------------------------
    // Add a boundary edge by the cost
    //------------------------------------------------------------------------
    public void Add(IwBoundaryEdge de)
      {
      // TreeBag orders by CompareTo, so Contains finds any edge with an equal MergeCost; nudging
      // the cost keeps every cost in the bag distinct.
      while (m_treeSort.Contains(de))
        {
        // Relative bump of one part in 1e12, so it scales with the cost; a cost whose relative
        // bump is zero moves up by the smallest positive double instead.
        double bump = de.MergeCost * 1.0e-12;
        de.MergeCost = de.MergeCost + (bump != 0.0 ? bump : double.Epsilon);
        }
      bool ok = m_treeSort.Add(de);
      }

    //------------------------------------------------------------------------
    // Remove a boundary edge by its cost
    //------------------------------------------------------------------------
    public void Remove(IwBoundaryEdge de)
      {
      // Lookup is by MergeCost, so the cost must not change while the edge is in the sorter, or
      // Remove misses it.
      bool ok = m_treeSort.Remove(de);
      }

    public int Count
      {
      get { return m_treeSort.Count; }
      }

    /// <summary>
    /// Lowest merge cost first, since CompareTo sorts ascending.
    /// </summary>
    public IwBoundaryEdge First()
      {
      return m_treeSort.First();
      }

    public bool Contains(IwBoundaryEdge de)
      {
      return m_treeSort.Contains(de);
      }
    }
  }
