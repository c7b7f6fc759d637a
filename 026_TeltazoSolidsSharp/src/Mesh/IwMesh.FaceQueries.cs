/*
 * Answers geometric questions about single faces of the mesh and draws faces and overlays. Each
 * per-face query first finds the face's corners, either through GetVertexIndicesOfFaceIndex or
 * straight from the flat corner arrays. Face f owns the corner slots from m_faceVertexStarts[f] up
 * to, but not including, m_faceVertexStarts[f] + m_faceVertexCounts[f]. Each slot holds a vertex
 * index and, in parallel arrays, a normal index and a texture index. m_faceVertexStarts is built
 * on demand by SetupFaceVertexStarts the first time a corner reader needs it. Draw and DrawGray
 * loop over the visible faces, then add overlays chosen by an integer mode.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace Teltazo.SolidsSharp.Mesh
{
    using Core;
    using Polygon;

    public partial class IwMesh : IwAObject
        , ISerializable
        , IIdentifiableContainer
        , IDisposable
    {
        /// <summary>
        /// Classification values; Unknown = 0 is what a default-initialized value of this enum
        /// holds.
        /// </summary>
        public enum IwMeshFaceClassificationType
        {
            Unknown = 0,
            OnFace = 1,
            OnEdge = 2,
            OnVertex = 3,
        }

        /// <summary>
        /// Splits the face into a fan of triangles (corner 0, corner k-1, corner k), intersects the
        /// ray with each triangle's plane and keeps the hit with the smallest ray parameter that
        /// lands inside its triangle. For example, a quad 0,1,2,3 is tested as triangles (0,1,2)
        /// and (0,2,3). Hits behind the ray origin (isBackwards) and triangles with collinear
        /// corners are skipped. With fewer than three corners, or with no hit, found stays false,
        /// foundPoint stays zero and rayParamFound keeps its initial value.
        /// </summary>
        public void IntersectRayWithFace(
            int face,
            IwVector3d rayPoint,
            IwVector3d rayVector,
            out bool found,
            out double rayParamFound,
            out IwVector3d foundPoint)
        {
            found = false;
            foundPoint = IwVector3d.Zero;
            rayParamFound = 1.7976931348623158e+307;

            var faceVertices = new IwTArray<int>();
            GetVertexIndicesOfFaceIndex(face, faceVertices);
            if (faceVertices.Size < 3)
                return;
            var facePoint = m_vertexPoints[faceVertices[0]];

            // look at all candidate point vectors
            var minParam = 1.7976931348623158e+307;
            for (var nv = 2; nv < faceVertices.Size; ++nv)
            {
                var prevPoint = m_vertexPoints[faceVertices[nv - 1]];
                var nextPoint = m_vertexPoints[faceVertices[nv]];
                var vToPrev = prevPoint - facePoint;
                var vToNext = nextPoint - facePoint;
                // Between two vectors, `*` is used as the cross product, which gives the
                // triangle's plane normal; collinear corners give a zero vector and that triangle
                // is skipped.
                var vNormal = vToPrev * vToNext;
                if (vNormal.IsZeroVector())
                    continue;
                vNormal.Unitize();
                var lenPrev = vToPrev.Length();
                var lenNext = vToNext.Length();

                bool isBackwards;
                double rayParam;
                IwVector3d foundOnRayPoint;

                try
                {
                    // compute intersection of ray with facet
                    var success = IwGeometryUtilities.LinePlaneIntersect(
                        rayPoint,
                        rayVector,
                        facePoint,
                        vNormal,
                        out rayParam,
                        out isBackwards);
                }
                catch (Exception)
                {
                    // A parallel ray will throw div/0 in LinePlanIntersect
                    isBackwards = true;
                    continue;
                }

                if (isBackwards)
                    continue;

                // The hit is rebuilt from the parameter, so rayParam is measured in multiples of
                // rayVector's length, not in plain distance.
                foundOnRayPoint = rayPoint + rayVector * rayParam;
                // A hit on the plane counts only if it falls within this fan triangle; the
                // barycentric coordinates are not used afterwards.
                if (!IwGeometryUtilities.IsPointInTriangleFast(
                        facePoint,
                        prevPoint,
                        nextPoint,
                        foundOnRayPoint,
                        out var triangleBarycenters))
                {
                    continue;
                }

                // this triangle is closer and is the intersection
                if (rayParam < minParam)
                {
                    minParam = rayParam;
                    found = true;
                    rayParamFound = rayParam;
                    foundPoint = foundOnRayPoint;
                }
            }
        }

        /// <summary>
        /// Axis-aligned box around the face's corner points; Init() resets the extent before the
        /// corners are added one by one.
        /// </summary>
        public IwExtent3d ComputeFaceBoundingBox(int face)
        {
            var vertexIndices = new IwTArray<int>();
            GetVertexIndicesOfFaceIndex(face, vertexIndices);
            var bbox = new IwExtent3d();
            bbox.Init();
            for (var nv = 0; nv < vertexIndices.Size; ++nv)
            {
                var vertex = m_vertexPoints[vertexIndices[nv]];
                bbox.AddPoint3d(vertex);
            }
            return bbox;
        }

        /// <summary>
        /// Sums the fan triangles from corner 0, each |v1 × v2| / 2. For a unit square
        /// (0,0,0),(1,0,0),(1,1,0),(0,1,0), nv=2 adds 0.5 and nv=3 adds 0.5, for a total of 1.
        /// Faces with fewer than three corners return 0. Magnitudes are added, so the triangles
        /// never cancel each other out.
        /// </summary>
        public double ComputeFaceArea(int face)
        {
            double area = 0;
            var vertexIndices = new IwTArray<int>();
            GetVertexIndicesOfFaceIndex(face, vertexIndices);
            for (var nv = 2; nv < vertexIndices.Size; ++nv)
            {
                var v1 = m_vertexPoints[vertexIndices[nv - 1]] - m_vertexPoints[vertexIndices[0]];
                var v2 = m_vertexPoints[vertexIndices[nv]] - m_vertexPoints[vertexIndices[0]];
                var vCross = v1 * v2;
                area += vCross.Length() / 2;
            }
            return area;
        }

        /// <summary>
        /// Sum of ComputeFaceArea over every face: the surface area of the mesh.
        /// </summary>
        public double ComputeFacesArea()
        {
            double area = 0;
            // The per-face corner-count array has one entry per face, so its size is the face
            // count.
            int nFaces = m_faceVertexCounts.Size;
            for (int face = 0; face < nFaces; face++)
                area += ComputeFaceArea(face);
            return area;
        }

        /// <summary>
        /// Estimates the principal curvatures at every vertex (MeshCurvature with its default
        /// filter) and keeps them in VertexCurvaturesMinK and VertexCurvaturesMaxK.
        /// </summary>
        public void CalculateCurvaturesForMeshVertices()
        {
            MeshCurvature meshCurvature = new MeshCurvature(this);
            // Only the minimum and maximum curvature arrays are kept; the two direction arrays are
            // discarded.
            meshCurvature.ComputeCurvatures(out IwTArray<double> minKs, out IwTArray<double> maxKs,
                out IwTArray<IwVector3d> _, out IwTArray<IwVector3d> _);
            VertexCurvaturesMinK = minKs;
            VertexCurvaturesMaxK = maxKs;
        }

        /// <summary>
        /// Clears both outputs and fills them in corner order, so vertices[i] and normals[i] belong
        /// to the same corner slot; the vertex and normal indices come from parallel arrays at the
        /// same slot.
        /// </summary>
        public void GetFacePointsAndNormals(
            int faceIndex,
            IwTArray<IwVector3d> vertices,
            IwTArray<IwVector3d> normals)
        {
            vertices.ReSet();
            normals.ReSet();
            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();
            var start = m_faceVertexStarts[faceIndex];
            var size = m_faceVertexCounts[faceIndex];
            var end = start + size;
            for (var ni = start; ni < end; ++ni)
            {
                var vertexIndex = m_faceVertexIndicies[ni];
                vertices.Add(m_vertexPoints[vertexIndex]);
                var normalIndex = m_faceNormalIndicies[ni];
                normals.Add(m_normalVectors[normalIndex]);
            }
        }

        /// <summary>
        /// Same corner walk as GetFacePointsAndNormals, but it also returns each vertex index, so a
        /// caller can write back into m_vertexPoints.
        /// </summary>
        public void GetFacePointsAndIndices(
            int faceIndex,
            IwTArray<IwVector3d> vertices,
            IwTArray<int> indices)
        {
            vertices.ReSet();
            indices.ReSet();
            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();
            var start = m_faceVertexStarts[faceIndex];
            var size = m_faceVertexCounts[faceIndex];
            var end = start + size;
            for (var ni = start; ni < end; ++ni)
            {
                var vertexIndex = m_faceVertexIndicies[ni];
                vertices.Add(m_vertexPoints[vertexIndex]);
                indices.Add(vertexIndex);
            }
        }

        public void GetFaceNormalsAndIndices(
            int faceIndex,
            IwTArray<IwVector3d> normals,
            IwTArray<int> indices)
        {
            normals.ReSet();
            indices.ReSet();

            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();

            var start = m_faceVertexStarts[faceIndex];
            var size = m_faceVertexCounts[faceIndex];
            // When the mesh has no stored normals, both outputs are only resized to the corner
            // count and are not filled from the normal table, so their length still matches the
            // face.
            if (m_normalVectors.Size == 0)
            {
                normals.SetSize(size);
                indices.SetSize(size);
                return;
            }

            var end = start + size;

            for (var ni = start; ni < end; ++ni)
            {
                var normalIndex = m_faceNormalIndicies[ni];
                normals.Add(m_normalVectors[normalIndex]);
                indices.Add(normalIndex);
            }
        }

        /// <summary>
        /// Fills indices with the texture coordinate index of each corner of the face.
        /// </summary>
        public void GetFaceTextureIndices(int faceIndex, IwTArray<int> indices)
        {
            indices.ReSet();
            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();
            var start = m_faceVertexStarts[faceIndex];
            var end = start + m_faceVertexCounts[faceIndex];
            for (var ti = start; ti < end; ++ti)
                indices.Add(m_faceTextureIndices[ti]);
        }

        public void GetFacePoints(int faceIndex, IwTArray<IwVector3d> vertices)
        {
            vertices.ReSet();
            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();
            var start = m_faceVertexStarts[faceIndex];
            var size = m_faceVertexCounts[faceIndex];
            var end = start + size;
            for (var ni = start; ni < end; ++ni)
                vertices.Add(m_vertexPoints[m_faceVertexIndicies[ni]]);
        }

        public bool IsFaceVisible(int faceIndex)
        {
            // A face counts as hidden only when the HideBitFlag bit is set.
            var isInvisible = ((int)FaceBitFlags[faceIndex] & (int)ListNodeBitFlags.HideBitFlag) > 0;
            return !isInvisible;
        }
    
        /// <summary>
        /// Adds the cross products taken at each middle corner of consecutive corner triples,
        /// (p[nv] - p[nv-1]) × (p[nv-2] - p[nv-1]), then unitizes the sum. For the triangle
        /// (0,0,0),(1,0,0),(0,1,0), nv=2 gives (-1,1,0) × (-1,0,0) = (0,0,1), so counter-clockwise
        /// corners give +Z.
        /// </summary>
        public IwVector3d ComputeFaceNormal(int face)
        {
            var faceNormal = IwVector3d.Zero;

            // The index buffer is kept in a per-thread field and reused across calls.
            if (axm == null)
                axm = new IwTArray<int>();

            var faceVertexIndices = axm;
            GetVertexIndicesOfFaceIndex(face, faceVertexIndices);
            var numVertices = faceVertexIndices.Size;
            var vertexIndices = faceVertexIndices.DataArray;

            for (var nv = 2; nv < numVertices; ++nv)
            {
                var commonVertex = m_vertexPoints[vertexIndices[nv - 1]];
                var v1 = m_vertexPoints[vertexIndices[nv]] - commonVertex;
                var v2 = m_vertexPoints[vertexIndices[nv - 2]] - commonVertex;
                faceNormal += v1 * v2;
            }

            // When the face has no area (its corners are coincident or collinear), the result
            // falls back to +Z instead of a zero vector, so callers get a usable direction.
            if (faceNormal.Length() < 1e-12)
                faceNormal = IwVector3d.UnitZ;
            faceNormal.UnitizeIfNonZero();
            return faceNormal;
        }

        /// <summary>
        /// Draws the face outline as a closed polyline by appending the first corner again at the
        /// end; a face with no corners triggers IwAssert.Fails().
        /// </summary>
        public void DrawFace(int face)
        {
            var faceVertexIndices = new IwTArray<int>();
            GetVertexIndicesOfFaceIndex(face, faceVertexIndices);
            var faceVertices = new IwTArray<IwVector3d>();
            foreach(var faceVertexIndex in faceVertexIndices)
                faceVertices.Add(m_vertexPoints[faceVertexIndex]);
            if(faceVertices.Size > 0)
            {
                faceVertices.Add(faceVertices.FirstElement);
                Gfx.DrawPolyLine(faceVertices);
            }
            else
            {
                IwAssert.Fails();
            }
        }

        public void DrawFaceNormal(int face)
        {
            var faceVertexIndices = new IwTArray<int>();
            GetVertexIndicesOfFaceIndex(face, faceVertexIndices);
            var faceVertices = new IwTArray<IwVector3d>();
            foreach (var faceVertexIndex in faceVertexIndices)
                faceVertices.Add(m_vertexPoints[faceVertexIndex]);

            // Stored normals are drawn at their own length, since the scale is 1.0.
            var scaleNormalVectors = 1.0;
            // The index buffer is reused here: the points were already collected from it, and now
            // it receives the normal indices, so faceVertices[iv] and the normal of corner iv line
            // up by position.
            GetNormalIndicesOfFaceIndex(face, faceVertexIndices);
            var numVertices = faceVertexIndices.Size;
            for (var iv = 0; iv < numVertices; ++iv)
            {
                var normalVector = m_normalVectors[faceVertexIndices[iv]];
                normalVector *= scaleNormalVectors;
                Gfx.DrawLine(faceVertices[iv], faceVertices[iv] + normalVector);
            }
        }

        public void DrawFaceNormalComputed(int face)
        {
            var faceVertexIndices = new IwTArray<int>();
            GetVertexIndicesOfFaceIndex(face, faceVertexIndices);
            var faceVertices = new IwTArray<IwVector3d>();
            foreach (var faceVertexIndex in faceVertexIndices)
                faceVertices.Add(m_vertexPoints[faceVertexIndex]);

            // The centre is the average of the corners. The line length is the sum of the edges
            // between consecutive corners, without the closing edge, divided by 3. For a triangle
            // with consecutive edges 3 and 4 and a closing edge 5, the length is 7/3.
            var faceCenter = faceVertices[0];
            var lengths = 0.0;
            for (var iv = 1; iv < faceVertices.Size; ++iv)
            {
                lengths += faceVertices[iv - 1].DistanceBetween(faceVertices[iv]);
                faceCenter += faceVertices[iv];
            }
            var faceLength = lengths/3;
            faceCenter /= faceVertices.Size;

            var normalVector = ComputeFaceNormal(face);
            normalVector *= faceLength;
            Gfx.DrawLine(faceCenter, faceCenter + normalVector);
        }

        /// <summary>
        /// Collects every face whose own bounding box is not disjoint from bbox, so faces that only
        /// overlap or touch it count as well as faces fully inside it.
        /// </summary>
        public void GetFacesInsideBoundingBox(
            IwExtent3d bbox,
            IwTArray<int> facesFound)
        {
            facesFound.ReSet();
            var numFaces = FaceVertexCounts.Size;
            for (var face = 0; face < numFaces; ++face)
            {
                var faceBox = ComputeFaceBoundingBox(face);
                if (!faceBox.AreDisjoint(bbox))
                    facesFound.Add(face);
            }
        }

        /// <summary>
        /// Builds the box spanned by the two points, enlarges it with ExpandRelative(.5), then
        /// outlines each face whose box is not disjoint from it.
        /// </summary>
        public void DrawInside(IwVector3d pnt1, IwVector3d pnt2)
        { 
            var bbox = new IwExtent3d();
            bbox.Init();
            bbox.AddPoint3d(pnt1);
            bbox.AddPoint3d(pnt2);
            bbox.ExpandRelative(.5);
            var numFaces = FaceVertexCounts.Size;
            for (var face = 0; face < numFaces; ++face)
            {
                var faceBox = ComputeFaceBoundingBox(face);
                if (faceBox.AreDisjoint(bbox))
                    continue;

                DrawFace(face);
            }
        }

        /// <summary>
        /// Same layering as Draw, but the faces are drawn in dark gray.
        /// </summary>
        public void DrawGray(int type = 0)
        {
            var numFaces = FaceVertexCounts.Size;
            Gfx.DarkGray();
            for (var face = 0; face < numFaces; ++face)
            {
                if (IsFaceVisible(face))
                    DrawFace(face);
            }

            // String edges are drawn as red segments between their start and end vertices whenever
            // the list is present, whatever the mode.
            if (StringEdges != null)
            {
                Gfx.Red();
                foreach (var stringEdge in StringEdges)
                    Gfx.DrawLine(VertexPoints[stringEdge.m_startVertex], VertexPoints[stringEdge.m_endVertex]);
            }

            // Mode 1 marks the vertices, mode 2 draws the stored per-corner normals and mode 3
            // draws the computed normal at each face centre; any other value draws no overlay.
            if (type == 1)
            {
                Gfx.Cyan();
                for (var nv = 0; nv < NumberOfVertices; ++nv)
                    VertexPoints[nv].Draw();
            }

            if (type == 2)
            {
                Gfx.Red();
                for (var face = 0; face < numFaces; ++face)
                    DrawFaceNormal(face);
            }

            if (type == 3)
            {
                Gfx.Red();
                for (var face = 0; face < numFaces; ++face)
                    DrawFaceNormalComputed(face);
            }

            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the visible faces in black, then the string edges and the overlay for the given
        /// mode, the same as DrawGray; Gfx.Show(false) is called once at the end.
        /// </summary>
        public virtual void Draw(int type = 0)
        {
            var numFaces = FaceVertexCounts.Size;
            Gfx.Black();
            for (var face = 0; face < numFaces; ++face)
            {
                if (IsFaceVisible(face))
                    DrawFace(face);
            }

            if (StringEdges != null)
            {
                Gfx.Red();
                foreach (var stringEdge in StringEdges)
                    Gfx.DrawLine(VertexPoints[stringEdge.m_startVertex], VertexPoints[stringEdge.m_endVertex]);
            }

            if (type == 1)
            {
                Gfx.Cyan();
                for (var nv = 0; nv < NumberOfVertices; ++nv)
                    VertexPoints[nv].Draw();
            }

            if (type == 2)
            {
                Gfx.Red();
                for (var face = 0; face < numFaces; ++face)
                    DrawFaceNormal(face);
            }

            if (type == 3)
            {
                Gfx.Red();
                for (var face = 0; face < numFaces; ++face)
                    DrawFaceNormalComputed(face);
            }

            Gfx.Show(false);
        }

        public void IDMappersGenerateUniqueIDs()
        {
        }

        public void IDMappersAssignIDsToNewTopology()
        {
        }
    }
}
