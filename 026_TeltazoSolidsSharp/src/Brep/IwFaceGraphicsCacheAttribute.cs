/*
 * Caches a tessellated mesh, hatch polylines and display settings for one face, and keeps that
 * cache registered with an IwBrepGraphicsCacheContainer. Construction appends the cache to the
 * container's m_faceCaches list and, when a face id is given, points m_mapFaceToCache at that list
 * slot. Dispose removes the slot and renumbers the map so the list and the map stay consistent.
 * UpdateMesh and UpdateHatch replace the cached geometry, and WriteToDB and ReadFromDB persist it
 * in one fixed field order under a version number.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
  [Serializable]
  public class IwFaceGraphicsCacheAttribute : IwAObject
  {
    // Mesh data
    public IwTArray<int> m_vertexCounts = new IwTArray<int>();
    public IwTArray<int> m_edgeIds = new IwTArray<int>();  //find these by id in the face

    public IwTArray<int> m_vertexIndices = new IwTArray<int>();
    public IwTArray<IwVector3d> m_3DPoints = new IwTArray<IwVector3d>();
    public IwTArray<IwVector3d> m_surfaceNormals = new IwTArray<IwVector3d>();
    public IwTArray<IwVector2d> m_UVPoints = new IwTArray<IwVector2d>();
    public IwTArray<bool> m_edgeVisibility = new IwTArray<bool>();

    // owning object pointer
    private IwBrepGraphicsCacheContainer owner;

    // Face identification
    public int m_faceId;
    public bool m_bFlipNormals;

    public bool m_bHidden;

    // display stuff
    public int m_lFlags;
    public int m_lNumMaps;
    public int m_lParameterization;
    public double m_dUVRotationDeg;
    public IwVector2d m_vUVTiling;
    public IwVector2d m_vUVOffset;

    public IwTArray<IwTextureMapper> m_vMaps;

    // topology stuff
    public int m_lMark;

    public bool m_bNeedsUpdating;

    private IwTArray<IwCurvatureData> m_pVertexCurvatures;

    /// <summary>
    /// ReadFromDB accepts only data tagged with this value; any other version is asserted and
    /// leaves the attribute at its defaults.
    /// </summary>
    public const int FaceGraphicsCacheDBVersion = 1;

    /// <summary>
    /// Registers this cache as the one mapped for faceID, so the newest cache for a face wins the
    /// map. For example, with three caches listed and face 7 mapped to slot 1, face 7 is remapped
    /// to slot 3 and the old cache stays in the list but unmapped. The lock on the container covers
    /// both collections while they change.
    /// </summary>
    public IwFaceGraphicsCacheAttribute(IwBrepGraphicsCacheContainer owningObject, int faceID)
    {
      lock (owningObject)
      {
        // Are there any other caches for this face?
        if (owningObject.m_mapFaceToCache.ContainsKey(faceID))
        {
          var cacheIndex = owningObject.m_mapFaceToCache[faceID];

          if (owningObject.m_faceCaches[cacheIndex] == this)
          {
            // Then this is the first cache
            owner = owningObject;
            m_faceId = faceID;
            return;
          }

          // Another cache is registered for this face; drop its mapping
          var toRemove = owningObject.m_mapFaceToCache.Remove(faceID);
        }

        // Here we know we don't have a front cache registered in the owning object
        owningObject.m_mapFaceToCache.Add(faceID, owningObject.m_faceCaches.Size);
        // The map entry was written first using the list size from before this append, which is
        // exactly the slot this cache lands in. Appending first would map the face one past its
        // cache.
        owningObject.m_faceCaches.Add(this);
      }

      owner = owningObject;
      m_faceId = faceID;
    }

    /// <summary>
    /// Lists the cache without any face-map entry, so lookups by face id will not find it;
    /// ReadFromDB builds on this and then reads m_faceId from the stream.
    /// </summary>
    public IwFaceGraphicsCacheAttribute(IwBrepGraphicsCacheContainer owningObject)
    {
      lock (owningObject)
      {
        owningObject.m_faceCaches.Add(this);
      }

      owner = owningObject;
    }

    /// <summary>
    /// Empties only the mesh arrays; hatch data, display settings and face identity are kept.
    /// </summary>
    public void ClearMesh()
    {
      m_vertexCounts.Clear();
      m_edgeIds.Clear();
      m_vertexIndices.Clear();
      m_3DPoints.Clear();
      m_surfaceNormals.Clear();
      m_UVPoints.Clear();
      m_edgeVisibility.Clear();
    }

    /// <summary>
    /// Widens each float vector to double into a buffer sized up front, writing straight into
    /// DataArray instead of appending; an empty input yields an empty array.
    /// </summary>
    public static IwTArray<IwVector3d> Convert3fTo3dArray(IwTArray<IwVector3f> vector3fArray)
    {
      var size = vector3fArray.Size;

      var vector3dArray = new IwTArray<IwVector3d>(size);
      vector3dArray.SetSize(size);
      var data3d = vector3dArray.DataArray;

      var datafs = vector3fArray.DataArray;
      for (var i = 0; i < size; i++)
      {
        var v3f = datafs[i];
        data3d[i] = new IwVector3d(v3f.x, v3f.y, v3f.z);
      }

      return vector3dArray;
    }

    /// <summary>
    /// Same widening as Convert3fTo3dArray, for 2D vectors.
    /// </summary>
    public static IwTArray<IwVector2d> Convert2fTo2dArray(IwTArray<IwVector2f> vector2fArray)
    {
      var size = vector2fArray.Size;

      var vector2dArray = new IwTArray<IwVector2d>(size);
      vector2dArray.SetSize(size);
      var data2d = vector2dArray.DataArray;

      var datafs = vector2fArray.DataArray;
      for (var i = 0; i < size; i++)
      {
        var v2f = datafs[i];
        data2d[i] = new IwVector2d(v2f.x, v2f.y);
      }

      return vector2dArray;
    }

    /// <summary>
    /// Reads fields in exactly the order WriteToDB writes them, so any change to one must be
    /// mirrored in the other. The attribute is already in the owner's list before reading starts,
    /// so on a version mismatch it is still returned and still listed, holding only default values.
    /// </summary>
    public static IwFaceGraphicsCacheAttribute ReadFromDB(IwBrepGraphicsCacheContainer owner, IwDatabaseIO db)
    {
      var fgAttrib = new IwFaceGraphicsCacheAttribute(owner);

      int iVersion;

      db.ReadInt(out iVersion);

      if (iVersion == FaceGraphicsCacheDBVersion)
      {
        db.ReadInt(out fgAttrib.m_faceId);
        // A face id below 1 is reported through IwAssert, but reading continues with the value as
        // read.
        if (fgAttrib.m_faceId < 1)
        {
          IwAssert.Fails();
        }
        db.ReadBoolean(out fgAttrib.m_bFlipNormals);
        db.ReadBoolean(out fgAttrib.m_bHidden);
        db.ReadInt(out fgAttrib.m_lFlags);
        db.ReadInt(out fgAttrib.m_lParameterization);
        db.ReadDouble(out fgAttrib.m_dUVRotationDeg);
        // Offset comes before tiling here and in WriteToDB, the reverse of the field declarations.
        db.ReadIwVector2d(out fgAttrib.m_vUVOffset);
        db.ReadIwVector2d(out fgAttrib.m_vUVTiling);
        db.ReadBoolean(out fgAttrib.m_bNeedsUpdating);
        fgAttrib.m_vertexCounts = db.ReadIntArray(false);
        fgAttrib.m_edgeIds = db.ReadIntArray(false);
        fgAttrib.m_vertexIndices = db.ReadIntArray(false);
        fgAttrib.m_3DPoints = db.ReadIwVector3dArray(false);
        fgAttrib.m_surfaceNormals = db.ReadIwVector3dArray(false);
        fgAttrib.m_UVPoints = db.ReadIwVector2dArray(false);

        fgAttrib.m_edgeVisibility = db.ReadBoolArray(false);

        fgAttrib.m_hatchCurvePointCounts = db.ReadIntArray(true);
        fgAttrib.m_hatchPoints = db.ReadIwVector3fArray(true);
      }
      else
      {
        IwAssert.Fails();
      }
      return fgAttrib;
    }

    public void WriteToDB(IwDatabaseIO db)
    {
      if (m_vMaps != null)
      {
        var size = m_vMaps.Size;
      }
      // Only FaceGraphicsCacheDBVersion is written. m_lNumMaps, m_vMaps, m_lMark and
      // m_pVertexCurvatures are not part of the stream, so they come back at their defaults after
      // a read.
      var iVersion = FaceGraphicsCacheDBVersion;
      db.WriteInt(iVersion);
      if (m_faceId < 1)
      {
        IwAssert.Fails();
      }
      db.WriteInt(m_faceId);
      db.WriteBoolean(m_bFlipNormals);
      db.WriteBoolean(m_bHidden);
      db.WriteInt(m_lFlags);
      db.WriteInt(m_lParameterization);
      db.WriteDouble(m_dUVRotationDeg);
      db.WriteIwVector2d(m_vUVOffset);
      db.WriteIwVector2d(m_vUVTiling);
      db.WriteBoolean(m_bNeedsUpdating);
      db.WriteIntArray(m_vertexCounts);
      db.WriteIntArray(m_edgeIds);
      db.WriteIntArray(m_vertexIndices);
      db.WriteIwVector3dArray(m_3DPoints);
      db.WriteIwVector3dArray(m_surfaceNormals);
      db.WriteIwVector2dArray(m_UVPoints);
      db.WriteBoolArray(m_edgeVisibility);
      db.WriteIntArray(m_hatchCurvePointCounts);
      db.WriteIwVector3fArray(m_hatchPoints);
    }

    /// <summary>
    /// Replaces the mesh with copies of the given arrays. Each edgeuse is turned into the unique id
    /// of its edge, so the cache holds ids rather than topology references. A null edgeuse is
    /// stored as 0, giving one entry per edgeuse; three edgeuses with the middle one null give
    /// [id1, 0, id3].
    /// </summary>
    public void UpdateMesh(IwTArray<int> rPolygonVertexCounts, IwTArray<int> rPolygonVertexIndices,
      IwTArray<IwVector3d> rPolygon3DPoints, IwTArray<IwVector3d> rSurfaceNormals, IwTArray<IwVector2d> rPolygonUVPoints,
      IwTArray<bool> rEdgeVisibility, IwTArray<IwEdgeuse> rEdgeuses)
    {
      ClearMesh();
      m_vertexCounts.AppendExactSize(rPolygonVertexCounts);
      m_vertexIndices.AppendExactSize(rPolygonVertexIndices);
      m_3DPoints.AppendExactSize(rPolygon3DPoints);
      m_surfaceNormals.AppendExactSize(rSurfaceNormals);
      m_UVPoints.AppendExactSize(rPolygonUVPoints);
      m_edgeVisibility.AppendExactSize(rEdgeVisibility);

      var edgesSize = rEdgeuses.Size;
      // Both the capacity and the logical size are set so that the indexed writes below land
      // inside the array.
      m_edgeIds.SetDataSize(edgesSize);
      m_edgeIds.SetSize(edgesSize);

      for(var i = 0; i < edgesSize; i++)
      {
        var edgeUse = rEdgeuses[i];
        var edgeId = 0;

        if (edgeUse != null)
        {
          edgeId = edgeUse.Edge.UniqueId;
        }

        m_edgeIds[i] = edgeId;
      }
    }

    /// <summary>
    /// Disposes any previous hatch arrays and builds new ones. The counts are copied as given, and
    /// each double point is narrowed to single precision by an explicit cast, so stored coordinates
    /// lose precision.
    /// </summary>
    public void UpdateHatch(IwTArray<int> curvePointCounts, IwTArray<IwVector3d> curvePoints)
    {
      if (m_hatchCurvePointCounts != null)
      {
        m_hatchCurvePointCounts.Dispose();
        m_hatchCurvePointCounts = null;
      }

      if (m_hatchPoints != null)
      {
        m_hatchPoints.Dispose();
      }

      m_hatchPoints = new IwTArray<IwVector3f>();

      m_hatchCurvePointCounts = new IwTArray<int>(curvePointCounts);

      var hatchPointsSize = curvePoints.Size;
      var hatchpoints = curvePoints.DataArray;

      m_hatchPoints.SetSizeExact(hatchPointsSize);
      var data3f = m_hatchPoints.DataArray;

      for (var i = 0; i < hatchPointsSize; i++)
      {
        data3f[i] = (IwVector3f)hatchpoints[i];
      }
    }

    /// <summary>
    /// Unregisters the cache from its owner first, then frees the arrays it owns.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          var owningArray1 = owner.m_faceCaches;
          int iarrayIndex;

          if (owningArray1.FindElement(this, out iarrayIndex))
          {
            owningArray1.RemoveAt(iarrayIndex);

            // Keep the face map in step with the shifted list indices
            var faceMap = owner.m_mapFaceToCache;
            // Iterates over a snapshot of the keys because entries are removed or rewritten inside
            // the loop. Entries for the removed slot are dropped and entries above it move down
            // one. For example, removing slot 1 of four drops the face mapped to 1, remaps a face
            // at 3 to 2 and leaves a face at 0 alone.
            foreach (var faceKey in new List<int>(faceMap.Keys))
            {
              var mappedIndex = faceMap[faceKey];
              if (mappedIndex == iarrayIndex)
              {
                faceMap.Remove(faceKey);
              }
              else if (mappedIndex > iarrayIndex)
              {
                faceMap[faceKey] = mappedIndex - 1;
              }
            }
          }

          // Each owned array is disposed and its field nulled, so no field keeps pointing at a
          // disposed array.
          if (m_vMaps != null)
          {
            m_vMaps.Dispose();
          }

          m_vMaps = null;

          if (m_pVertexCurvatures != null)
          {
            m_pVertexCurvatures.Dispose();
          }

          m_pVertexCurvatures = null;

          if (m_vertexCounts != null)
          {
            m_vertexCounts.Dispose();
          }

          m_vertexCounts = null;

          if (m_edgeIds != null)
          {
            m_edgeIds.Dispose();
          }

          m_edgeIds = null;

          if (m_vertexIndices != null)
          {
            m_vertexIndices.Dispose();
          }

          m_vertexIndices = null;

          if (m_3DPoints != null)
          {
            m_3DPoints.Dispose();
          }

          m_3DPoints = null;

          if (m_surfaceNormals != null)
          {
            m_surfaceNormals.Dispose();
          }

          m_surfaceNormals = null;

          if (m_UVPoints != null)
          {
            m_UVPoints.Dispose();
          }

          m_UVPoints = null;

          if (m_edgeVisibility != null)
          {
            m_edgeVisibility.Dispose();
          }

          m_edgeVisibility = null;

          if (m_hatchCurvePointCounts != null)
          {
            m_hatchCurvePointCounts.Dispose();
          }

          m_hatchCurvePointCounts = null;

          if (m_hatchPoints != null)
          {
            m_hatchPoints.Dispose();
          }

          m_hatchPoints = null;
        }
      }
    }

    // hatch mesh
    public IwTArray<int> m_hatchCurvePointCounts;
    public IwTArray<IwVector3f> m_hatchPoints;
  }
}
