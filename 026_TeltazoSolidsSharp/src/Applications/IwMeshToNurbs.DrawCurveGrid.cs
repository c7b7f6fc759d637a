/*
 * Draws every distinct base curve attached to the original mesh's poly edges, each in a fresh
 * current color, then shows the graphics.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Applications
{
  public partial class IwMeshToNurbs : IwAObject
  {
    #region Members (private)
    #endregion
    #region Constructor(s), copy, and Dispose
    #endregion
    #region Evaluation
    #endregion
    #region Methods that may be static but can be dependent on global settings
    #endregion
    #region Methods (virtual)
    #endregion
    #region Methods (public)
    internal void DrawCurveGrid()
    {
      Dictionary<IwCurve, IwCurve> dictCurve = new Dictionary<IwCurve, IwCurve>();
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      OrigMesh.GetPolyEdges(edges);

      foreach (IwPolyEdge pe in edges)
      {
        IwCurve curve = pe.Attr().baseCurve;
        if (curve == null)
          continue;
        // Many edges can share one base curve. The dictionary acts as a set, so each curve is
        // drawn once and gets its own color.
        if (dictCurve.ContainsKey(curve))
          continue;

        dictCurve.Add(curve, curve);
        Gfx.ChangeCurrentColor();
        curve.Draw();
      }
      Gfx.Show(false);
    }

    #endregion

  }
}
