/*
 * Holds the cached tessellation of one B-rep face: polygon vertex counts, vertex indices, points,
 * normals, UVs, edge visibility, edge ids and optional hatch curves. Each attribute lives inside
 * an IwBrepGraphicsCacheContainer, which lists every attribute in m_faceCaches and maps face ids
 * to list positions in m_mapFaceToCache. Construction registers the attribute with that container
 * under a lock, and Dispose removes it and compacts the map. UpdateMesh replaces the mesh arrays,
 * remapping UVs through a TextureMapping when one is given and every point maps, and otherwise
 * rescaling them against their own extent. WriteTopLevelToDB and ReadFromDB stream one fixed field
 * sequence that must stay in the same order on both sides.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.BrepOperations;

// "This is a class that holds the mesh data for a face and is owned by the cache attribute association."
[Serializable]
[PersistedContract("psiw.solidsharp.brepoperations.iwfacegraphicscacheattribute", 1)]
public class IwFaceGraphicsCacheAttribute : IwAObject
{
    /// <summary>
    /// Not persisted; Dispose locks on this container and edits its lists, so a constructor must
    /// set it.
    /// </summary>
    [PersistedIgnore]
    private IwBrepGraphicsCacheContainer owner;
    /// <summary>
    /// Both ReadFromDB and WriteTopLevelToDB assert that this is at least 1. It is also the key
    /// under which the id-taking constructor registers the attribute.
    /// </summary>
    [PersistedField(2)]
    public int m_faceId;
    [PersistedField(3)]
    public bool m_flipNormals;
    [PersistedField(4)]
    public bool m_hidden;
    [PersistedField(5)]
    public int m_flags;
    [PersistedField(6)]
    public int m_mark;
    [PersistedField(7)]
    public bool m_needsUpdating;
    /// <summary>
    /// Not persisted and not written by WriteTopLevelToDB; Dispose is the only code here that
    /// touches it.
    /// </summary>
    [PersistedIgnore]
    IwTArray<IwCurvatureData> m_vertexCurvatures;
    /// <summary>
    /// Counts of vertices per polygon.
    /// <c>m_vertexIndices</c> is ordered accordingly.
    /// </summary>
    [PersistedField(9)]
    public IwTArray<int> m_vertexCounts = new IwTArray<int>();
    /// <summary>
    /// Unique ids of the edges of the edgeuses, 0 where there is no edgeuse.
    /// </summary>
    [PersistedField(10)]
    public IwTArray<int> m_edgeIds = new IwTArray<int>();
    /// <summary>
    /// Flattened polygon corner indices: each run of m_vertexCounts[k] entries forms one polygon,
    /// so counts {3, 4} consume 7 indices.
    /// </summary>
    [PersistedField(11)]
    public IwTArray<int> m_vertexIndices = new IwTArray<int>();
    [PersistedField(12)]
    public IwTArray<IwVector3d> m_3DPoints = new IwTArray<IwVector3d>();
    [PersistedField(13)]
    public IwTArray<IwVector3d> m_surfaceNormals = new IwTArray<IwVector3d>();
    /// <summary>
    /// Stored as 3D vectors; UVs produced by texture mapping always have z set to 0.
    /// </summary>
    [PersistedField(14)]
    public IwTArray<IwVector3d> m_UVPoints = new IwTArray<IwVector3d>();
    [PersistedField(15)]
    public IwTArray<bool> m_edgeVisibility = new IwTArray<bool>();
    /// <summary>
    /// Neither constructor creates the hatch arrays; only UpdateHatch and ReadFromDB fill them, so
    /// they may be null.
    /// </summary>
    [PersistedField(16)]
    public IwTArray<int> m_hatchCurvePointCounts;
    [PersistedField(17)]
    public IwTArray<IwVector3f> m_hatchPoints;

    /// <summary>
    /// Written first by WriteTopLevelToDB; ReadFromDB accepts no other value.
    /// </summary>
    public const int FaceGraphicsCacheDBVersion = 1;

    /// <summary>
    /// Registers the attribute under faceID. If the map already points that id at this same
    /// instance, only owner and id are set. Otherwise any existing entry for the id is dropped and
    /// the id is mapped to the index the attribute is about to take at the end of m_faceCaches. The
    /// lock on the container serializes this with other registrations and with Dispose.
    /// </summary>
    public IwFaceGraphicsCacheAttribute(IwBrepGraphicsCacheContainer owningObject, int faceID)
    {
        lock (owningObject)
        {
            if (owningObject.m_mapFaceToCache.ContainsKey(faceID))
            {
                int i = owningObject.m_mapFaceToCache[faceID];
                if (owningObject.m_faceCaches[i] == this)
                {
                    this.owner = owningObject;
                    this.m_faceId = faceID;
                    return;
                }
                // The old entry points at a different attribute; removing it means the following
                // Add sees no existing key.
                owningObject.m_mapFaceToCache.Remove(faceID);
            }
            // Size is read before the append, so it equals the new attribute's index; with 3
            // caches present the id maps to 3.
            owningObject.m_mapFaceToCache.Add(faceID, owningObject.m_faceCaches.Size);
            owningObject.m_faceCaches.Add(this);
        }
        this.m_faceId = faceID;
        this.owner = owningObject;
    }
    /// <summary>
    /// Appends to m_faceCaches without adding any face-id entry to m_mapFaceToCache; ReadFromDB
    /// uses this and fills m_faceId afterward.
    /// </summary>
    public IwFaceGraphicsCacheAttribute(IwBrepGraphicsCacheContainer owningObject)
    {
        // We like to have the container always own the attribute data.
        lock (owningObject)
        {
            owningObject.m_faceCaches.Add(this);
        }

        this.owner = owningObject;
    }

    /// <summary>
    /// Empties the mesh arrays in place; hatch data, curvatures, flags and m_faceId are left
    /// untouched.
    /// </summary>
    public void ClearMesh()
    {
        this.m_vertexCounts.Clear();
        this.m_edgeIds.Clear();
        this.m_vertexIndices.Clear();
        this.m_3DPoints.Clear();
        this.m_surfaceNormals.Clear();
        this.m_UVPoints.Clear();
        this.m_edgeVisibility.Clear();
    }

    /// <summary>
    /// Widens each single-precision vector to double in a new array of the same size; an empty
    /// input yields an empty array.
    /// </summary>
    public static IwTArray<IwVector3d> Convert3fTo3dArray(IwTArray<IwVector3f> vector3fArray)
    {
        int size = vector3fArray.Size;
        IwTArray<IwVector3d> vector3dArray = new IwTArray<IwVector3d>(size);
        vector3dArray.SetSize(size);
        IwVector3d[] doubleData = vector3dArray.DataArray;
        IwVector3f[] floatData = vector3fArray.DataArray;
        for (int index = 0; index < size; ++index)
        {
            IwVector3f iwVector3f = floatData[index];
            doubleData[index] = new IwVector3d(iwVector3f.x, iwVector3f.y, iwVector3f.z);
        }
        return vector3dArray;
    }
    /// <summary>
    /// The same widening for 2D vectors, copied element by element into a presized array.
    /// </summary>
    public static IwTArray<IwVector2d> Convert2fTo2dArray(IwTArray<IwVector2f> vector2fArray)
    {
        int size = vector2fArray.Size;
        var vector2dArray = new IwTArray<IwVector2d>(size);
        vector2dArray.SetSize(size);
        var doubleData = vector2dArray.DataArray;
        var floatData = vector2fArray.DataArray;
        for (int index = 0; index < size; ++index)
        {
            var iwVector2f = floatData[index];
            doubleData[index] = new IwVector2d(iwVector2f.x, iwVector2f.y);
        }
        return vector2dArray;
    }
    /// <summary>
    /// Reads the fields in exactly the order WriteTopLevelToDB writes them, so any change to one
    /// side must be made on the other. The attribute is appended to the owner's list before
    /// anything is read, and any version other than 1 triggers an assertion failure.
    /// </summary>
    public static IwFaceGraphicsCacheAttribute ReadFromDB(IwBrepGraphicsCacheContainer owner, IwDatabaseIO db)
    {
        IwFaceGraphicsCacheAttribute attribute = new IwFaceGraphicsCacheAttribute(owner);
        int dbVersion;
        db.ReadInt(out dbVersion);
        if (dbVersion == 1)
        {
            db.ReadInt(out attribute.m_faceId);
            if (attribute.m_faceId < 1)
                IwAssert.Fails();
            db.ReadBoolean(out attribute.m_flipNormals);
            db.ReadBoolean(out attribute.m_hidden);
            db.ReadInt(out attribute.m_flags);
            db.ReadBoolean(out attribute.m_needsUpdating);
            attribute.m_vertexCounts = db.ReadIntArray(false);
            attribute.m_edgeIds = db.ReadIntArray(false);
            attribute.m_vertexIndices = db.ReadIntArray(false);
            attribute.m_3DPoints = db.ReadIwVector3dArray(false);
            attribute.m_surfaceNormals = db.ReadIwVector3dArray(false);
            attribute.m_UVPoints = db.ReadIwVector3dArray(false);
            attribute.m_edgeVisibility = db.ReadBoolArray(false);
            attribute.m_hatchCurvePointCounts = db.ReadIntArray(true);
            attribute.m_hatchPoints = db.ReadIwVector3fArray(true);
        }
        else
        {
            IwAssert.Fails();
        }
        return attribute;
    }
    public void WriteTopLevelToDB(IwDatabaseIO db)
    {
        // m_mark, m_vertexCurvatures and owner are not part of this stream.
        int dbVersion = FaceGraphicsCacheDBVersion;
        db.WriteInt(dbVersion);
        if (this.m_faceId < 1)
            IwAssert.Fails();
        db.WriteInt(this.m_faceId);
        db.WriteBoolean(this.m_flipNormals);
        db.WriteBoolean(this.m_hidden);
        db.WriteInt(this.m_flags);
        db.WriteBoolean(this.m_needsUpdating);
        db.WriteIntArray(this.m_vertexCounts);
        db.WriteIntArray(this.m_edgeIds);
        db.WriteIntArray(this.m_vertexIndices);
        db.WriteIwVector3dArray(this.m_3DPoints);
        db.WriteIwVector3dArray(this.m_surfaceNormals);
        db.WriteIwVector3dArray(this.m_UVPoints);
        db.WriteBoolArray(this.m_edgeVisibility);
        db.WriteIntArray(m_hatchCurvePointCounts);
        db.WriteIwVector3fArray(this.m_hatchPoints);
    }
    /// <summary>
    /// Produces a texture UV for one vertex from its position, normal and raw UV. Returns false
    /// with a zero mappedUv when the mapping is missing, a tile size is near zero, the projection
    /// result is invalid, or the mapping path throws an ArgumentException.
    /// </summary>
    public static bool TryCreateMappedUV(TextureMapping textureMapping, IwVector3d objectPosition,
        IwVector3d objectNormal, IwVector3d rawUv, IwAxis2Placement? objectToWorldTransform, out IwVector3d mappedUv)
    {
        mappedUv = new IwVector3d();
        // Any tile size within 1e-12 of zero on either axis is rejected because the UV is divided
        // by it further down.
        if (textureMapping is null ||
            Math.Abs(textureMapping.TileSize.x) < 0.000000000001 ||
            Math.Abs(textureMapping.TileSize.y) < 0.000000000001)
            return false;

        try
        {
            var mappingPosition = objectPosition;
            var mappingNormal = objectNormal;
            var rawMappingUv = new IwVector2d(rawUv.x, rawUv.y);
            switch (textureMapping.CoordinateSpace)
            {
                // UV0 treats the raw UV itself as a point on a plane facing +Z.
                case TextureCoordinateSpace.UV0:
                    mappingPosition = new IwVector3d(rawUv.x, rawUv.y, rawUv.z);
                    mappingNormal = IwVector3d.UnitZ;
                    break;
                case TextureCoordinateSpace.Object:
                    break;
                case TextureCoordinateSpace.World:
                    // Without a transform, World falls back to the object-space position and
                    // normal.
                    if (objectToWorldTransform.HasValue)
                    {
                        mappingPosition = objectToWorldTransform.Value.TransformPoint(mappingPosition);
                        mappingNormal = objectToWorldTransform.Value.TransformVector(mappingNormal);
                    }

                    break;
            }

            TextureMappingResult mappingResult;
            // Perspective projects from an identity frame and receives the mapping transform as a
            // separate argument. Every other projection builds its frame from the mapping
            // transform and may use the triplanar blend.
            if (textureMapping.Projection == TextureProjection.Perspective)
            {
                var sourceFrame = new MappingFrame(IwAxis2Placement.Identity);
                mappingResult = TextureProjectionMapper.Generate(
                    textureMapping.Projection, mappingPosition, mappingNormal, rawMappingUv, in sourceFrame,
                    textureMapping.MappingTransform);
            }
            else
            {
                var localFrame = new MappingFrame(textureMapping.MappingTransform);
                mappingResult = TextureProjectionMapper.Generate(
                    textureMapping.Projection, mappingPosition, mappingNormal, rawMappingUv, in localFrame,
                    null, textureMapping.TriplanarBlend);
            }

            if (!mappingResult.IsValid)
                return false;

            var localUv = mappingResult.Kind == MappingResultKind.SingleUv
                ? mappingResult.Uv
                : SelectDominantTriplanarUv(mappingResult);
            // Example: local UV (2, 3) with tile size (0.5, 1.5) becomes (4, 2) before scale,
            // rotation and offset are applied.
            localUv = new IwVector2d(localUv.x / textureMapping.TileSize.x, localUv.y / textureMapping.TileSize.y);
            localUv = TextureUvTransform.Apply(localUv, textureMapping.Scale, textureMapping.RotationDegrees,
                textureMapping.Offset, IwVector2d.Zero);
            mappedUv = new IwVector3d(localUv.x, localUv.y, 0.0);
            return true;
        }
        catch (ArgumentException)
        {
            // Argument errors raised by the mapping path are reported as a failed mapping instead
            // of propagating.
            return false;
        }
    }
    /// <summary>
    /// Returns the UV of the axis with the largest weight. Ties favour X over Y over Z, so weights
    /// (0.4, 0.4, 0.2) pick UvX.
    /// </summary>
    private static IwVector2d SelectDominantTriplanarUv(TextureMappingResult mappingResult)
    {
        var weights = mappingResult.TriplanarWeights;
        if (weights.x >= weights.y && weights.x >= weights.z)
            return mappingResult.UvX;

        return weights.y >= weights.z ? mappingResult.UvY : mappingResult.UvZ;
    }

    /// <summary>
    /// Builds the extent of all UVs with z flattened to 0, then replaces each point, also
    /// flattened, with the result of that extent's Invert. An empty array is left unchanged.
    /// </summary>
    private static void NormalizeUvPoints(IwTArray<IwVector3d> uvPoints)
    {
        IwExtent3d iwExtent3d = new IwExtent3d();
        iwExtent3d.Init();
        foreach (var point in uvPoints)
        {
            var flatPoint = point;
            flatPoint.z = 0.0;
            iwExtent3d.AddPoint3d(flatPoint);
        }
        for (int index = 0; index < uvPoints.Size; ++index)
        {
            var dataStore = uvPoints[index];
            dataStore.z = 0.0;
            uvPoints[index] = iwExtent3d.Invert(dataStore);
        }
    }

    /// <summary>
    /// rPolygonUVPoints is rewritten in place, so the caller's array holds the mapped or normalized
    /// UVs afterward. Mapping indexes rPolygon3DPoints and rSurfaceNormals by UV index, so those
    /// arrays need at least as many entries as the UV array.
    /// </summary>
    public void UpdateMesh(IwTArray<int> rPolygonVertexCounts, IwTArray<int> rPolygonVertexIndices, IwTArray<IwVector3d> rPolygon3DPoints,
      IwTArray<IwVector3d> rSurfaceNormals, IwTArray<IwVector3d> rPolygonUVPoints, IwTArray<bool> rEdgeVisibility, IwTArray<IwEdgeuse> edgeuses,
      TextureMapping textureMapping = null, IwAxis2Placement? objectToWorldTransform = null)
    {
        bool hasExplicitTexture = textureMapping is not null;
        if (hasExplicitTexture)
        {
            IwTArray<IwVector3d> mappedUvPoints = new IwTArray<IwVector3d>();
            mappedUvPoints.SetSize(rPolygonUVPoints.Size);
            for (int i = 0; i < rPolygonUVPoints.Size; i++)
            {
                if (!TryCreateMappedUV(textureMapping, rPolygon3DPoints[i], rSurfaceNormals[i],
                        rPolygonUVPoints[i], objectToWorldTransform, out IwVector3d mappedUv))
                {
                    // A single failed point abandons mapping for the whole face, so mapped and
                    // normalized UVs are never mixed.
                    hasExplicitTexture = false;
                    break;
                }

                mappedUvPoints[i] = mappedUv;
            }

            if (hasExplicitTexture)
            {
                rPolygonUVPoints.ReSet();

                rPolygonUVPoints.AppendExactSize(mappedUvPoints);
            }
        }

        if (!hasExplicitTexture)
            NormalizeUvPoints(rPolygonUVPoints);

        // The arrays are cleared and refilled rather than replaced, so the attribute keeps its own
        // array instances.
        ClearMesh();
        m_vertexCounts.AppendExactSize(rPolygonVertexCounts);
        m_vertexIndices.AppendExactSize(rPolygonVertexIndices);
        m_3DPoints.AppendExactSize(rPolygon3DPoints);
        m_surfaceNormals.AppendExactSize(rSurfaceNormals);
        m_UVPoints.AppendExactSize(rPolygonUVPoints);
        m_edgeVisibility.AppendExactSize(rEdgeVisibility);

        var edgeUses = edgeuses;
        var size = edgeUses.Size;
        // m_edgeIds takes the length of edgeuses, and a null edgeuse stores 0: [e1, null] gives
        // [unique id of e1's edge, 0].
        m_edgeIds.SetDataSize(size);
        m_edgeIds.SetSize(size);

        for (var i = 0; i < size; i++)
        {
            var edgeUse = edgeUses[i];
            var id = 0;
            if (edgeUse != null)
                id = edgeUse.Edge.UniqueId;
            
            m_edgeIds[i] = id;
        }
    }

    /// <summary>
    /// Replaces the hatch data. The counts are copied, and each double point is narrowed to float
    /// by the explicit cast, which loses precision.
    /// </summary>
    public void UpdateHatch(IwTArray<int> curvePointCounts, IwTArray<IwVector3d> curvePoints)
    {
        if (this.m_hatchCurvePointCounts != null)
        {
            this.m_hatchCurvePointCounts.Dispose();
            this.m_hatchCurvePointCounts = null;
        }
        if (this.m_hatchPoints != null)
            this.m_hatchPoints.Dispose();
        this.m_hatchPoints = new IwTArray<IwVector3f>();
        this.m_hatchCurvePointCounts = new IwTArray<int>(curvePointCounts);
        var hatchData3DSize = curvePoints.Size;
        var pHatchData3D = curvePoints.DataArray;
        this.m_hatchPoints.SetSizeExact(hatchData3DSize);
        var pHatch2D = this.m_hatchPoints.DataArray;
        for (var index = 0; index < hatchData3DSize; ++index)
          pHatch2D[index] = (IwVector3f) pHatchData3D[index];
    }

    /// <summary>
    /// Removes this attribute from the owner's list and its entry from m_mapFaceToCache. The indices
    /// stored in that map for later entries are shifted down by one.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // The IsDisposed check makes repeated calls do nothing.
        if (this.IsDisposed)
            return;
        if (disposing)
        {
            lock (this.owner)
            {
                // Example: caches [A, B, C] with map {5:0, 7:1, 9:2}; disposing B at index 1
                // removes key 7 and changes 9 to 1.
                var faceCaches = this.owner.m_faceCaches;
                if (faceCaches.FindElement(this, out var index))
                {
                    faceCaches.RemoveAt(index);
                    var map = this.owner.m_mapFaceToCache;
                    // The keys are copied because the map is modified during the loop.
                    foreach (var faceId in new List<int>(map.Keys))
                    {
                        if (map[faceId] == index)
                            map.Remove(faceId);
                        else if (map[faceId] > index)
                            map[faceId] = map[faceId] - 1;
                    }
                }
            }

            // Each array is disposed when present and its field is nulled, so later access sees
            // null.
            if (this.m_vertexCurvatures != null)
                this.m_vertexCurvatures.Dispose();
            this.m_vertexCurvatures = null;
            if (this.m_vertexCounts != null)
                this.m_vertexCounts.Dispose();
            this.m_vertexCounts = null;
            if (this.m_edgeIds != null)
                this.m_edgeIds.Dispose();
            this.m_edgeIds = null;
            if (this.m_vertexIndices != null)
                this.m_vertexIndices.Dispose();
            this.m_vertexIndices = null;
            if (this.m_3DPoints != null)
                this.m_3DPoints.Dispose();
            this.m_3DPoints = null;
            if (this.m_surfaceNormals != null)
                this.m_surfaceNormals.Dispose();
            this.m_surfaceNormals = null;
            if (this.m_UVPoints != null)
                this.m_UVPoints.Dispose();
            this.m_UVPoints = null;
            if (this.m_edgeVisibility != null)
                this.m_edgeVisibility.Dispose();
            this.m_edgeVisibility = null;
            if (this.m_hatchCurvePointCounts != null)
                this.m_hatchCurvePointCounts.Dispose();
            this.m_hatchCurvePointCounts = null;
            if (this.m_hatchPoints != null)
                this.m_hatchPoints.Dispose();
            this.m_hatchPoints = null;
        }
    }
}
