using System;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
/// Represents a 2D or 3D parametric sketch composed of vertices, edges, faces,
/// constraints, and dimensions. The sketch is the source of truth — derived
/// boundary curves are recomputed from it.
/// </summary>
public partial class IwSketch : IwTopology
{
    // ---------------------------------------------------------------
    // Methods
    // ---------------------------------------------------------------

    /// <summary>
    /// Calculates the center and normal of the sketch plane in sketch coordinate space.
    /// </summary>
    public void CalculateCenterAndNormalInSketchSpace(
        out IwVector3d center, out IwVector3d normal)
    {
        bool gotSome = false;
        IwExtent3d bbox = new();
        bbox.Init();

        // Union bounding boxes of all visible, referenced edges.
        IwTArray<IwSketchEdge> SketchCurves = new();
        GetEdges(SketchCurves);

        IwExtent3d bboxCurve = new();

        IwVector3d centerLocal;
        IwVector3d normalLocal;

        foreach (var pCurve in SketchCurves)
        {
            // Invisible referenced edges are excluded so hidden construction geometry does not
            // size the plane.
            if (pCurve.Classification == IwSketchEdgeClassification.InvisibleReferenced)
                continue;

            var pIwCurve = pCurve.Curve;
            if (pIwCurve is null)
                continue;

            pIwCurve.CalculateBoundingBox(ref bboxCurve);
            bbox.Union(bboxCurve, ref bbox);
            gotSome = true;
        }

        // Add in 3D primitives.
        var primitives = GetPrimitives();
        foreach (var pPrim in primitives)
        foreach (var pIwCurve in pPrim.GraphicCurves)
        {
            pIwCurve.CalculateBoundingBox(ref bboxCurve);
            bbox.Union(bboxCurve, ref bbox);
            gotSome = true;
        }

        // With no geometry, the plane defaults to a box from -50 to 50 in X and Y, flattened to Z
        // = 0.
        if (!gotSome)
        {
            // Default 100x100 section plane centered at the World Origin.
            bbox.AddPoint3d(IwVector3d.Zero);
            bbox.ExpandAbsolute(50.0);
            var minPoint = bbox.Min;
            var maxPoint = bbox.Max;
            minPoint.z = 0.0;
            maxPoint.z = 0.0;
            bbox.SetMinMax(minPoint, maxPoint);
        }

        // Set up a plane according to the local bounding box.
        centerLocal = bbox.Evaluate(0.5, 0.5, 0.5);
        normalLocal = IwVector3d.UnitZ;

        center = centerLocal;
        normal = normalLocal;
        normal.Unitize();
    }

    /// <summary>
    /// Calculates the bounding box of the sketch.
    /// </summary>
    /// <param name="bbox">The output bounding box.</param>
    /// <param name="includeControlPoints">
    /// When true, includes control points (dotted lines on the sketch that do not
    /// participate in constraints) in the bounding box.
    /// </param>
    public void CalculateBoundingBox(ref IwExtent3d bbox, bool includeControlPoints = false)
    {
        IwTArray<IwSketchVertex> SketchPoints = new();

        bbox.Init();
        bool gotSome = false;
        bool gotSomePoints = false;

        if (includeControlPoints)
        {
            GetVertices(SketchPoints);

            foreach (var pPnt in SketchPoints)
            {
                bbox.AddPoint3d(pPnt.Point);
                gotSomePoints = true;
            }
        }

        // Make sure the bounding box isn't just tiny.
        if (gotSomePoints)
        {
            // A set of points that collapses to a single location does not count as content. This
            // lets the default box apply instead.
            if (bbox.DiagonalVector.Length() > 1e-12)
                gotSome = true;
        }

        // Create a dummy bounding box to represent just the edges.
        IwExtent3d bboxCurve = new();

        IwTArray<IwSketchEdge> SketchCurves = new();
        GetEdges(SketchCurves);

        foreach (var pCurve in SketchCurves)
        {
            if (pCurve.Classification == IwSketchEdgeClassification.InvisibleReferenced)
                continue;

            var pIwCurve = pCurve.Curve;
            if (pIwCurve is null)
                continue;

            pIwCurve.CalculateBoundingBox(ref bboxCurve);
            bbox.Union(bboxCurve, ref bbox);
            gotSome = true;
        }

        // Get the 3D primitives.
        var primitives = GetPrimitives();
        foreach (var pPrim in primitives)
        foreach (var pIwCurve in pPrim.GraphicCurves)
        {
            pIwCurve.CalculateBoundingBox(ref bboxCurve);
            bbox.Union(bboxCurve, ref bbox);
            gotSome = true;
        }

        // Bounding boxes must include constraint and dimension graphics.
        if (gotSome)
        {
            var dims = GetConstraintsAndDimensions();
            IwExtent3d constraintOrDimBox = new();
            foreach (var pSketchPrimitive in dims)
            {
                pSketchPrimitive.CalculateBoundingBox(ref constraintOrDimBox);
                bbox.Union(constraintOrDimBox, ref bbox);
                gotSome = true;
            }
        }

        if (!gotSome)
        {
            // Default 100x100 section plane centered at the World Origin.
            bbox.AddPoint3d(IwVector3d.Zero);
            bbox.ExpandAbsolute(50.0);
            var minPoint = bbox.Min;
            var maxPoint = bbox.Max;
            minPoint.z = 0.0;
            maxPoint.z = 0.0;
            bbox.SetMinMax(minPoint, maxPoint);
        }

        // The box is padded in Z to a tenth of its diagonal on each side. For example, a flat
        // 100x100 box has a diagonal of about 141.42, so Z becomes about -14.14 to +14.14.
        var diagVec = bbox.DiagonalVector;
        var bboxDiag = diagVec.Length();
        if (diagVec.z < bboxDiag / 10.0)
        {
            // Bounding box is too small in the Z direction; expand it.
            var minPoint = bbox.Min;
            var maxPoint = bbox.Max;
            minPoint.z -= bboxDiag / 10.0;
            maxPoint.z += bboxDiag / 10.0;
            bbox.SetMinMax(minPoint, maxPoint);
        }
    }

    /// <summary>
    /// Looks up a face by its unique ID via the face GUID mapper.
    /// </summary>
    public IwSketchFace? GetFaceFromID(int faceUniqueID)
    {
        return FaceGuidMapper[faceUniqueID];
    }

    /// <summary>
    /// Looks up an edge by its unique GUID via the edge GUID mapper.
    /// </summary>
    public IwSketchEdge? GetEdgeFromGuid(Guid edgeUniqueID)
    {
        return EdgeGuidMapper[edgeUniqueID];
    }

    /// <summary>
    /// Looks up an edge by its unique ID via the edge GUID mapper.
    /// </summary>
    public IwSketchEdge? GetEdgeFromID(int edgeUniqueID)
    {
        return EdgeGuidMapper[edgeUniqueID];
    }

    /// <summary>
    /// Looks up a vertex by its unique GUID via the vertex GUID mapper.
    /// </summary>
    public IwSketchVertex? GetVertexFromGuid(Guid vertexUniqueID)
    {
        return VertexGuidMapper[vertexUniqueID];
    }

    /// <summary>
    /// Looks up a vertex by its unique ID via the vertex GUID mapper.
    /// </summary>
    public IwSketchVertex? GetVertexFromID(int vertexUniqueID)
    {
        return VertexGuidMapper[vertexUniqueID];
    }

    /// <summary>
    /// Looks up a constraint by its unique GUID via the constraint GUID mapper.
    /// </summary>
    public IwSketchConstraint? GetConstraintFromGuid(Guid constraintUniqueID)
    {
        return ConstraintGuidMapper[constraintUniqueID];
    }

    /// <summary>
    /// Looks up a constraint by its unique ID via the constraint GUID mapper.
    /// </summary>
    public IwSketchConstraint? GetConstraintFromID(int constraintUniqueID)
    {
        return ConstraintGuidMapper[constraintUniqueID];
    }

    /// <summary>
    /// Looks up a dimension by its unique GUID via the dimension GUID mapper.
    /// </summary>
    public IwSketchDimension? GetDimensionFromGuid(Guid dimensionUniqueID)
    {
        return DimensionGuidMapper[dimensionUniqueID];
    }

    /// <summary>
    /// Looks up a dimension by its unique ID via the dimension GUID mapper.
    /// </summary>
    public IwSketchDimension? GetDimensionFromID(int dimensionUniqueID)
    {
        return DimensionGuidMapper[dimensionUniqueID];
    }

    /// <summary>
    /// Looks up a primitive by its unique GUID via the primitive GUID mapper.
    /// </summary>
    public IwSketchPrimitive? GetPrimitiveFromGuid(Guid primitiveUniqueID)
    {
        return PrimitiveGuidMapper[primitiveUniqueID];
    }

    /// <summary>
    /// Looks up a primitive by its unique ID via the primitive GUID mapper.
    /// </summary>
    public IwSketchPrimitive? GetPrimitiveFromID(int primitiveUniqueID)
    {
        return PrimitiveGuidMapper[primitiveUniqueID];
    }

    /// <summary>
    /// Reports whether the element's unique ID is valid; always returns true.
    /// </summary>
    public bool IsUniqueIDValid(IIdentifiable element)
    {
        return true;
    }

    /// <summary>
    /// Generates new unique IDs for all sketch objects, then rebuilds all GUID mappers.
    /// </summary>
    public void IDMappersCreateNewGUIDS()
    {
        foreach (var vert in GetVertices())
            vert.UniqueGUID = Guid.NewGuid();

        foreach (var edge in GetEdges())
            edge.UniqueGUID = Guid.NewGuid();

        foreach (var face in GetFaces())
            face.UniqueGUID = Guid.NewGuid();

        foreach (var constr in GetConstraints())
            constr.UniqueGUID = Guid.NewGuid();

        foreach (var dim in GetDimensions())
            dim.UniqueGUID = Guid.NewGuid();

        foreach (var prim in GetPrimitives())
            prim.UniqueGUID = Guid.NewGuid();

        // IDs are regenerated first, so the mappers are built from the new GUIDs.
        IDMappersGenerateUniqueIDs();
    }

    /// <summary>
    /// Regenerates all sub-object GUID mappers for every sketch sub-object.
    /// </summary>
    public void IDMappersGenerateUniqueIDs()
    {
        // Dispose existing mappers before regenerating.
        VertexGuidMapper?.Dispose();
        EdgeGuidMapper?.Dispose();
        FaceGuidMapper?.Dispose();
        ConstraintGuidMapper?.Dispose();
        DimensionGuidMapper?.Dispose();
        PrimitiveGuidMapper?.Dispose();

        VertexGuidMapper = null;
        EdgeGuidMapper = null;
        FaceGuidMapper = null;
        ConstraintGuidMapper = null;
        DimensionGuidMapper = null;
        PrimitiveGuidMapper = null;

        var sketchVertices = GetVertices();
        VertexGuidMapper = new IwUniqueGuidMapper<IwSketchVertex>();
        VertexGuidMapper.GenerateFromObjectList(sketchVertices);

        var sketchEdges = GetEdges();
        EdgeGuidMapper = new IwUniqueGuidMapper<IwSketchEdge>();
        EdgeGuidMapper.GenerateFromObjectList(sketchEdges);

        var sketchFaces = GetFaces();
        FaceGuidMapper = new IwUniqueGuidMapper<IwSketchFace>();
        FaceGuidMapper.GenerateFromObjectList(sketchFaces);

        var sketchConstrs = GetConstraints();
        ConstraintGuidMapper = new IwUniqueGuidMapper<IwSketchConstraint>();
        ConstraintGuidMapper.GenerateFromObjectList(sketchConstrs);

        var sketchDims = GetDimensions();
        DimensionGuidMapper = new IwUniqueGuidMapper<IwSketchDimension>();
        DimensionGuidMapper.GenerateFromObjectList(sketchDims);

        var sketchPrims = GetPrimitives();
        PrimitiveGuidMapper = new IwUniqueGuidMapper<IwSketchPrimitive>();
        PrimitiveGuidMapper.GenerateFromObjectList(sketchPrims);
    }

    // --- Disposal ------------------------------------------------------

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Clear the notification hook.
            SketchNotify = null;

            // Remove and dispose all sub-objects.
            foreach (var prim in GetPrimitives())
                prim.Dispose();
            foreach (var constr in GetConstraints())
                constr.Dispose();
            foreach (var dim in GetDimensions())
                dim.Dispose();

            var sketchFaces = GetFaces();
            for (int i = 0; i < sketchFaces.Size; i++)
                sketchFaces[i].Dispose();

            var sketchEdges = GetEdges();
            for (int i = 0; i < sketchEdges.Size; i++)
                sketchEdges[i].Dispose();

            var sketchVertices = GetVertices();
            for (int i = 0; i < sketchVertices.Size; i++)
                sketchVertices[i].Dispose();

            // Clear persisted topology list heads.
            m_sketchFaceListHead = null;
            m_sketchEdgeListHead = null;
            m_sketchVertexListHead = null;
            m_sketchConstraintListHead = null;
            m_sketchDimensionListHead = null;
            m_sketchPrimitiveListHead = null;

            // Tear down guid mappers.
            FaceGuidMapper?.Dispose();
            EdgeGuidMapper?.Dispose();
            VertexGuidMapper?.Dispose();
            ConstraintGuidMapper?.Dispose();
            DimensionGuidMapper?.Dispose();
            PrimitiveGuidMapper?.Dispose();

            FaceGuidMapper = null;
            EdgeGuidMapper = null;
            VertexGuidMapper = null;
            ConstraintGuidMapper = null;
            DimensionGuidMapper = null;
            PrimitiveGuidMapper = null;

            EquationTable?.Dispose();
        }

        base.Dispose(disposing);
    }

    // --- Serialisation helpers (memory stream) -------------------------

    /// <summary>
    /// Writes the sketch to the end of a memory stream.
    /// </summary>
    public static IwStatus WriteSketchToMemoryStream(
        IwSketch sketch, MemoryStream stream)
    {
        // Both arguments are required. A missing one triggers an assertion and returns Error
        // without writing.
        if (sketch is null || stream is null)
        {
            IwAssert.Fails();
            return IwStatus.Error;
        }

        // The sketch is written at the stream's current position.
        var dbIo = new IwDatabaseIO(IwIOType.WriteToDatabase, stream);
        sketch.WriteSketchToDB(dbIo);

        return IwStatus.Success;
    }

    /// <summary>
    /// Reads a sketch from the current position in a memory stream (from serialisation).
    /// </summary>
    public static IwStatus ReadSketchFromMemoryStream(
        MemoryStream stream, out IwSketch? sketch)
    {
        sketch = null;

        if (stream is null)
            return IwStatus.Error;

        sketch = new IwSketch();
        // The new sketch's mappers are empty until regenerated, so ID lookups only work after
        // IDMappersGenerateUniqueIDs below.
        var dbIo = new IwDatabaseIO(IwIOType.WriteToDatabase, stream);
        sketch.ReadSketchFromDB(dbIo);

        sketch.IDMappersGenerateUniqueIDs();

        return IwStatus.Success;
    }

    /// <summary>
    /// Reads a sketch from the current position in a memory stream into an existing sketch.
    /// Swap subobjects will be called after deserialization.
    /// </summary>
    public static IwStatus ReadIntoSketchFromMemoryStream(IwSketch sketch, MemoryStream stream)
    {
        if (stream is null)
            return IwStatus.Error;

        IwSketch? pNewSketch;
        ReadSketchFromMemoryStream(stream, out pNewSketch);

        // The deserialized content is swapped into the target. The temporary sketch then holds the
        // target's old content, and disposing it releases that content.
        sketch.SwapSubObjects(pNewSketch!, replaceAllOfCurrentSketch: true);
        pNewSketch!.Dispose();

        return IwStatus.Success;
    }

    // --- Sketch subobject management -----------------------------------

    /// <summary>
    /// Swaps the sketch subobjects of another sketch into this one.
    /// Reparents all top-level subobjects of <paramref name="src"/> to this sketch
    /// and removes them from <paramref name="src"/>.
    /// </summary>
    /// <param name="src">The source sketch object.</param>
    /// <param name="replaceAllOfCurrentSketch">
    /// When true (default) all subobjects of this sketch object are moved to <paramref name="src"/>.
    /// </param>
    /// <returns>This sketch object (for chaining).</returns>
    public IwSketch SwapSubObjects(IwSketch src, bool replaceAllOfCurrentSketch = true)
    {
        // Swapping a sketch with itself would remove and then re-add every sub-object, so it
        // returns early.
        if (ReferenceEquals(this, src))
            return this;

        // Swap section plane
        var tmpPolygon = SectionPoly;
        SectionPoly = src.SectionPoly;
        src.SectionPoly = tmpPolygon;

        // --- Remove sub-objects from current sketch ---

        var sketchEdges = GetEdges();
        var sketchVertices = GetVertices();
        var sketchFaces = GetFaces();
        var sketchConstrs = GetConstraints();
        var sketchDims = GetDimensions();
        var sketchPrims = GetPrimitives();

        if (replaceAllOfCurrentSketch)
        {
            for (int i = 0; i < sketchPrims.Size; i++)
                m_sketchPrimitiveListHead!.Remove(sketchPrims[i]);

            for (int i = 0; i < sketchDims.Size; i++)
                m_sketchDimensionListHead!.Remove(sketchDims[i]);

            for (int i = 0; i < sketchConstrs.Size; i++)
                m_sketchConstraintListHead!.Remove(sketchConstrs[i]);

            for (int i = 0; i < sketchFaces.Size; i++)
                m_sketchFaceListHead!.Remove(sketchFaces[i]);

            for (int i = 0; i < sketchEdges.Size; i++)
                m_sketchEdgeListHead!.Remove(sketchEdges[i]);

            for (int i = 0; i < sketchVertices.Size; i++)
                m_sketchVertexListHead!.Remove(sketchVertices[i]);
        }

        // --- Grab sub-objects from the source sketch ---

        var srcEdges = src.GetEdges();
        var srcFaces = src.GetFaces();
        var srcVertices = src.GetVertices();
        var srcConstrs = src.GetConstraints();
        var srcDims = src.GetDimensions();
        var srcPrims = src.GetPrimitives();

        // Add in new sub-objects.
        // Reparent all sub-objects to self.
        for (int i = 0; i < srcPrims.Size; i++)
        {
            // Each sub-object is unlinked from the source list before it is inserted here, because
            // one node cannot sit in both lists.
            src.m_sketchPrimitiveListHead!.Remove(srcPrims[i]);
            srcPrims[i].Sketch = this;
            m_sketchPrimitiveListHead!.PostInsert(srcPrims[i]);
        }

        for (int i = 0; i < srcDims.Size; i++)
        {
            src.m_sketchDimensionListHead!.Remove(srcDims[i]);
            srcDims[i].Sketch = this;
            m_sketchDimensionListHead!.PostInsert(srcDims[i]);
        }

        for (int i = 0; i < srcConstrs.Size; i++)
        {
            src.m_sketchConstraintListHead!.Remove(srcConstrs[i]);
            srcConstrs[i].Sketch = this;
            m_sketchConstraintListHead!.PostInsert(srcConstrs[i]);
        }

        for (int i = 0; i < srcFaces.Size; i++)
        {
            src.m_sketchFaceListHead!.Remove(srcFaces[i]);
            srcFaces[i].Sketch = this;
            m_sketchFaceListHead!.PostInsert(srcFaces[i]);
        }

        for (int i = 0; i < srcEdges.Size; i++)
        {
            src.m_sketchEdgeListHead!.Remove(srcEdges[i]);
            srcEdges[i].Sketch = this;
            m_sketchEdgeListHead!.PostInsert(srcEdges[i]);
        }

        for (int i = 0; i < srcVertices.Size; i++)
        {
            src.m_sketchVertexListHead!.Remove(srcVertices[i]);
            srcVertices[i].Sketch = this;
            m_sketchVertexListHead!.PostInsert(srcVertices[i]);
        }

        // Copy over all other sketch parameters.
        Is3DSketch = src.Is3DSketch;
        SuppressFillets = src.SuppressFillets;
        SuppressTrimming = src.SuppressTrimming;
        SuppressMirrors = src.SuppressMirrors;
        MultiFaceMode = src.MultiFaceMode;
        SnapToCurves = src.SnapToCurves;
        SnapPercent = src.SnapPercent;
        ZOffset = src.ZOffset;
        // The bounding box is copied rather than recomputed, so it matches the moved content only
        // if src's box was current.
        BoundingBox = src.BoundingBox;
        SketchNotify = src.SketchNotify;

        // Hand the removed sub-objects of this sketch over to the source sketch.
        if (replaceAllOfCurrentSketch)
        {
            for (int i = 0; i < sketchVertices.Size; i++)
            {
                var pVert = sketchVertices[i];
                src.m_sketchVertexListHead!.PostInsert(pVert);
                pVert.Sketch = src;
            }

            for (int i = 0; i < sketchEdges.Size; i++)
            {
                var pEdge = sketchEdges[i];
                src.m_sketchEdgeListHead!.PostInsert(pEdge);
                pEdge.Sketch = src;
            }

            for (int i = 0; i < sketchFaces.Size; i++)
            {
                var pFace = sketchFaces[i];
                src.m_sketchFaceListHead!.PostInsert(pFace);
                pFace.Sketch = src;
            }

            for (int i = 0; i < sketchConstrs.Size; i++)
            {
                var pConstr = sketchConstrs[i];
                src.m_sketchConstraintListHead!.PostInsert(pConstr);
                pConstr.Sketch = src;
            }

            for (int i = 0; i < sketchDims.Size; i++)
            {
                var pDim = sketchDims[i];
                src.m_sketchDimensionListHead!.PostInsert(pDim);
                pDim.Sketch = src;
            }

            for (int i = 0; i < sketchPrims.Size; i++)
            {
                var pPrim = sketchPrims[i];
                src.m_sketchPrimitiveListHead!.PostInsert(pPrim);
                pPrim.Sketch = src;
            }
        }

        // Regenerate GUID mappers on both instances.
        IDMappersGenerateUniqueIDs();
        src.IDMappersGenerateUniqueIDs();

        return this;
    }

    /// <summary>
    /// Adds a point to the sketch, or snaps to an existing sketch point if one
    /// with the same coordinates already exists (within tolerance).
    /// </summary>
    /// <param name="newPoint">The new point to add or snap to.</param>
    /// <returns>The sketch point (either new or previously added).</returns>
    public IwSketchVertex AddOrSnapPoint(IwVector3d newPoint)
    {
        IwTArray<IwSketchVertex> pVertArray = new(32);

        GetVertices(pVertArray);

        // The snap tolerance grows with the point's magnitude, so large coordinates snap as
        // loosely as small ones do in relative terms. For example, MaxDimension 1000 gives (1000 +
        // 1) * 1e-6 = 0.001001, and a squared limit of about 1.002e-6.
        var lengthVect = (newPoint.MaxDimension + 1) * 1e-6;
        // The limit is squared so it can be compared with DistanceBetweenSquared without taking a
        // square root.
        var maxDistToCreateNear = lengthVect * lengthVect;

        // The first vertex inside the tolerance wins. If several existing vertices lie that close,
        // the one earliest in the vertex list is returned.
        for (int i = 0; i < pVertArray.Size; i++)
        {
            var pSketchPoint = pVertArray[i];
            var distSquared = pSketchPoint.Point.DistanceBetweenSquared(newPoint);
            if (distSquared < maxDistToCreateNear)
            {
                // Snap to the existing point.
                return pSketchPoint;
            }
        }

        // No existing point within tolerance — create a new one.
        var newVertex = new IwSketchVertex(this);
        newVertex.Point = newPoint;
        return newVertex;
    }

    /// <summary>
    /// Creates new mirror edges of the given edge for every global mirror curve
    /// that comes before it in the sketch's edge list.
    /// </summary>
    public void AddGlobalMirrorCurves(IwSketchEdge pEdgeToMirror)
    {
        // Mirror, offset-direction and invisible reference edges are never mirrored themselves.
        if (pEdgeToMirror.Classification == IwSketchEdgeClassification.GlobalMirror
            || pEdgeToMirror.Classification == IwSketchEdgeClassification.OffsetDirection
            || pEdgeToMirror.Classification == IwSketchEdgeClassification.InvisibleReferenced)
            return;

        IwTArray<IwSketchEdge> sketchCurveList = new(32);
        IwTArray<IwSketchEdge> mirrorCurveList = new(32);

        GetEdges(sketchCurveList);

        // Only global mirror curves that precede the edge in list order are collected. The scan
        // stops at the edge itself.
        for (int i = 0; i < sketchCurveList.Size; i++)
        {
            var pCurve = sketchCurveList[i];
            if (ReferenceEquals(pCurve, pEdgeToMirror))
                break;

            if (pCurve.Classification == IwSketchEdgeClassification.GlobalMirror)
                mirrorCurveList.Add(pCurve);
        }

        IwSketchEdge? pLastMirrorCurve = null;

        for (int i = 0; i < mirrorCurveList.Size; i++)
        {
            var pMirrorCurveToRebuild = mirrorCurveList[i];

            var ppMirrorCurveSKP = pMirrorCurveToRebuild.Vertices;
            // A mirror curve needs a first and a last vertex to define its axis, so curves with
            // fewer than two vertices are skipped.
            if (ppMirrorCurveSKP.Size <= 1)
                continue;

            // From the second mirror onward, the previous generated mirror edge is mirrored again,
            // so mirrors compound in list order.
            if (pLastMirrorCurve is not null)
            {
                var iwanted = new IwSketchMirrorEdge(this, pEdgeToMirror.Classification);
                iwanted.AddSketchVertex(ppMirrorCurveSKP[0]);
                iwanted.AddSketchVertex(ppMirrorCurveSKP.LastElement);
                iwanted.LinkInputReference(pLastMirrorCurve);
            }

            var pMirrorCurve = new IwSketchMirrorEdge(this, pEdgeToMirror.Classification);
            pMirrorCurve.AddSketchVertex(ppMirrorCurveSKP[0]);
            pMirrorCurve.AddSketchVertex(ppMirrorCurveSKP.LastElement);
            pMirrorCurve.LinkInputReference(pEdgeToMirror);

            pLastMirrorCurve = pMirrorCurve;
        }
    }

    /// <summary>
    /// When the sketch is edited interactively, it is necessary to also react to
    /// changes on derived points to keep constraints and dimensions satisfied or warn
    /// the user that this is not possible.
    /// </summary>
    public void EditDerivedPoint(IwSketchVertex pConstructSKP, IwVector3d input, out bool rbEdited)
    {
        rbEdited = false;

        // In the case of constructions from anything but standalone curves, a
        // reaction is not currently supported.
        if (!(pConstructSKP.VertexType == IwSketchVertexType.Derived
              || pConstructSKP.VertexType == IwSketchVertexType.SecondDeriv
              || pConstructSKP.VertexType == IwSketchVertexType.SecondDerivIn
              || pConstructSKP.VertexType == IwSketchVertexType.AccelDeriv
              || pConstructSKP.VertexType == IwSketchVertexType.AccelDerivIn))
            return;

        IwTArray<IwSketchEdge> ppSketchEdges = new(32);

        pConstructSKP.GetEdges(ppSketchEdges);

        if (ppSketchEdges.Size == 1
            && (ppSketchEdges[0].EdgeType == IwSketchEdgeType.Blend
                || ppSketchEdges[0].IsSinglePointEdge))
        {
            var pEdge = ppSketchEdges[0];
            bool blendFromStart = true;
            var pStartSKP = pEdge.GetVertex(0);

            if (pEdge.EdgeType == IwSketchEdgeType.Blend)
            {
                // On a blend edge, vertex 2 is the handle at the far end. Editing it measures the
                // offset from vertex 3 and scales the second blend value instead of the first.
                if (ReferenceEquals(pEdge.GetVertex(2), pConstructSKP))
                {
                    blendFromStart = false;
                    pStartSKP = pEdge.GetVertex(3);
                }
            }

            IwVector3d constructSketchPoint = pConstructSKP.Point;
            IwVector3d startSketchPoint = pStartSKP.Point;
            IwVector3d originalOffsetDirection = constructSketchPoint - startSketchPoint;

            // Acceleration-derived vertices do not lie along the vertex-to-start line. The vertex
            // supplies its own base point and direction, and these replace the values computed
            // above.
            if (pConstructSKP.VertexType == IwSketchVertexType.AccelDeriv
                || pConstructSKP.VertexType == IwSketchVertexType.AccelDerivIn)
            {
                pConstructSKP.GetAccelOffsetPointAndDeriv(
                    out startSketchPoint, out originalOffsetDirection, pEdge);
            }

            var originalOffsetLength = originalOffsetDirection.Length();

            if (pEdge.IsSinglePointEdge)
            {
                if (pConstructSKP.VertexType == IwSketchVertexType.SecondDeriv
                    || pConstructSKP.VertexType == IwSketchVertexType.SecondDerivIn)
                {
                    IwVector3d pStraightDirection = pEdge.GetVertex(1).Point - startSketchPoint;
                    if (pStraightDirection.LengthSquared() > 1e-24)
                        pStraightDirection.Unitize();

                    if (originalOffsetDirection.LengthSquared() < 1e-24)
                        originalOffsetDirection = input - startSketchPoint;

                    // Only the component of the offset along the straight line from the start to
                    // vertex 1 is kept, so the edited point stays on that line.
                    originalOffsetDirection = pStraightDirection * originalOffsetDirection * pStraightDirection;

                    // If the projected offset vanishes, a direction perpendicular to the line
                    // within the XY plane is used as a fallback.
                    if (originalOffsetDirection.LengthSquared() < 1e-24)
                        originalOffsetDirection = pStraightDirection * new IwVector3d(0, 0, 1);
                }
            }

            originalOffsetLength = originalOffsetDirection.Length();

            // Unitize only when the offset has length, so a zero direction is never normalized.
            if (originalOffsetLength > 1e-12)
                originalOffsetDirection.Unitize();

            double tEdited;
            // tEdited is the parameter of the input's foot point along the unit offset direction,
            // which makes it a distance from the start point.
            IwGeometryUtilities.LineClosestPoint(startSketchPoint, originalOffsetDirection, input, out tEdited);

            // A plain derived vertex dragged behind its start point is not projected. It takes the
            // input position directly.
            if (pConstructSKP.VertexType == IwSketchVertexType.Derived && tEdited <= 0.0)
            {
                pConstructSKP.Point = input;
                rbEdited = true;
                return;
            }

            var distanceFromStart = tEdited;
            // Scale is the ratio of the new offset to the old one. For example, an old offset of 4
            // edited to 6 gives 1.5, and a stored blend of 0.2 becomes 0.3.
            var scale = distanceFromStart / originalOffsetLength;

            if (pEdge.EdgeType == IwSketchEdgeType.Blend)
            {
                // Blend edges are expected to carry at least two doubles, one blend value for each
                // end.
                if (pEdge.Doubles.Size < 2)
                    IwAssert.Fails();

                if (blendFromStart)
                {
                    var blend = pEdge.Doubles[0];
                    pEdge.Doubles[0] = scale * blend;
                }
                else
                {
                    var blend = pEdge.Doubles[1];
                    pEdge.Doubles[1] = scale * blend;
                }
            }

            originalOffsetDirection.Unitize();
            var editedPoint = startSketchPoint + distanceFromStart * originalOffsetDirection;
            pConstructSKP.Point = editedPoint;
            rbEdited = true;
            return;
        }

        for (int i = 0; i < ppSketchEdges.Size; i++)
        {
            var pEdge = ppSketchEdges[i];

            // Only single-point edges that reference exactly one curve can slide the vertex along
            // that curve.
            if (pEdge.IsSinglePointEdge && pEdge.NumberReferenceCurves() == 1)
            {
                var pCurve = pEdge.GetReferenceCurve(0).Curve;

                if (pCurve is not null)
                {
                    // The solve tolerance scales with the approximate curve length. For example, a
                    // length of 99 gives 1e-6 * (1 + 99) = 1e-4.
                    var curveDistTole = pCurve.ApproximateLength(pCurve.NaturalInterval, 5);
                    curveDistTole = 1e-6 * (1.0 + curveDistTole);

                    var pointSolutions = new IwSolutionArray(8);
                    pCurve.GlobalPointSolve(
                        pCurve.NaturalInterval,
                        IwSolverOperationType.Minimize,
                        input,
                        curveDistTole,
                        null,
                        null,
                        IwSolutionRequestedType.Single,
                        pointSolutions);

                    if (pointSolutions.Size > 0)
                    {
                        var pointSol = pointSolutions[0];
                        var tGlobal = pointSol.StartValues[0];

                        var natRange = pCurve.NaturalInterval;

                        double tNormal;
                        // Doubles[0] stores the parameter normalized to the natural interval, not
                        // the raw global parameter.
                        natRange.Inversion(tGlobal, out tNormal);

                        pEdge.Doubles[0] = tNormal;

                        var sketchNearPoint = new IwVector3d();
                        // The vertex moves to the nearest point on the reference curve, not to the
                        // raw input.
                        pCurve.EvaluatePoint(tGlobal, out sketchNearPoint);
                        pConstructSKP.Point = sketchNearPoint;

                        rbEdited = true;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds a sketch curve by its unique ID.
    /// </summary>
    public void FindSketchCurveByID(int lID, out IwSketchEdge? sketchCurve)
    {
        sketchCurve = null;

        IwTArray<IwSketchEdge> SketchEdges2D = new(32);
        GetEdges(SketchEdges2D);

        for (int i = 0; i < SketchEdges2D.Size; i++)
        {
            var pCurve = SketchEdges2D[i];
            // The first edge whose UniqueId matches is returned. If none matches, the result stays
            // null.
            if (pCurve.UniqueId == lID)
            {
                sketchCurve = pCurve;
                return;
            }
        }
    }

    /// <summary>
    /// Splits all Bezier curves at a specific sketch point, if applicable.
    /// </summary>
    public void SplitBezierCurves(IwTArray<IwSketchVertex> sketchPoints)
    {
        IwTArray<IwSketchEdge> pSketchCurves = new(32);
        IwTArray<int> piEdgeIndex = new();

        for (int i = 0; i < sketchPoints.Size; i++)
        {
            var pSketchPoint = sketchPoints[i];
            // pSketchCurves and piEdgeIndex are filled in parallel. piEdgeIndex[j] is this point's
            // position within pSketchCurves[j].
            pSketchPoint.GetEdges(pSketchCurves, piEdgeIndex);

            for (int j = 0; j < pSketchCurves.Size; j++)
            {
                var pSketchCurve = pSketchCurves[j];
                if (pSketchCurve.EdgeType == IwSketchEdgeType.Bezier)
                {
                    var index = piEdgeIndex[j];
                    // Only interior vertices split the curve. Index 0 and the last index are
                    // already endpoints. For example, on a 4-vertex Bezier only indices 1 and 2
                    // cause a split.
                    if (index != 0 && index != pSketchCurve.NumberVertices() - 1)
                    {
                        SplitBezierCurve(
                            pSketchCurve as IwSketchBezierEdge,
                            pSketchPoint,
                            out _,
                            out _);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Joining Bezier splines is not supported; always yields no result.
    /// </summary>
    public void JoinBeziers(IwSketchEdge pFirstBez, IwSketchEdge pNextBez, out IwSketchEdge? resultBez)
    {
        resultBez = null;
    }
}
