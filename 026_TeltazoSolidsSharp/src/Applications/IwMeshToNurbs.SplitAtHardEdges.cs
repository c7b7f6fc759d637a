/*
 * Turns hard edges of a polygon mesh into lamina boundaries. The first overload marks SubD corner
 * vertices from crease counts, splits the listed edges, then lets each vertex split where needed.
 * The second overload only makes non-smooth edges lamina, without marking corners or splitting
 * vertices.
 */
using Teltazo.SolidsSharp.Core;

using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications
{
  public partial class IwMeshToNurbs : IwAObject
  {

    internal static void SplitMeshAtHardEdges(IwPolyBrep mesh, IwTArray<IwPolyEdge> edgesToSplit)
    {
      IwTArray<IwPolyEdge> connectedPolyEdges = new IwTArray<IwPolyEdge>();

      // identify corners and set IsSubDCorner on them
      foreach (IwPolyVertex vertex in mesh.GetPolyVertices())
      {
        vertex.GetPolyEdges(connectedPolyEdges);
        int numberFoundSubDCreaseEdges = 0;
        int numberLaminaEdges = 0;
        int numberLaminaSubDEdgesOnSymmetry = 0;
        int numberManifoldSubDEdges = 0;
        foreach (IwPolyEdge polyEdge in connectedPolyEdges)
        {
          if (polyEdge.IsManifold())
          {
            // Only creases whose angle is exactly 100 count, and a manifold crease counts only
            // when it starts at this vertex.
            if (polyEdge.StartVertex == vertex && polyEdge.IsSubDCrease(out double angle) && angle == 100)
            {
              numberFoundSubDCreaseEdges++;
              numberManifoldSubDEdges++;
            }
          }
          else if (polyEdge.IsLamina())
          {
            if (polyEdge.IsSubDCrease(out double angle) && angle == 100)
            {
              numberFoundSubDCreaseEdges++;
              if (polyEdge.StartVertex.IsOnAnySymmetryPlane && polyEdge.EndVertex.IsOnAnySymmetryPlane)
              {
                numberLaminaSubDEdgesOnSymmetry++;
              }
            }
            numberLaminaEdges++;
          }
          else
          {
            if (polyEdge.IsSubDCrease(out double angle) && angle == 100)
            {
              numberFoundSubDCreaseEdges++;
            }
          }
        }
        // A vertex becomes a corner in three cases. It has two lamina edges and a manifold crease
        // while off every symmetry plane, or it has two creases, more than one lamina edge and
        // exactly one lamina crease on a symmetry plane, or it has more than two creases.
        if (numberLaminaEdges == 2 && numberManifoldSubDEdges > 0 && vertex.IsOnAnySymmetryPlane == false)
          vertex.IsSubDCorner = true;
        if (numberFoundSubDCreaseEdges == 2 && numberLaminaEdges > 1 && numberLaminaSubDEdgesOnSymmetry == 1)
          vertex.IsSubDCorner = true;

        if (numberFoundSubDCreaseEdges > 2)
          vertex.IsSubDCorner = true;
      }

      // Corners are marked before any edge is made lamina, so the counts see the mesh as it was.
      foreach (IwPolyEdge edgeToSplit in edgesToSplit)
        edgeToSplit.MakeLaminaAndSplitVertices();

      IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
      // The vertex list is taken after the edge splits.
      mesh.GetPolyVertices(vertices);
      foreach (IwPolyVertex vertex in vertices)
        vertex.MakeLaminaAndSplitIfNeeded(null);
    }

  
    internal static void SplitMeshAtHardEdges(IwPolyBrep mesh)
    {
      IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> connectedPolyEdges = new IwTArray<IwPolyEdge>();
      mesh.GetPolyEdges(polyEdges);
      foreach (IwPolyEdge polyEdge in polyEdges)
      {
        if (polyEdge.Attr().IsSmooth == false)
          polyEdge?.MakeLamina();
      }
    }
    }
  }
