/*
 * Sets and clears the Frozen flag on composite faces and checks links between the mesh and its
 * composite edges. FreezeAllQuadFaces only ever sets Frozen, so calling UnfreezeAllCompositeFaces
 * first clears flags left from an earlier pass. ValidatePointers reports through IwAssert.Fails
 * and stops at the first problem; Validate throws InvalidData.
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
    internal void UnfreezeAllCompositeFaces()
    {
      IwTArray<IwMTNCompositeFace> faces = new IwTArray<IwMTNCompositeFace>();
      this.GetCompositeFaces(faces);
      foreach (IwMTNCompositeFace face in faces)
        face.Frozen = false;
    }

    internal void FreezeAllQuadFaces()
    {
      IwTArray<IwMTNCompositeFace> compositeFaces = new IwTArray<IwMTNCompositeFace>();
      this.GetCompositeFaces(compositeFaces);
      foreach (IwMTNCompositeFace compositeFace in compositeFaces)
      {
        if (compositeFace.ShapeType == IwMTNFaceShapeType.Quadpatch || compositeFace.ShapeType == IwMTNFaceShapeType.Planar)
        {
          // For example, with MinFacesToFreezeQuadPatch at 4, a quad or planar patch built from 3
          // mesh faces stays unfrozen and one built from 4 is frozen.
          if (compositeFace.GetOriginalFaceCount() >= this.MinFacesToFreezeQuadPatch)
          {
            compositeFace.Frozen = true;
          }
        }
      }
    }

    internal void ValidatePointers()
    {
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      OrigMesh.GetPolyEdges(edges);
      foreach (IwPolyEdge pe in edges)
      {
        if (pe == null)
        {
          IwAssert.Fails();
          return;
        }
      }
      IwTArray<IwMTNCompositeEdge> cedges = new IwTArray<IwMTNCompositeEdge>();
      GetCompositeEdges(cedges);
      foreach (IwMTNCompositeEdge cedge in cedges)
      {
        // The edges array is reused here to hold each composite edge's own poly edges; a composite
        // edge with none fails the check.
        cedge.GetMyPolyEdges(edges);
        if (edges.Size == 0)
        {
          IwAssert.Fails();
          return;
        }

        foreach (IwPolyEdge pe in edges)
        {
          if (pe == null)
          {
            IwAssert.Fails();
            return;

          }
        }
      }
    }


    internal void Validate()
    {
      IwTArray<IwMTNCompositeEdge> cedges = new IwTArray<IwMTNCompositeEdge>();
      IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
      GetCompositeEdges(cedges);
      foreach (IwMTNCompositeEdge cedge in cedges)
      {
        cedge.GetMyPolyEdges(polyEdges);
        foreach (IwPolyEdge polyEdge in polyEdges)
        {
          // Every poly edge of every composite edge must have a start vertex.
          if (polyEdge.StartVertex == null)
          {
            IwAssert.Throw(IwThrowExceptions.InvalidData);
          }
        }
      }
    }
    #endregion

  }
}
