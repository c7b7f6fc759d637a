using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
  /*! @ingroup Brep 
   * @brief Forms triangles from mesh and outputs it to a specified file.
   * 
   * This class is used to write triangles formed from mesh to a specified file.*/
  public class IwPolygonSLAOutput : IwFileBasedPolyOutput
  {
    /*! Starts a new solid for each surface if equal to 1.*/
    public int m_lMode;
    /*! Last output surface.*/
    IwSurface m_pLastSurf;
    /*! Counts the solids.*/
    public int m_lSolidCounter;
    /*! Stores the vertices.*/
    public IwTArray<IwVector3d> m_sVertices;

    /// <summary>
    /// Constructor for the IwPolygonSLAOutput class.
    /// </summary>
    /// <param name="cOutputFileName"> Output file name.</param>
    /// <param name="eType"> File type.</param>
    /// <param name="lMode"> Start a new solid for each surface if lMode is equal to 1.</param>
    /// <param name="rbFailure"> General failure.</param>
    public IwPolygonSLAOutput(
      string cOutputFileName,
      IwFileType eType,
      int lMode,
      out bool rbFailure)
      : base(cOutputFileName, eType, true, out rbFailure)
    {
      // The base class writes triangles only; normals are computed per facet in OutputPolygon
      // instead of being generated.
      m_eOutputType = IwPolygonOutputType.Triangles;
      m_generateNormalsFlag = false;
      // Solid names start at solid_1; the counter advances only when a new surface starts in mode
      // 1.
      m_lSolidCounter = 1;
      // Null means no surface has been output yet, so the first polygon never closes a solid.
      m_pLastSurf = null;
      m_lMode = lMode;
      m_sVertices = new IwTArray<IwVector3d>();
    }

    /// <summary>
    /// Writes the start of the solid.
    /// </summary>
    /// <param name="solidName">Name of the solid.</param>
    public void WriteStartOfSolid(string solidName)
    {
      var cBuffer = new System.Text.StringBuilder();
      // This line has no trailing newline; each following record starts with its own CRLF.
      var rcOut = cBuffer.AppendFormat(IwUtil.CreateString("\r\nsolid %s"), solidName);
      m_dataBase.ABWriteStringNatural(cBuffer.ToString());
    }
    /// <summary>
    /// Closes the file.
    /// </summary>
    public void CloseFile()
    {
      if (m_dataBase != null)
      {
        m_dataBase.CloseFile();
      }

    }

    /// <summary>
    /// The AB SDK IwPolygonOutput does not support outputting a mesh. Polygon(triangle) meshes are
    /// treated as polygons in IwPolygonOutput. Therefore this function converts polygon meshes back
    /// into polygons.
    /// </summary>
    /// <param name="rPolygonVertexCounts"> gives the number of points per polygon.</param>
    /// <param name="rPolygonVertexIndices">indexes into rPolygon3DPoints for polygon vertices.</param>
    /// <param name="rPolygonNormalIndices">indexes into rSurfaceNormals for polygon normals.</param>
    /// <param name="rPolygonTextureIndices">indexes into rTexturePoints for texture vertices (u,v,w).</param>
    /// <param name="rPolygon3DPoints">All of the 3d points for the mesh.</param>
    /// <param name="rSurfaceNormals">All of the normal unit vectors for the mesh. One per polygon.</param>
    /// <param name="rTexturePoints">All of the UV points for the mesh.</param>
    /// <param name="pFace">IwFace that the mesh was extracted from (optional).</param>
    /// <param name="rEdgeVisibility">Flag which signifies whether an edge on the face is visible or not.</param>
    /// <param name="rEdgeuses">Array of IwEdgeuses associated with the polygon vertices (optional).</param>
    /// <param name="optPolyFaces">The polyfaces associated with the mesh (optional).</param>
    public override void OutputMesh(
      IwTArray<int> rPolygonVertexCounts,
      IwTArray<int> rPolygonVertexIndices,
      IwTArray<int> rPolygonNormalIndices,
      IwTArray<int> rPolygonTextureIndices,
      IwTArray<IwVector3d> rPolygon3DPoints,
      IwTArray<IwVector3d> rSurfaceNormals,
      IwTArray<IwVector2d> rTexturePoints,
      IwFace pFace,
      IwTArray<bool> rEdgeVisibility,
      IwTArray<IwEdgeuse> rEdgeuses = null,
      IwTArray<IwFace> optPolyFaces = null)
    {
      // Never cleared, so every non-triangle polygon raises the assertion.
      var bOnlyTriangles = true;

      var i = 0;

      // Counts and indices run in step: i advances by each polygon's count, whether it is written
      // or skipped, so later polygons still read their own vertices.
      foreach (var polygonPointCount in rPolygonVertexCounts)
      {
        switch (polygonPointCount)
        {
          case 3:
            {
              var aPolygon3DPoints = new IwVector3d[3];

              // Only triangles are allowed with ASCII STL files.
              for (var j = 0; j < polygonPointCount; j++)
              {
                // Only positions are copied; normals, texture indices and edge data are not
                // written to the file.
                aPolygon3DPoints[j] = rPolygon3DPoints[rPolygonVertexIndices[i++]];
              }

              // The surface is passed as null, so in mode 1 a mesh never starts a new solid.
              OutputPolygon(0, 3, aPolygon3DPoints, null, null, null);

              break;
            }

          default:
            {
              if (bOnlyTriangles)
              {
                IwAssert.Message("Only triangles are allowed with ASCII STL files.");
                IwAssert.Fails();
              }

              // Skips the indices of the dropped polygon so the next one stays aligned; a 4-point
              // count moves i by 4.
              i += polygonPointCount;

              break;
            }
        }
      }

    }

    /// <summary>
    /// Outputs a polygon to a file specified by the user as a triangle.
    /// </summary>
    /// <param name="lPolygonType">Polygon type</param>
    /// <param name="lNumPoints">Total number of points.</param>
    /// <param name="sPoints">Output points.</param>
    /// <param name="aPolygonNormals">Normals per polygon.</param>
    /// <param name="aPolygonUVPoints">UV points per polygon.</param>
    /// <param name="pSurface">IwSurface pointer.</param>
    public override void OutputPolygon(
      int lPolygonType,
      int lNumPoints,
      IwVector3d[] sPoints,
      IwVector3d[] aPolygonNormals,
      IwVector2d[] aPolygonUVPoints,
      IwSurface pSurface)
    {
      IwVector3d cVertex0ToVertex1;
      IwVector3d cVertex0ToVertex2;
      IwVector3d cVertex1ToVertex2;
      IwVector3d crossProduct_01_02;

      double dDegenerateThreshold;

      if (lNumPoints != 3)
      {
        IwAssert.Fails();
      }

      // Create a solid for each surface.
      // Don't do this for binary files : size exceeded.
      if (m_eFileType == IwFileType.ASCIIFileType)
      {
        // A solid is closed and a new one opened only when the surface changes after at least one
        // earlier polygon. Binary output skips this branch.
        if (m_lMode == 1 && (pSurface != m_pLastSurf) && (m_pLastSurf != null))
        {
          var cBuffer = new System.Text.StringBuilder();
          var rcOut = cBuffer.AppendFormat(IwUtil.CreateString("\r\n  endsolid solid_%ld"), m_lSolidCounter);
          m_dataBase.ABWriteStringNatural(cBuffer.ToString());

          m_lSolidCounter++;

          cBuffer.Clear();
          var rcOut1 = cBuffer.AppendFormat(IwUtil.CreateString("\r\nsolid solid_%ld"), m_lSolidCounter);
          m_dataBase.ABWriteStringNatural(cBuffer.ToString());
        }
      }

      // Updated before the degenerate checks, so a skipped triangle still counts as the last
      // surface.
      m_pLastSurf = pSurface;

      cVertex0ToVertex1 = sPoints[1] - sPoints[0];
      cVertex0ToVertex2 = sPoints[2] - sPoints[0];
      cVertex1ToVertex2 = sPoints[2] - sPoints[1];

      // The threshold scales with the first vertex's largest coordinate: MaxDimension 99 gives
      // 1e-6 * 100 / 100 = 1e-6.
      dDegenerateThreshold = 0.000001 * (1.0 + sPoints[0].MaxDimension) / 100.0;

      // A triangle with any edge shorter than the threshold is dropped without writing or counting
      // it.
      if (cVertex0ToVertex1.Length() < dDegenerateThreshold ||
          cVertex0ToVertex2.Length() < dDegenerateThreshold ||
          cVertex1ToVertex2.Length() < dDegenerateThreshold)
      {
        return;
      }

      // Unitizing both edges first makes the cross-product length the sine of the angle at vertex
      // 0, so the 1e-12 test does not depend on triangle size.
      cVertex0ToVertex1.Unitize();
      cVertex0ToVertex2.Unitize();

      crossProduct_01_02 = cVertex0ToVertex1 * cVertex0ToVertex2;

      // Collinear vertices give a near-zero cross product and no usable normal, so the facet is
      // skipped.
      if (crossProduct_01_02.Length() < 1e-12)
      {
        return;
      }

      crossProduct_01_02.Unitize();

      // Count the polygon outputs.
      m_lPolygonsOutputCount++;

      if (m_eFileType == IwFileType.ASCIIFileType)
      {
        var cBuffer = new System.Text.StringBuilder();
        var rcOut = cBuffer.AppendFormat(
          IwUtil.CreateString("\r\n  facet normal %f %f %f"),
          crossProduct_01_02.x,
          crossProduct_01_02.y,
          crossProduct_01_02.z);
        m_dataBase.ABWriteStringNatural(cBuffer.ToString());

        cBuffer.Clear();
        var rcOut1 = cBuffer.AppendFormat(IwUtil.CreateString("\r\n    outer loop"));
        m_dataBase.ABWriteStringNatural(cBuffer.ToString());

        // Vertices are written in input order, so the facet normal follows their winding.
        for (var i = 0; i < 3; i++)
        {
          var cVertex = sPoints[i];
          cBuffer.Clear();
          var rcOut2 = cBuffer.AppendFormat(
            IwUtil.CreateString("\r\n     vertex %f %f %f"),
            cVertex.x,
            cVertex.y,
            cVertex.z);
          m_dataBase.ABWriteStringNatural(cBuffer.ToString());
        }

        cBuffer.Clear();
        var rcOut3 = cBuffer.AppendFormat(IwUtil.CreateString("\r\n    endloop"));
        m_dataBase.ABWriteStringNatural(cBuffer.ToString());

        cBuffer.Clear();
        var rcOut4 = cBuffer.AppendFormat(IwUtil.CreateString("\r\n  endfacet"));
        m_dataBase.ABWriteStringNatural(cBuffer.ToString());

      }
      else
      {
        // Binary output only buffers the vertices here, three per facet; nothing is written to the
        // file from this method.
        m_sVertices.Add(sPoints[0]);
        m_sVertices.Add(sPoints[1]);
        m_sVertices.Add(sPoints[2]);
      }
    }

    /// <summary>
    /// Writes the closing line of the output, if ASCII format is chosen.
    /// </summary>
    public override void CompletedPolygonOutput()
    {
      // Any type other than binary gets the closing text line.
      if (m_eFileType != IwFileType.BinaryFileType)
      {
        var cBuffer = new System.Text.StringBuilder();
        var rcOut3 = cBuffer.Append(IwUtil.CreateString("\r\nend of file"));
        m_dataBase.ABWriteStringNatural(cBuffer.ToString());
      }

      // Called after the closing line so the base completion runs last.
      base.CompletedPolygonOutput();
    }

    /// <summary>
    /// Writes the specified physical geometry result to the desired file.
    /// </summary>
    /// <param name="brep">The brep.</param>
    /// <param name="materials">The materials.</param>
    /// <param name="brepNumber">The brep number</param>
    /// <param name="placement">The placement.</param>
    /// <param name="scale">The scale factor.</param>
    public void WritePoly(IwPolyBrep brep, IwTArray<IwMaterialDefinition> materials, int brepNumber, IwAxis2Placement placement, IwVector3d scale)
    {
      // Works on a copy, so triangulation does not change the caller's brep.
      using (var iPolyBrep = new IwPolyBrep(brep))
      {
        var polyFaces = iPolyBrep.GetPolyFaces();
        var polyTriangleInfo = new IwTArray<IwPolyFace>();
        foreach (var polyFace in polyFaces)
        {
          // Each face is triangulated into the shared list; the returned status is not checked.
          var iStatus = polyFace.TriangulatePlanar(polyTriangleInfo);
        }

        using (var mesh = iPolyBrep.CreateMeshStructureFromPolyBrep())
        {
          // The transform is applied to the mesh built from the copy, not to the input brep.
          mesh.Transform(placement, scale);

          bool bFailure;
          // Output passes through this object, so each triangle comes back through OutputMesh or
          // OutputPolygon.
          mesh.WriteToStlFile(null, IwFileType.ASCIIFileType,  createNewFile:true, out bFailure, this);
        }
      }
    }


    public void WriteMesh(IwMesh mesh, IwTArray<IwMaterialDefinition> materials, int brepNumber, IwAxis2Placement placement, IwVector3d scale)
    {
      // The vertex and normal data are saved first because Transform changes the caller's mesh.
      IwTArray<IwVector3d> oldVertexPoints = new IwTArray<IwVector3d>();
      int i = oldVertexPoints.Append(mesh.VertexPoints);
      IwTArray<IwVector3d> oldNormalVectors = new IwTArray<IwVector3d>();
      int j = oldNormalVectors.Append(mesh.NormalVectors);
      try
      {
        mesh.Transform(placement, scale);
        bool bFailure;
        mesh.WriteToStlFile(null, IwFileType.ASCIIFileType, false, out bFailure, this);
      }
      finally
      {
        // Restores the saved data even when writing throws, so the caller's mesh leaves this call
        // as it came in.
        mesh.VertexPoints.ReSet();
        int k = mesh.VertexPoints.Append(oldVertexPoints);
        mesh.NormalVectors.ReSet();
        int m = mesh.NormalVectors.Append(oldNormalVectors);
      }
    }
    /// <summary>
    /// Writes the brep to the output file.
    /// </summary>
    /// <param name="brep">The brep.</param>
    /// <param name="materials">The materials.</param>
    /// <param name="brepNumber">The brep number.</param>
    /// <param name="cacheContainer">The cache container.</param>
    /// <param name="placement">The placement.</param>
    /// <param name="scale">The scale factor.</param>
    public void WriteBrep(
        IwBrep brep,
        IwTArray<IwMaterialDefinition> materials,
        int brepNumber,
        IwBrepGraphicsCacheContainer cacheContainer,
        IwAxis2Placement placement,
        IwVector3d scale)
    {
      var faces = new IwTArray<IwFace>();
      brep.GetFaces(faces);

      var iCurrentBrepFace = 0;
      foreach (var face in faces)
      {
        // Hidden faces, faces without a cache and faces whose cache is hidden write nothing.
        if (!face.IsVisible)
        {
          continue;
        }

        var cache =  cacheContainer.GetCacheFromFaceID(face.UniqueId);
        if ((cache != null) && (!cache.m_hidden))
        {
          iCurrentBrepFace++;

          var surfaceNormals = new IwTArray<IwVector3d>();
          var iCount = cache.m_surfaceNormals.Size;
          surfaceNormals.SetSizeExact( iCount );
          for (var iIndex=0; iIndex<iCount; iIndex++)
          {
            var cNormal = cache.m_surfaceNormals[iIndex];
            // Scale is applied per axis before the placement, for normals as for points; the
            // normals are not unitized again.
            cNormal.x = cNormal.x * scale.x;
            cNormal.y = cNormal.y * scale.y;
            cNormal.z = cNormal.z * scale.z;

            cNormal = placement.TransformVector(cNormal);

            surfaceNormals[iIndex] = cNormal;
          }


          var Points3D = new IwTArray<IwVector3d>();
          var iCount1 = cache.m_3DPoints.Size;
          Points3D.SetSizeExact(iCount1);
          for (var iIndex = 0; iIndex < iCount1; iIndex++)
          {
            // Cache points are copied and transformed here; the cache keeps its original
            // coordinates.
            var cPoint = cache.m_3DPoints[iIndex];
            cPoint.x = cPoint.x * scale.x;
            cPoint.y = cPoint.y * scale.y;
            cPoint.z = cPoint.z * scale.z;

            cPoint = placement.TransformPoint(cPoint);

            Points3D[iIndex] = cPoint;
          }





          // Vertex indices are passed for the normal and texture indices too; OutputMesh reads
          // only the vertex indices.
          OutputMesh(cache.m_vertexCounts, cache.m_vertexIndices, cache.m_vertexIndices, cache.m_vertexIndices, Points3D, surfaceNormals, new IwTArray<IwVector2d>(cache.m_UVPoints.Select(p => new IwVector2d(p.x, p.y))), face, cache.m_edgeVisibility);
        }
      }
    }

    /// <summary>
    /// Writes the objects to the output file.
    /// </summary>
    /// <param name="objects">The objects.</param>
    /// <param name="materials">The materials.</param>
    /// <param name="graphicCacheContainers">The graphic cache containers.</param>
    /// <param name="objectNames">The object names.</param>
    /// <param name="placements">The placements.</param>
    /// <param name="scales">The scales.</param>
    public void WriteObjects(
      IwTArray<object> objects,
      IwTArray<IwTArray<IwMaterialDefinition>> materials,
      IwTArray<IwBrepGraphicsCacheContainer> graphicCacheContainers,
      IwTArray<string> objectNames,
      IwTArray<IwAxis2Placement> placements,
      IwTArray<IwVector3d> scales)
    {
      // All arrays are indexed together and must hold at least as many items as objects. Brep
      // numbers start at 1.
      for (int index = 0; index < objects.Size; index++)
      {
        string name = objectNames[index];
        object obj = objects[index];
        var brep = obj as IwBrep;
        var polyBrep = obj as IwPolyBrep;
        var mesh = obj as IwMesh;
        if (brep != null)
        {
          this.WriteBrep(brep, materials[index], index + 1, graphicCacheContainers[index], placements[index], scales[index]);
        }
        else if (polyBrep != null)
        {
          this.WritePoly(polyBrep, materials[index], index + 1, placements[index], scales[index]);
        }
        else if (mesh != null)
        {
          this.WriteMesh(mesh, materials[index], index + 1, placements[index], scales[index]);
        }
        else
        {
          // An object that is not a brep, poly brep or mesh raises the assertion.
          IwAssert.Fails();
        }
      }
    }


  }

}
