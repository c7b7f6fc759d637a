using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
  /// <summary>
  /// This is the top level PolyBrep class. It refers to a region, which refers to the shells,
  /// which refers to the faces, etc. This is the level at which use code generally deals
  /// with PolyBreps. It is also a list owner, so it contains all it's regions.
  /// </summary>
  public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
  {
    /// <summary>
    /// Attempts to find non-manifold edges that can be made lamina (or simply deleted), and
    /// changes those edges into lamina.
    /// </summary>
    public static void FixNonManifoldNonLaminaEdges(IwPolyBrep mesh)
    {
      // Find all non-manifold non-lamina edges
      var polyEdges = new IwTArray<IwPolyEdge>();
      // Edges found by the scan, in mesh order; the set lets a later loop skip edges already
      // placed in a group.
      var marginalEdges = new IwTArray<IwPolyEdge>();
      var marginalEdgeSet = new HashSet<IwPolyEdge>();
      // The scan only reads edges, so every IwPolyEdge in the mesh is checked once, including wire
      // and lamina ones, which the test below filters out.
      mesh.GetPolyEdges(polyEdges);

      foreach (IwPolyEdge pPolyEdge in polyEdges)
      {
        // Only edges that are shared by too many faces and are not already a lamina or wire edge
        // are kept; the other two kinds are left untouched.
        if (!pPolyEdge.IsManifold() && !pPolyEdge.IsLamina() && !pPolyEdge.IsWire())
        {
          marginalEdges.Add(pPolyEdge);
          marginalEdgeSet.Add(pPolyEdge);
        }
      }
      // An empty scan returns before any grouping, and the final ID regeneration is skipped too.
      if (marginalEdges.Size == 0)
      {
        return;
      }
      // The set is reused for grouping: here it means "already put in some group", not "is
      // marginal".
      marginalEdgeSet.Clear();

      // Create a group of edges by matching up pairs
      var edgeGroups = new IwTGroups<IwPolyEdge>();

      // Edges are grouped when they join the same two vertices in either direction. The double
      // loop is quadratic in the number of marginal edges.
      foreach (IwPolyEdge pMarginalEdge in marginalEdges)
      {
        if (!marginalEdgeSet.Contains(pMarginalEdge))
        {
          marginalEdgeSet.Add(pMarginalEdge);
          edgeGroups.NewGroup();
          edgeGroups.AddObjectToCurrentGroup(pMarginalEdge);
          foreach (IwPolyEdge pMarginalEdge2 in marginalEdges)
          {
            // Skipping edges already in a group keeps each edge in only one group, so the groups
            // never overlap.
            if (!marginalEdgeSet.Contains(pMarginalEdge2))
            {
              if ((pMarginalEdge.StartVertex == pMarginalEdge2.StartVertex && pMarginalEdge.EndVertex == pMarginalEdge2.EndVertex)
                  || (pMarginalEdge.StartVertex == pMarginalEdge2.EndVertex && pMarginalEdge.EndVertex == pMarginalEdge2.StartVertex))
              {
                marginalEdgeSet.Add(pMarginalEdge2);
                edgeGroups.AddObjectToCurrentGroup(pMarginalEdge2);
              }
            }
          }
        }
      }

      // Go through each group and try to match it up with a (possibly empty) two
      // adjacent face loops.
      for (int groupIndex = 0; groupIndex < edgeGroups.Size; groupIndex++)
      {
        // The marginalEdges array is refilled with the edges of one group; after this line it no
        // longer holds every marginal edge.
        edgeGroups.GetObjectsInGroup(groupIndex, marginalEdges);

        // Find all the unique faces bounded by the edges
        var face2EdgeMap = new Dictionary<IwPolyFace, IwPolyEdge>();
        var facesBoundingEdges = new IwTArray<IwPolyFace>();
        // Only the first edge seen on each face is mapped, so a face that holds two edges of the
        // group makes only that first edge a lamina below.
        foreach (IwPolyEdge pEdge in marginalEdges)
        {
          var pBoundingFace = pEdge.PolyFace;
          if (pBoundingFace != null)
          {
            if (!face2EdgeMap.ContainsKey(pBoundingFace))
            {
              face2EdgeMap.Add(pBoundingFace, pEdge);
              facesBoundingEdges.Add(pBoundingFace);
            }
          }
        }
        // A group that touches more than three faces stops the whole method: the groups not yet
        // handled stay as they are, and the final pass and ID regeneration do not run.
        if (facesBoundingEdges.Size > 3)
        {
          Console.WriteLine("Cannot fix non-manifold edge associated with more than three faces");
          return;
        }

        // now that we have all the unique nonmanifold boundary faces, try to match
        // them up properly with the nonmanifold edges. We do this by following the edge
        // circuit around. We look for two faces that are adjacent that bound the marginal
        // edges. Those faces become the two faces on which the nonmanifold edges
        // "live", which means the others need to have the edges changed to laminas.
        IwPolyFace fFinalFaceA = null;
        IwPolyFace fFinalFaceB = null;
        // For each edge the walk goes from face to face around the edge's end vertex through the
        // radial edges. The first face reached that also holds a group edge is taken as the
        // adjacent partner.
        foreach (IwPolyEdge pEdge in marginalEdges)
        {
          var fStartFace = pEdge.PolyFace;
          IwPolyFace fFace = null;

          // Now try in the CCW far direction
          var pNextEdge = pEdge;
          bool bFound = false;
          while (!bFound)
          {
            IwPolyEdge pSideEdge = pNextEdge.CCWPolyEdge.Radial;
            // A missing radial ends the walk in this direction, so an open fan gives no partner
            // here.
            if (pSideEdge == null)
            {
              break;
            }
            var fSideFace = pSideEdge.PolyFace;
            // When the side face is null, pNextEdge does not move, so the loop does not move on to
            // a new edge.
            if (fSideFace != null)
            {
              if (face2EdgeMap.ContainsKey(fSideFace))
              {
                fFace = fSideFace;
                bFound = true;
                break;
              }
              pNextEdge = pSideEdge;
            }
          }
          // The first pair found is kept. The start face and the face reached are the two faces
          // that keep the shared edge.
          if (bFound)
          {
            fFinalFaceA = fStartFace;
            fFinalFaceB = fFace;
            break;
          }

          // Now try in the CW far direction
          pNextEdge = pEdge;
          bFound = false;
          while (!bFound)
          {
            IwPolyEdge pSideEdge = pNextEdge.CWPolyEdge.Radial;
            if (pSideEdge == null)
            {
              break;
            }
            IwPolyFace pSideFace = pSideEdge.PolyFace;
            if (pSideFace != null)
            {
              if (face2EdgeMap.ContainsKey(pSideFace))
              {
                fFace = pSideFace;
                bFound = true;
                break;
              }
              pNextEdge = pSideEdge;
            }
          }
          if (bFound)
          {
            fFinalFaceA = fStartFace;
            fFinalFaceB = fFace;
            break;
          }
        }
        // When no adjacent pair is found, one face's edge is made a lamina. This goes through the
        // face-to-edge map because FirstElement is a face, not an edge.
        if ((fFinalFaceA == null) || (fFinalFaceB == null))
        {
          var pEdge = facesBoundingEdges.FirstElement; // make this edge a lamina
          face2EdgeMap[pEdge].MakeLamina();
        }
        else
        {
          // The other faces, at most one here because of the limit of three faces, have their copy
          // of the edge split off as a lamina.
          foreach (IwPolyFace pFace in facesBoundingEdges)
          {
            if ((pFace != fFinalFaceA) && (pFace != fFinalFaceB))
            {
              face2EdgeMap[pFace].MakeLamina();
            }
          }
        }
      }

      // Now all that is done is to remove any possible lamina edge that has the wrong orientation
      // (because we might have turned some lamina edges into wire edges)
      foreach (IwPolyEdge pPolyEdge in polyEdges)
      {
        // Uses the edge list gathered at the start. This pass assumes each edge still has a radial
        // after the changes above. Two radial edges that start at the same vertex run the same
        // way, which is an inconsistent orientation, so the edge is split off.
        if (!pPolyEdge.IsLamina())
        {
          IwPolyEdge pFlippedEdge = pPolyEdge.Radial;
          if (pPolyEdge.StartVertex == pFlippedEdge.StartVertex)
          {
            pPolyEdge.MakeLamina();
          }
        }
      }

      // IDs are regenerated after the topology changes so the ID mappers match the edited edges.
      mesh.IDMappersGenerateUniqueIDs();
    }

    /// <summary>
    /// This helper function finds all the edges that are zero length (i.e. collapsed onto their mate vertex).
    /// It is not clear just yet what should be done with detector results (which are sometimes difficult to analyze and
    /// almost impossible to fix).
    /// </summary>
    /// <returns>list of edges with zero length, regardless of where it is.</returns>
    public IwTArray<IwPolyEdge> FindZeroLengthEdges()
    {
      IwTArray<IwPolyEdge> edgesFound = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
      this.GetPolyEdges(allEdges);
      foreach (IwPolyEdge pEdge in allEdges)
      {
        // The threshold is absolute, in model units, and does not depend on the mesh tolerance, so
        // a mesh at a very small scale could report real edges here.
        if (pEdge.Length() < 1e-12)
        {
          edgesFound.Add(pEdge);
        }
      }
      return edgesFound;
    }

    /// <summary>
    /// Computes the area, volumes, barycenter and moments of inertia components of a polybrep.
    /// </summary>
    /// <param name="crOriginOfComputation">The origin of computation.</param>
    /// <param name="rdArea">the area at output.</param>
    /// <param name="rdVolume">the volume at output.</param>
    /// <param name="rBarycenter">The barycenter at output.</param>
    /// <param name="aMoments">The six components of moments of inertia at output.</param>
    /// <param name="dFaceThickness">The thickness of faces assumed if not closed (default is 0).</param>
    public void ComputeProperties(IwVector3d crOriginOfComputation, out double rdArea, out double rdVolume, out IwVector3d rBarycenter,
      IwTArray<IwVector3d> aMoments, double dFaceThickness)
    {
      double dTriArea, dTriVolume;
      IwVector3d vTriBarycenter;
      var aTriMoments = new IwTArray<IwVector3d>();
      // The output moment array is appended to, not cleared, so the caller should pass an empty
      // array. Otherwise the sums land on top of the entries already in it.
      const int iNumMoments = 6; // 3 second moments of area and then 3 mixed-moments of inertia

      for (int m = 0; m < iNumMoments; m++)
      {
        aTriMoments.Add(new IwVector3d(0, 0, 0));
      }
      rdArea = rdVolume = 0.0;
      rBarycenter = new IwVector3d(0, 0, 0);

      for (int m = 0; m < iNumMoments; m++)
      {
        aMoments.Add(new IwVector3d(0, 0, 0));
      }

      var aFaces = new IwTArray<IwPolyFace>();
      this.GetPolyFaces(aFaces);

      int iNumberOfFaces = aFaces.Size;

      var aFacesToDelete = new IwTArray<IwPolyFace>();
      // Non-triangle faces are replaced in this mesh, so computing the properties changes the brep
      // itself. The simple triangulation is used when the planar one throws.
      for (int i = 0; i < iNumberOfFaces; i++)
      {
        if (!aFaces[i].IsTriangle())
        {
          try
          {
            IwStatus x = aFaces[i].TriangulatePlanar(aFacesToDelete, null);
          }
          catch
          {
            IwStatus y = aFaces[i].TriangulateSimple(aFacesToDelete);
          }
        }
      }
      // The face list is fetched again because triangulation replaced faces; the list from before
      // would still hold the removed polygons.
      this.GetPolyFaces(aFaces);

      iNumberOfFaces = aFaces.Size;

      for (int i = 0; i < iNumberOfFaces; i++)
      {
        aFaces[i].ComputeProperties(crOriginOfComputation, dFaceThickness, out dTriArea, out dTriVolume, out vTriBarycenter, aTriMoments);
        rdArea = rdArea + dTriArea;
        rdVolume = rdVolume + dTriVolume;
        // Each face returns its own centroid, which is weighted here by the face's volume, so
        // dividing by the total volume gives the centroid. For example, two pieces of volume 1
        // with centroids (0,0,0) and (2,0,0) give (1,0,0).
        rBarycenter = rBarycenter + vTriBarycenter * dTriVolume;

        for (int m = 0; m < iNumMoments; m++)
        {
          aMoments[m] = aMoments[m] + aTriMoments[m];
        }
      }
      // A zero volume only raises an assertion. The division below still runs and gives infinity
      // or NaN components.
      if (System.Math.Abs(rdVolume) < 1e-12)
      {
        IwAssert.Fails();
      }
      rBarycenter = rBarycenter / rdVolume;
    }

    /// <summary>
    /// This helper function adds a face to a Brep that overlaps the original one, preserving vertex (and
    /// possibly also edge) ID's of the vtx's of the edges on the overlapping face. Since this is for up-building of BReps
    /// this is
    /// the most convenient way to make sure you can do SewWithTopologyOnly.
    /// You should only use this function if
    /// you actually use the global vertexID mapper for your polyBrep - the default off is assumed.
    /// </summary>
    /// <param name="polyBrepToCopyFrom">The poly brep to copy from.</param>
    /// <param name="facesToCopy">The faces to copy.</param>
    /// <param name="edgesToSew">optional array where newly created edges around the sew zone must be appended to.
    /// If any such edges happen to be wire edges, then they should be removed and reconstructed with an extra step.</param>
    /// <param name="newFaces">The new faces.</param>
    /// <param name="createNewUniqueIDs">if set to <c>true</c> [create new unique ids].</param>
    public void CopyFacesFromWithVertexIDHelp(IwPolyBrep polyBrepToCopyFrom, IwTArray<IwPolyFace> facesToCopy,
      IwTArray<IwPolyEdge> edgesToSew, IwTArray<IwPolyFace> newFaces, bool createNewUniqueIDs = true)
    {
      // A copy of edgesToSew is used, so the edges added here are not appended to the caller's
      // array.
      var newEdges = new IwTArray<IwPolyEdge>(edgesToSew);
      var copiedToOriginal = new Dictionary<object, object>();

      // The map is filled by original to copy, so in the loop below Key is the original and Value
      // is the copy, whatever the local names say.
      CopyFacesFrom(polyBrepToCopyFrom, facesToCopy, false, // no attribute copying
          false, // no aux vertex copying
       null, // no optional back-pointers (pass null ptr)
      copiedToOriginal, // map from the original ent to the copied ent
        createNewUniqueIDs,
      copyPersistentIDs: false);

      // first make a vertex and edge map
      foreach (KeyValuePair<object, object> pair in copiedToOriginal)
      {
        switch (pair.Key)
        {
          case IwPolyVertex pFreePolyVertex: // this should be an itermediate one
            {
              var pSewVtx = pair.Value as IwPolyVertex; // created intermediately for copying
              // The vertex already in this brep that has the same unique ID as the original. It is
              // found only when IDs were kept and the global vertex mapper is in use.
              var pOtherPolyVertex = IDMappersGetPolyVertex(pFreePolyVertex.UniqueId);
              if (pSewVtx != null && pOtherPolyVertex != null)
              {
                // The ID is cleared before gluing so that the copy does not take over the mapper
                // slot of the vertex it merges into.
                pSewVtx.UniqueId = 0; // don't want to stay in the original map
                GlueVertices(pOtherPolyVertex, pSewVtx, null, null); // glue intermediate to final brep's correct copy
              }
              break;
            }
          case IwPolyEdge pFreeEdge:
            {
              var pCopyEdge = pair.Value as IwPolyEdge; // the newly created one for the face just created
              if (pCopyEdge != null)
              {
                newEdges.Add(pCopyEdge);
              }
              break;
            }
          // Regions, shells and loops also fall into this branch; the type test drops them and
          // only faces are collected.
          default: //IwPolyFace
            {
              var pNewFace = pair.Value as IwPolyFace;
              if (pNewFace != null)
              {
                newFaces.Add(pNewFace);
              }
              break;
            }
        }
      }
      // Sewing uses only the vertex identity that the gluing above made shared, not geometric
      // search.
      SewWithTopologyOnly(newEdges, Tolerance, false, false, 0.0, out bool iK, out int _);

      // Now convert any radial issues to wire edges
      foreach (var pEdge in newEdges)
      {
        // After sewing, a lamina edge that still has a radial is split from its wire partner. One
        // that has none gets a new wire edge, so each lamina ends with exactly one wire mate.
        if (pEdge.IsLamina())
        {
          if (pEdge.Radial != null)
          {
            RemoveWireEdgeFromLamina(pEdge);
          }
        }
        if (pEdge.IsLamina())
        {
          if (pEdge.Radial == null)
          {
            CreateWireEdgeOnLamina(pEdge, out IwPolyEdge _);
          }
        }
      }
    }

    /// <summary>
    /// Returns the copy already made for a vertex that was reached before, so shared vertices are
    /// copied only once per map.
    /// </summary>
    private IwPolyVertex CopyPolyVertex(IwPolyVertex originalVertex, bool copyAttributes, bool copyAuxVertexData, bool createNewUniqueIDs, Dictionary<IwPolyVertex, IwPolyVertex> vertexMap, Dictionary<object, object> backPointers, Dictionary<object, object> forwardPointers)
    {
      IwPolyVertex pNewPolyVertex = null;
      if (vertexMap.ContainsKey(originalVertex))
      {
        pNewPolyVertex = vertexMap[originalVertex];
      }
      else
      {
        pNewPolyVertex = new IwPolyVertex(originalVertex.m_vPoint, originalVertex.m_dTolerance);
        backPointers?.Add(pNewPolyVertex, originalVertex);

        forwardPointers?.Add(originalVertex, pNewPolyVertex);
        vertexMap.Add(originalVertex, pNewPolyVertex);

        pNewPolyVertex.IsOnSymmetryZPlane = originalVertex.IsOnSymmetryZPlane;
        pNewPolyVertex.IsOnSymmetryXPlane = originalVertex.IsOnSymmetryXPlane;
        pNewPolyVertex.IsOnSymmetryYPlane = originalVertex.IsOnSymmetryYPlane;
        pNewPolyVertex.UserIndex1 = originalVertex.UserIndex1;
        // The ID is copied early so the ID is known before the copy is inserted and notified. The
        // branch below then either clears it for a new one or copies it again.
        pNewPolyVertex.UniqueId = originalVertex.UniqueId;
        pNewPolyVertex.SetAllFlags(originalVertex.GetAllFlags());
        m_pVertexListHead.PostInsert(pNewPolyVertex);
        if (copyAttributes)
        {
          originalVertex.Notify(IwNotifyOperation.CopyNotification, pNewPolyVertex, null);
        }
        // An original ID of zero always gets a new ID, even when the caller asked to keep IDs.
        if (createNewUniqueIDs || originalVertex.UniqueId == 0)
        {
          pNewPolyVertex.UniqueId = 0;
          pNewPolyVertex.Notify(IwNotifyOperation.ConstructionNotification, this, null);
        }
        else
        {
          pNewPolyVertex.UniqueId = originalVertex.UniqueId;
        }
      }
      return pNewPolyVertex;
    }

    /// <summary>
    /// Copies one edge into newLoop, or into the wire edge list when newLoop is null. The radial
    /// links are joined only to neighbours already in edgeMap, so copying in a different order
    /// leaves different links.
    /// </summary>
    private IwPolyEdge CopyPolyEdge(IwPolyEdge originalEdge, IwPolyLoop newLoop, bool copyAttributes, bool copyAuxVertexData, bool createNewUniqueIDs, Dictionary<IwPolyEdge, IwPolyEdge> edgeMap, Dictionary<IwPolyVertex, IwPolyVertex> vertexMap, Dictionary<IwPolyVertAuxData, IwPolyVertAuxData> auxDataMap, Dictionary<object, object> backPointers, Dictionary<object, object> forwardPointers)
    {
      var pNewPolyEdge = new IwPolyEdge(originalEdge.Tolerance);
      backPointers?.Add(pNewPolyEdge, originalEdge);

      if (forwardPointers != null)
      {
        if (forwardPointers.ContainsKey(originalEdge))
        {
          bool removed = forwardPointers.Remove(originalEdge);
        }
        forwardPointers.Add(originalEdge, pNewPolyEdge);
      }
      if (copyAttributes)
      {
        originalEdge.Notify(IwNotifyOperation.CopyNotification, pNewPolyEdge, null);
      }
      // An edge copied again replaces the older map entry, so later lookups find the latest copy.
      if (edgeMap.ContainsKey(originalEdge))
      {
        bool removed = edgeMap.Remove(originalEdge);
      }
      edgeMap.Add(originalEdge, pNewPolyEdge);
      pNewPolyEdge.UserIndex1 = originalEdge.UserIndex1;
      pNewPolyEdge.m_lUniqueId = originalEdge.m_lUniqueId;
      pNewPolyEdge.SetAllFlags(originalEdge.GetAllFlags());
      // Aux data is cleared first so that a copy without aux data never shares the original's aux
      // object.
      pNewPolyEdge.m_pAuxData = null;
      if (newLoop != null)
      {
        newLoop.PostInsert(pNewPolyEdge);
      }
      else
      {
        m_pWireEdgesListHead.PostInsert(pNewPolyEdge);
      }
      if (createNewUniqueIDs || originalEdge.UniqueId == 0)
      {
        pNewPolyEdge.UniqueId = 0;
        pNewPolyEdge.Notify(IwNotifyOperation.ConstructionNotification, null, null);
      }
      else
      {
        pNewPolyEdge.UniqueId = originalEdge.UniqueId;
      }
      if (copyAuxVertexData && (originalEdge.m_pAuxData != null))
      {
        var edgeAuxVertexData = originalEdge.m_pAuxData as IwPolyVertAuxData;
        IwPolyVertAuxData newEdgeAuxVertexData = null;
        if (edgeAuxVertexData != null)
        {
          if (auxDataMap.ContainsKey(edgeAuxVertexData))
          {
            newEdgeAuxVertexData = auxDataMap[edgeAuxVertexData];
          }
          else
          {
            // The new aux data is never added to auxDataMap, so every edge that shares one aux
            // object gets its own copy.
            newEdgeAuxVertexData = new IwPolyVertAuxData();
            newEdgeAuxVertexData.m_vNormal = edgeAuxVertexData.m_vNormal;
            newEdgeAuxVertexData.m_vUV = edgeAuxVertexData.m_vUV;
            newEdgeAuxVertexData.m_lLongValue = edgeAuxVertexData.m_lLongValue;
            newEdgeAuxVertexData.m_lNumUsers = edgeAuxVertexData.m_lNumUsers;
          }
          pNewPolyEdge.m_pAuxData = newEdgeAuxVertexData;
        }
      }
      // Splices the copy into the radial ring of copies made earlier. The original's neighbours
      // that were not copied are left out of the ring.
      var pOriginalNextRadialEdge = originalEdge.m_pNextRadialE;
      if (pOriginalNextRadialEdge != null && edgeMap.ContainsKey(pOriginalNextRadialEdge))
      {
        var pNextRadialEdge = edgeMap[pOriginalNextRadialEdge];

        pNewPolyEdge.m_pNextRadialE = pNextRadialEdge;
        pNextRadialEdge.m_pLastRadialE = pNewPolyEdge;
      }

      var pOriginalLastRadialEdge = originalEdge.m_pLastRadialE;
      if (pOriginalLastRadialEdge != null)
      {
        if (edgeMap.ContainsKey(pOriginalLastRadialEdge))
        {
          var pLastRadialEdge = edgeMap[pOriginalLastRadialEdge];
          pNewPolyEdge.m_pLastRadialE = pLastRadialEdge;
          pLastRadialEdge.m_pNextRadialE = pNewPolyEdge;
        }
      }
      return pNewPolyEdge;

    }

    /// <summary>
    ///   Creates a set of wire edges in this object, based on the input edges (which may be topologically linked
    ///   and connected or not). It is not guaranteed to keep the wire edges so they are identical in some topological
    ///   sense, only geometric. That means you might not get as many wire edges inputted since connections may be
    ///   lost.
    /// </summary>
    /// <param name="crPolyBrepToCopy">The cr poly brep to copy from.</param>
    /// <param name="wireEdgesToCopy">The wire edges to copy.</param>
    /// <param name="copyAttributes">The copy attributes.</param>
    /// <param name="copyAuxVertexData">The copy aux vertex data.</param>
    /// <param name="createNewUniqueIDs">The create new unique IDs.</param>
    /// <param name="backPointers">The back pointers.</param>
    /// <param name="forwardPointers">The forward pointers.</param>
    public void CopyWireEdgesFrom(IwPolyBrep crPolyBrepToCopy, IwTArray<IwPolyEdge> wireEdgesToCopy, bool copyAttributes, bool copyAuxVertexData,
        bool createNewUniqueIDs,
        Dictionary<object, object> backPointers, Dictionary<object, object> forwardPointers)
    {
      var vertex2VertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
      var edge2EdgeMap = new Dictionary<IwPolyEdge, IwPolyEdge>(256);
      var vertexAuxData2vertexAuxDataMap = new Dictionary<IwPolyVertAuxData, IwPolyVertAuxData>(256);

      // The maps are seeded from copies made earlier, such as by CopyFacesFrom, so wire edges join
      // vertices that were already copied. A forwardPointers of null throws here.
      foreach (KeyValuePair<object, object> pair in forwardPointers)
      {
        if (pair.Key is IwPolyVertex)
        {
          var oldEntity = pair.Key as IwPolyVertex;
          IwPolyVertex newEntity = pair.Value as IwPolyVertex;

          vertex2VertexMap.Add(oldEntity, newEntity);
        }
        if (pair.Key is IwPolyEdge)
        {
          edge2EdgeMap.Add(pair.Key as IwPolyEdge, pair.Value as IwPolyEdge);
        }
      }

      var newWireEdges = IwPolyEdge.CreateArray();
      foreach (IwPolyEdge pWireEdge in wireEdgesToCopy)
      {
        IwPolyEdge pNewWireEdge = null;

        // An edge that already has a copy is skipped. Only the start vertex is attached, so a wire
        // edge's end comes from its radial partner.
        if (!forwardPointers.ContainsKey(pWireEdge)) // remember: we could have shared vertices with other copied stuff
        {
          pNewWireEdge = CopyPolyEdge(pWireEdge, null, false, false, false, edge2EdgeMap, vertex2VertexMap, vertexAuxData2vertexAuxDataMap, backPointers, forwardPointers);
          newWireEdges.Add(pNewWireEdge);
          IwPolyVertex pWireVtx = pWireEdge.StartVertex;
          var pNewWireVtx = CopyPolyVertex(pWireVtx, copyAttributes, copyAuxVertexData, createNewUniqueIDs, vertex2VertexMap, backPointers, forwardPointers);
          pNewWireVtx.AddPolyEdge(pNewWireEdge);
        }
      }
      foreach (var pNewWireEdge in newWireEdges)
      {
        // Each new wire edge is expected to have a radial partner running the other way. This only
        // asserts and changes nothing.
        if ((pNewWireEdge.Radial == null) || (pNewWireEdge.StartVertex != pNewWireEdge.Radial.EndVertex))
        {
          IwAssert.Fails();
        }
      }
    }

    /// <summary>
    /// Copies the faces from one PolyBrep into this PolyBrep, specified as an array of poly faces to copy (which must all be within
    /// the same poly shell in the crPolyBrepToCopy).
    /// </summary>
    /// <param name="crPolyBrepToCopy">The PolyBrep to copy the faces from (can be the same as this PolyBrep)</param>
    /// <param name="optFacesToCopy">Optional pointer to an array of faces to copy</param>
    /// <param name="optBackPointers">Optional pointer to back pointers (copy-edges to originals) - created by caller</param>
    /// <param name="optForwardPointers">Optional pointer to forward pointers (copy-vertices to originals) - created by caller</param>
    /// <param name="copyPersistentIDs">if set to <c>true</c> then copy persistent IDs</param>
    /// <param name="copyAttributes">if set to <c>true</c> copy the ENTITEM attributes as well (works even if optForwardPointers or optBackPointers == NULL).</param>
    /// <param name="createNewUniqueIDs"></param>
    /// <param name="copyAuxVertexData"></param>
    /// <remarks>No faces are actually removed from the crPolyBrepToCopy (that is the responsibility of the calling function), and the
    /// faces are never sewn. One way to do a faceless BRep copy (although with the regions and shells) is to empty the arrays and call this 2x.
    /// On the first time, pass in the original BRep with the faces to "empty" - this brings over all the sew stuff sans faces and then
    /// call it again with the BRep to copyto (empty it first!) and then the input BRep recieves everything, so they are both the same except
    /// the faces in the first are "removed", although they remain in the second to sew them up.</remarks>
    public void CopyFacesFrom(IwPolyBrep crPolyBrepToCopy, System.Collections.Generic.IEnumerable<IwPolyFace> optFacesToCopy, bool copyAttributes, bool copyAuxVertexData,
      Dictionary<object, object> optBackPointers = null, Dictionary<object, object> optForwardPointers = null,
      bool createNewUniqueIDs = false, bool copyPersistentIDs = false)
    {
      var edgesToCopy = new IwTArray<IwPolyEdge>(256);
      Dictionary<IwPolyFace, IwPolyFace> faceMap = null;

      Dictionary<IwPolyRegion, IwPolyRegion> regionsMap = null;
      Dictionary<IwPolyShell, IwPolyShell> shellsMap = null;

      // With a face subset, only the regions and shells that contain those faces are recreated.
      // Without one, every region, shell and face is copied.
      if (optFacesToCopy != null)
      {
        faceMap = new Dictionary<IwPolyFace, IwPolyFace>(256);
        regionsMap = new Dictionary<IwPolyRegion, IwPolyRegion>(256);
        shellsMap = new Dictionary<IwPolyShell, IwPolyShell>(256);

        var facesToCopy = new IwTArray<IwPolyFace>(optFacesToCopy);

        // this map has pairs - only used as a comparison lookup
        faceMap.AddPairs(facesToCopy, facesToCopy);
        foreach (var origFace in optFacesToCopy)
        {
          var pOriginalPolyShell = origFace.PolyShell;
          if (pOriginalPolyShell == null)
          {
            // A face without a shell is asserted on and then skipped; it never reaches the shell
            // map, so it is not copied.
            IwAssert.Fails();
            continue;
          }
          else
          {
            if (origFace != null)
            {
              if (!shellsMap.ContainsKey(pOriginalPolyShell))
              {
                shellsMap.Add(pOriginalPolyShell, pOriginalPolyShell);
                var pOriginalRegion = pOriginalPolyShell.PolyRegion;
                if (!regionsMap.ContainsKey(pOriginalRegion))
                {
                  regionsMap.Add(pOriginalRegion, pOriginalRegion);
                }
              }
            }
          }
        }
      }

      // make these ok to call
      if (optBackPointers != null)
      {
        // The caller's maps are emptied so they describe this copy alone.
        optBackPointers.Clear();
      }
      if (optForwardPointers != null)
      {
        optForwardPointers.Clear();
      }

      var edge2EdgeMap = new Dictionary<IwPolyEdge, IwPolyEdge>(256);
      var vertex2VertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>(256);
      var vertexAuxData2vertexAuxDataMap = new Dictionary<IwPolyVertAuxData, IwPolyVertAuxData>(256);

      if (copyAttributes)
      {
        crPolyBrepToCopy.Notify(IwNotifyOperation.CopyNotification, this);
      }

      var polyLoops = new IwTArray<IwPolyLoop>(256);
      var edges = new IwTArray<IwPolyEdge>(256);
      var polyRegions = new IwTArray<IwPolyRegion>(32);
      crPolyBrepToCopy.GetPolyRegions(polyRegions);

      var polyShells = new IwTArray<IwPolyShell>(32);

      for (int i = 0; i < polyRegions.Size; i++)
      {
        IwPolyRegion pOldRegion = polyRegions[i];
        if ((optFacesToCopy != null) && !regionsMap.ContainsKey(pOldRegion))
        {
          continue;
        }
        var pNewRegion = new IwPolyRegion(this);
        if (createNewUniqueIDs)
        {
          pNewRegion.Notify(IwNotifyOperation.ConstructionNotification, null);
        }
        if (optBackPointers != null)
        {
          if (optBackPointers.ContainsKey(pNewRegion))
          {
            bool b = optBackPointers.Remove(pNewRegion);
          }
          optBackPointers.Add(pNewRegion, pOldRegion);
        }
        if (optForwardPointers != null)
        {
          if (optForwardPointers.ContainsKey(pOldRegion))
          {
            bool b = optForwardPointers.Remove(pOldRegion);
          }
          optForwardPointers.Add(pOldRegion, pNewRegion);
        }
        if (copyAttributes)
        {
          pOldRegion.Notify(IwNotifyOperation.CopyNotification, pNewRegion);
        }
        pOldRegion.GetPolyShells(polyShells);
        for (int j = 0; j < polyShells.Size; j++)
        {
          IwPolyShell pOldShell = polyShells[j];
          if ((optFacesToCopy != null) && !shellsMap.ContainsKey(pOldShell))
          {
            continue;
          }
          var pNewShell = new IwPolyShell(pNewRegion);
          if (createNewUniqueIDs)
          {
            pNewShell.Notify(IwNotifyOperation.ConstructionNotification, null);
          }
          if (optBackPointers != null)
          {
            if (optBackPointers.ContainsKey(pNewShell))
            {
              bool b = optBackPointers.Remove(pNewShell);
            }
            optBackPointers.Add(pNewShell, pOldShell);
          }
          if (optForwardPointers != null)
          {
            if (optForwardPointers.ContainsKey(pOldShell))
            {
              bool b = optForwardPointers.Remove(pOldShell);
            }
            optForwardPointers.Add(pOldShell, pNewShell);
          }
          if (copyAttributes)
          {
            pOldShell.Notify(IwNotifyOperation.CopyNotification, pNewShell);
          }

          using (var facesInShell = new IwTArray<IwPolyFace>())
          {
            if (optFacesToCopy != null)
            {
              foreach (KeyValuePair<IwPolyFace, IwPolyFace> pair in faceMap)
              {
                if (pair.Key.PolyShell == pOldShell)
                {
                  facesInShell.Add(pair.Key);
                }
              }
            }
            else
            {
              pOldShell.GetPolyFaces(facesInShell);
            }
            foreach (var pOldFace in facesInShell)
            {
              var pNewFace = new IwPolyFace(pOldFace.Tolerance, null, null, pNewShell);
              if (optBackPointers != null)
              {
                if (optBackPointers.ContainsKey(pNewFace))
                {
                  bool b = optBackPointers.Remove(pNewFace);
                }
                optBackPointers.Add(pNewFace, pOldFace);
              }
              if (optForwardPointers != null)
              {
                if (optForwardPointers.ContainsKey(pOldFace))
                {
                  bool b = optForwardPointers.Remove(pOldFace);
                }
                optForwardPointers.Add(pOldFace, pNewFace);
              }
              if (copyAttributes)
              {
                pOldFace.Notify(IwNotifyOperation.CopyNotification, pNewFace);
              }
              pNewFace.SetAllFlags(pOldFace.GetAllFlags());
              pNewFace.m_pFace = pOldFace.m_pFace;

              // non-obvious calculations are copied as these may NOT need to be
              // recalculated, which for all faces could be laborious. So always copy these.
              pNewFace.m_vNormal = pOldFace.m_vNormal;
              pNewFace.m_dMaxDeviation = pOldFace.m_dMaxDeviation;
              pNewFace.m_vSphereCenter = pOldFace.m_vSphereCenter;
              pNewFace.m_dSphereRadius = pOldFace.m_dSphereRadius;
              pNewFace.m_lUserLong1 = pOldFace.m_lUserLong1;
              pNewFace.m_lSmoothGroup = pOldFace.m_lSmoothGroup;
              // When new IDs are wanted and the face mapper exists, the old ID is kept if its slot
              // is free. An ID that is out of range or already taken is set to zero on the source
              // face itself, which changes the source brep.
              if (this.FaceIdMapper != null && createNewUniqueIDs)
              {
                IwTArray<IwPolyFace> aMapArray = this.FaceIdMapper.ObjectArray;
                if (pOldFace.UniqueId > 0 && pOldFace.UniqueId < aMapArray.Size)
                {
                  if (aMapArray[pOldFace.UniqueId] == null)
                  {
                    aMapArray[pOldFace.UniqueId] = pNewFace;
                  }
                  else
                  {
                    pOldFace.UniqueId = 0; // need to make unique
                  }
                }
                else
                {
                  pOldFace.UniqueId = 0; // need to make unique
                }
              }
              pNewFace.UniqueId = pOldFace.UniqueId;
              if (copyPersistentIDs)
              {
                pNewFace.PersistentID = pOldFace.PersistentID;
              }
              pNewFace.m_lSmoothGroup = pOldFace.m_lSmoothGroup;
              // The check runs after the block above, so a cleared ID gets a new one by
              // notification.
              if (createNewUniqueIDs || pOldFace.UniqueId == 0)
              {
                pNewFace.UniqueId = 0;

                pNewFace.Notify(IwNotifyOperation.ConstructionNotification, null);
              }
              pOldFace.GetPolyLoops(polyLoops);
              foreach (IwPolyLoop pOldLoop in polyLoops)
              {
                var pNewLoop = new IwPolyLoop(pNewFace);
                if (optBackPointers != null)
                {
                  if (optBackPointers.ContainsKey(pNewLoop))
                  {
                    bool b = optBackPointers.Remove(pNewLoop);
                  }
                  optBackPointers.Add(pNewLoop, pOldLoop);
                }
                if (optForwardPointers != null)
                {
                  if (optForwardPointers.ContainsKey(pOldLoop))
                  {
                    bool b = optForwardPointers.Remove(pOldLoop);
                  }
                  optForwardPointers.Add(pOldLoop, pNewLoop);
                }
                if (copyAttributes)
                {
                  pOldLoop.Notify(IwNotifyOperation.CopyNotification, pNewLoop);
                }
                // these values are all copied as they are NOT calculated - important to copy them
                // right
                pNewLoop.m_eOrientation = pOldLoop.m_eOrientation;
                pNewLoop.m_bClosed = pOldLoop.m_bClosed;
                pOldLoop.GetPolyEdges(edges);
                foreach (var pOldEdge in edges)
                {
                  edgesToCopy.Add(pOldEdge);
                  IwPolyEdge pNewEdge = CopyPolyEdge(pOldEdge, pNewLoop, copyAttributes, copyAuxVertexData, createNewUniqueIDs, edge2EdgeMap, vertex2VertexMap, vertexAuxData2vertexAuxDataMap, optBackPointers, optForwardPointers);
                  if (!edge2EdgeMap.ContainsKey(pOldEdge))
                  {
                    edge2EdgeMap.Add(pOldEdge, pNewEdge);
                  }

                  IwPolyVertex pOldVtx = pOldEdge.StartVertex;
                  IwPolyVertex pNewVtx = CopyPolyVertex(pOldVtx, copyAttributes, copyAuxVertexData, createNewUniqueIDs, vertex2VertexMap, optBackPointers, optForwardPointers);
                  // An edge gets its start vertex only once; copies reached again through the map
                  // keep their first vertex.
                  if (pNewEdge.StartVertex == null)
                  {
                    pNewVtx.AddPolyEdge(pNewEdge);
                  }
                }
              }
            }
          }
        }
      }
      // The radial links are fixed again once every edge exists, because during the copy a
      // neighbour might not have been copied yet.
      foreach (var pOldEdge in edgesToCopy)
      {
        IwPolyEdge pNewEdge = edge2EdgeMap[pOldEdge];
        if (optFacesToCopy != null)
        {
          // With a face subset, an edge whose radial neighbour was not copied becomes a one-edge
          // ring (lamina) and both links point to itself.
          if ((pOldEdge.m_pNextRadialE == null) || !edge2EdgeMap.ContainsKey(pOldEdge.m_pNextRadialE))
          {
            pNewEdge.m_pNextRadialE = pNewEdge;
            pNewEdge.m_pLastRadialE = pNewEdge;
            continue;
          }
        }

        if ((pOldEdge.m_pNextRadialE != null) && edge2EdgeMap.ContainsKey(pOldEdge.m_pNextRadialE))
        {
          pNewEdge.m_pNextRadialE = edge2EdgeMap[pOldEdge.m_pNextRadialE];
        }
        else
        {
          pNewEdge.m_pNextRadialE = pNewEdge;
        }
        if ((pOldEdge.m_pLastRadialE != null) && edge2EdgeMap.ContainsKey(pOldEdge.m_pLastRadialE))
        {
          pNewEdge.m_pLastRadialE = edge2EdgeMap[pOldEdge.m_pLastRadialE];
        }
        else
        {
          pNewEdge.m_pLastRadialE = pNewEdge;
        }
      }
      // IDs were cleared during the copy; the mappers give out the new ones once all topology is
      // built.
      if (createNewUniqueIDs)
      {
        IDMappersAssignIDsToNewTopology();
      }
    }
  }
}
