/*
 * Draws the original mesh's poly edges, colored according to typeOfDraw, and can add a short
 * normal arrow per edge. Manifold edges are colored per mode, lamina edges red, and other
 * non-manifold edges yellow. Visible edges are drawn with the flag set when their start vertex is
 * marked as a B-rep vertex.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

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
    internal void Draw(int typeOfDraw, bool drawNormals)
    {
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      OrigMesh.GetPolyEdges(edges);
      IwExtent1d extentOfRadius = new IwExtent1d(0.0);
      if (typeOfDraw == 1)
      {
        foreach (IwPolyEdge edge in edges)
        {
          if (edge.IsManifold() == false)
            continue;
        }
      }

      // Mode 2 gathers radiusOfCurvature / 20 over manifold edges into a range. The rainbow
      // coloring below maps each edge's undivided radius against that range.
      if (typeOfDraw == 2)
      {
        foreach (IwPolyEdge edge in edges)
        {
          if (edge.IsManifold() == false)
            continue;
          double rad = edge.Attr().radiusOfCurvature;
          extentOfRadius.AddValue(rad / 20.0);
        }
      }




      foreach (IwPolyEdge edge in edges)
      {
        if (edge.IsManifold())
        {
          // Mode 4 colors by the normalized cross radius over 0 to 1 and draws the edge right
          // away.
          if (typeOfDraw == 4)
          {
            IwExtent1d tempExtent = new IwExtent1d(0, 1);
            Gfx.SetRainbowColor(edge.Attr().averageCrossRadiusOfCurvatureNormalized, tempExtent);
            edge.Draw(false);
          }

          // Modes 0 and 3 color coplanar edges yellow, smooth edges black and other edges cyan.
          // Mode 0 jumps straight to drawing for coplanar edges. Mode 3 skips coplanar and smooth
          // edges entirely, normals included.
          if (typeOfDraw == 0 || typeOfDraw == 3)
          {
            if (edge.Attr().isCoplanar)
            {
              Gfx.Yellow();
              if (typeOfDraw != 3)
                goto DoDraw;

              continue;
            }
            if (edge.Attr().IsSmooth == true)
            {
              if (typeOfDraw == 3)
                continue;
              Gfx.Black();
            }
            else
            {
              Gfx.Cyan();
            }
          }
          else if (typeOfDraw == 1)
          {
          }
          else if (typeOfDraw == 2)
          {
            Gfx.SetRainbowColor(edge.Attr().radiusOfCurvature, extentOfRadius);
          }
        }
        else if (edge.IsLamina())
          Gfx.Red();
        else
          Gfx.Yellow();
      DoDraw:

        if (edge.IsVisible)
        {
          if (edge.StartVertex.Attr().isBrepVertex)
            edge.Draw(true);
          else
            edge.Draw(false);
        }

        if (drawNormals)
        {
          // The arrow is the start normal scaled by a tenth of the edge length, e.g. 0.5 for an
          // edge of length 5. It sits midway between the point at 0.1 on this edge and the point
          // at 0.9 on its CW edge.
          double length = edge.Length();
          IwVector3d direction = edge.Attr().startVertexNormal;
          direction *= length / 10.0;

          Gfx.Yellow();
          IwVector3d startPoint;
          edge.EvaluatePoint(0.1, out startPoint);
          IwVector3d endPoint;
          edge.CWPolyEdge.EvaluatePoint(0.9, out endPoint);
          IwVector3d middlePoint = (startPoint + endPoint) / 2.0;
          direction.Draw(middlePoint);
        }
      }
    }
    #endregion
  }
}
