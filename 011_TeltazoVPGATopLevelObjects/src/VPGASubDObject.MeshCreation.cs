/*
 * Builds the display meshes for a subdivision object: a shaded triangle mesh grouped by material,
 * and screen-space line segments for edges. CreateMesh is the entry point. It computes vertex
 * normals on the subdivided brep, either for all of it or for a face subset. It then calls
 * CreateShadedFaceGCMForSSBrep to number the vertices and triangulate the faces, builds the
 * screen-space vertex and edge meshes, adds cross sections when sectioning is on, and passes
 * everything to AssignMeshCollection. The shaded builder stores each vertex's buffer position in
 * the vertex's LongValue, and its triangulation reads those values back, so the numbering pass
 * must run before any index is written. CreateScreenEdgeGCM separately turns visible control-mesh
 * edges and wire edges into line segments, emitting each shared edge once.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Xml;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Class VPGASubDObject. The internal SubD Object
    /// </summary>
    public partial class VPGASubDObject : AbsGeometricObject
    {
        /// <summary>
        /// Turns the subdivided faces whose control-mesh parents are in partialFacesInMat into one
        /// indexed triangle mesh. Triangles are grouped contiguously by material ID, and a
        /// MeshMapper links control-face IDs to triangle numbers. Returns null when the face list
        /// is empty.
        /// </summary>
        public ShadedGraphicsCacheMesh CreateShadedFaceGCMForSSBrep(MeshTypes hMeshToCreate, IwSSBrep pMeshData, IwTArray<IwPolyFace> partialFacesInMat)
        {
            // Reused for every face; each GetSSEdges call below refills it with that face's edges.
            IwTArray<IwSSEdge> pEdges = new IwTArray<IwSSEdge>();
            IwSSEdge pEdge1 = null, pEdge2 = null;
            if (partialFacesInMat.Size == 0)
            {
                return null;
            }
            int nFaces = partialFacesInMat.Size;
            // Highest material ID among the requested faces; it sizes the per-material table, so
            // IDs 0 and 2 give three slots with slot 1 left null.
            int nMaxFaceId = 0;
            HashSet<IwPolyFace> faceSet = new HashSet<IwPolyFace>();
            foreach (IwPolyFace face in partialFacesInMat)
            {
                // The set gives fast membership tests when the brep's subdivided faces are
                // filtered below.
                faceSet.Add(face);
                nMaxFaceId = Math.Max(nMaxFaceId, face.MaterialID);
            }

            // process faces by the materials - need the map facesByMaterial to reference SSFaces!
            IwTArray<IwTArray<IwSSFace>> facesByMaterial = new IwTArray<IwTArray<IwSSFace>>(nMaxFaceId + 1, nMaxFaceId + 1);
            IwTArray<IwSSFace> faceSSFaces = new IwTArray<IwSSFace>();

            // use default option of only includeing the current effective ssFaces
            pMeshData.GetSSFaces(faceSSFaces, false);
            // Buckets each subdivided face under its control face's material ID, keeping only
            // faces whose control parent was requested.
            foreach (IwSSFace ssFace in faceSSFaces)
            {
                IwPolyFace polyFace = ssFace.ControlMeshParent as IwPolyFace;
                if (polyFace != null)
                {
                    nMaxFaceId = Math.Max(nMaxFaceId, polyFace.MaterialID); //we may have newly added materal to list, so need to check here
                }
                else
                {
                    IwAssert.Fails();
                }
                // Faces outside the requested set get no triangles, but they still contribute
                // vertices in the next pass.
                if (polyFace == null || !faceSet.Contains(polyFace))
                {
                    continue;
                }

                if (facesByMaterial[polyFace.MaterialID] == null)
                {
                    facesByMaterial[polyFace.MaterialID] = new IwTArray<IwSSFace>();
                }
                facesByMaterial[polyFace.MaterialID].Add(ssFace);
            }
            IwTArray<IwVector3d> vertexCurvatureColors = new IwTArray<IwVector3d>();
            IwTArray<int> indices = new IwTArray<int>();
            //fill all these, putting them in GCM format
            HashSet<IwSSVertex> verticeSet = new HashSet<IwSSVertex>();
            // Collects vertices from every subdivided face of the brep, not only the requested
            // ones, so each vertex any triangle may reference gets a number; the start vertex of
            // each edge is enough because a face's edges chain around its loops.
            foreach (IwSSFace ssFace in faceSSFaces)
            {
                ssFace.GetSSEdges(pEdges);
                foreach (IwSSEdge edge in pEdges)
                {
                    verticeSet.Add(edge.StartVertex);
                }
            }

            // The enumeration order of the set fixes each vertex's position in the point and
            // normal buffers.
            IwTArray<IwSSVertex> vertices = new IwTArray<IwSSVertex>(verticeSet);
            int nVertices = vertices.Size;

            IwTArray<IwVector3f> points = new IwTArray<IwVector3f>(nVertices, nVertices);
            var pointsArray = points.DataArray;

            var vertexArray = vertices.DataArray;

            IwTArray<IwVector3f> normals = new IwTArray<IwVector3f>(nVertices, nVertices);
            var normalsArray = normals.DataArray;
            var vertexNormalsArray = pMeshData.m_vertexNormals.DataArray;

            // Fills the point and normal buffers in parallel, so index k refers to the same vertex
            // in both.
            for (int k = 0; k < nVertices; k++)
            {
                IwSSVertex v = vertexArray[k];
                pointsArray[k] = v.m_point;
                // A normal index beyond the brep's normal array falls back to +Z instead of
                // reading out of range.
                if (v.NormIndex < vertexNormalsArray.Length)
                {
                    normalsArray[k] = vertexNormalsArray[v.NormIndex];
                }
                else
                {
                    normalsArray[k] = IwVector3d.UnitZ;
                }
                // Stamps the buffer position on the shared vertex object; every index written
                // later is read back from this value.
                v.LongValue = k;
            }

            // In curvature or distance mode, per-vertex colours are computed in the same vertex
            // order and later replace the normals as the colour array.
            if (ShaderDisplay == ShaderDisplayStyle.Curvature)
            {
                HSLColor.CalculateCurvatureColorsForSSVertices(vertices, pMeshData, vertexCurvatureColors);
            }
            else if (ShaderDisplay == ShaderDisplayStyle.Distance)
            {
                var referenceGeometry = new IwTArray<IwVector3d>();

                HSLColor.CalculateDistanceColorsBetweenSSVertexAndReferenceGeometry(SubDExec.ControlMesh, vertices, vertexCurvatureColors, referenceGeometry);

            }
            // Initial capacity of two triangles per requested face, enough for all quads; larger
            // polygons can trigger the growth step below.
            int totalTriangles = nFaces * 2;
            int currentIndex = 0;
            indices.SetSize(totalTriangles * 3);
            var indicesArray = indices.DataArray;
            // Set when a face does not fit; the next iteration doubles the capacity before trying
            // the same face again.
            bool triBufferFull = false;

            //for every material
            IwTArray<int> faceColorIndices = new IwTArray<int>();
            // Records which triangle numbers came from which control face, so picks on the shaded
            // mesh can be traced back to control faces.
            var meshMapper = new MeshMapper();

            // Materials are walked in ascending ID order, which places each material's triangles
            // in one contiguous run of the index buffer.
            for (int i = 0; i < facesByMaterial.Size; i++)
            {
                // Start offset of this material's run in the index array; with 5 triangles already
                // written, the next material starts at 15. Null slots still add an entry, which
                // gives them an empty range.
                faceColorIndices.Add(currentIndex * 3);
                IwTArray<IwSSFace> vMSSFaces = facesByMaterial[i];

                if (vMSSFaces != null)
                {
                    for (int j = 0; j < vMSSFaces.Size; j++)
                    {
                        // Doubles the triangle capacity, for example from 8 to 16 triangles, which
                        // is 48 indices, and refreshes the cached array, because SetSize may
                        // replace the backing storage.
                        if (triBufferFull)
                        {
                            totalTriangles *= 2;
                            indices.SetSize(totalTriangles * 3);

                            indicesArray = indices.DataArray;
                            triBufferFull = false;
                        }
                        //the offset at the current number of vertices (count so far?)
                        int offsetTemp = 3 * currentIndex;
                        IwSSFace ssFace = vMSSFaces[j];
                        IwPolyFace ctrlMeshFace = ssFace.ControlMeshParent as IwPolyFace;
                        // Hidden control faces produce no triangles but leave the material's range
                        // start unchanged.
                        if (ctrlMeshFace != null && ctrlMeshFace.IsVisible)
                        {
                            // The face's edges come in loop order, so their start vertices form
                            // the polygon's corners in order.
                            ssFace.GetSSEdges(pEdges, false);
                            //Get a set of vertices     
                            //Temporary set of vertices

                            int nVertInFace = pEdges.Size;
                            IwSSEdge[] pVert = pEdges.DataArray;
                            int nEdgesInFace = pEdges.Size;
                            // Triangle
                            if (nEdgesInFace == 3)
                            {
                                // Keeps one triangle of headroom: with capacity 4 and 3 triangles
                                // written, 4 − 4 = 0 is less than 1, so the buffer is treated as
                                // full.
                                if (1 > (totalTriangles - (currentIndex + 1)))
                                {
                                    // Decrementing j makes the loop increment land on this same
                                    // face again after the buffer has grown.
                                    j--;
                                    triBufferFull = true;
                                    continue;
                                }
                                else
                                {
                                    // The control face ID is mapped to this single triangle's
                                    // number.
                                    meshMapper.AddMapping(ssFace.ControlMeshParent.UniqueId, currentIndex);
                                    if (pEdges[0].ControlMeshParent is IwPolyEdge)
                                    {
                                        var polyEdge0 = pVert[0].ControlMeshParent as IwPolyEdge;
                                        if (polyEdge0.Radial != null && polyEdge0.UniqueId > polyEdge0.Radial.UniqueId)
                                        {
                                            polyEdge0 = polyEdge0.Radial;
                                        }
                                    }
                                    if (pEdges[1].ControlMeshParent is IwPolyEdge)
                                    {
                                        var polyEdge1 = pVert[1].ControlMeshParent as IwPolyEdge;
                                        if (polyEdge1.Radial != null && polyEdge1.UniqueId > polyEdge1.Radial.UniqueId)
                                        {
                                            polyEdge1 = polyEdge1.Radial;
                                        }
                                    }
                                    if (pEdges[2].ControlMeshParent is IwPolyEdge)
                                    {
                                        var polyEdge2 = pVert[2].ControlMeshParent as IwPolyEdge;
                                        if (polyEdge2.Radial != null && polyEdge2.UniqueId > polyEdge2.Radial.UniqueId)
                                        {
                                            polyEdge2 = polyEdge2.Radial;
                                        }
                                    }
                                    // Each corner's index is the buffer position stamped on that
                                    // edge's start vertex.
                                    indicesArray[offsetTemp + 0] = pVert[0].m_vertex.LongValue;
                                    indicesArray[offsetTemp + 1] = pVert[1].m_vertex.LongValue;
                                    indicesArray[offsetTemp + 2] = pVert[2].m_vertex.LongValue;
                                    currentIndex++;
                                }
                            }
                            else if (nVertInFace == 4)
                            {
                                // A quad needs two triangles; with capacity 4 and 1 written, 4 − 2
                                // = 2 is not less than 2, so it fits as triangles 1 and 2.
                                if (2 > (totalTriangles - (currentIndex + 1)))
                                {
                                    j--;
                                    triBufferFull = true;
                                    continue;
                                }
                                else
                                {
                                    int controlFaceId = ssFace.ControlMeshParent.UniqueId;
                                    meshMapper.AddMapping(controlFaceId, currentIndex);
                                    meshMapper.AddMapping(controlFaceId, currentIndex + 1);
                                    // Splits the quad along the diagonal from corner 0 to corner 2
                                    // into (0,1,2) and (2,3,0), keeping the same winding in both
                                    // halves.
                                    indicesArray[offsetTemp + 0] = pVert[0].m_vertex.LongValue;
                                    indicesArray[offsetTemp + 1] = pVert[1].m_vertex.LongValue;
                                    indicesArray[offsetTemp + 2] = pVert[2].m_vertex.LongValue;
                                    indicesArray[offsetTemp + 3] = pVert[2].m_vertex.LongValue;
                                    indicesArray[offsetTemp + 4] = pVert[3].m_vertex.LongValue;
                                    indicesArray[offsetTemp + 5] = pVert[0].m_vertex.LongValue;
                                    currentIndex += 2;
                                }
                            }
                            else if (nVertInFace != 0)
                            {
                                // Polygons with more than four corners are rebuilt as a temporary
                                // poly face with a 1e-12 tolerance, so the poly library can
                                // triangulate them.
                                var tempBrep = new IwPolyBrep(1e-12);

                                IwPolyFace myPolyFace = new IwPolyFace(1e-12, tempBrep, null, null);
                                // First, we need to construct the triangle faces from the SSVertices.
                                // Create a map to associate from the natural poly vertices to the SSVertices
                                Dictionary<IwPolyVertex, IwSSVertex> polyVertexToSSVertexMap = new Dictionary<IwPolyVertex, IwSSVertex>();

                                // Reused across loops to hold the current loop's subdivided edges.
                                IwTArray<IwSSEdge> ssEdges = new IwTArray<IwSSEdge>();
                                IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

                                // For each of the face's loops, we need to create planar poly loops,
                                // and then merge them all together.
                                for (int loopIndex = 0; loopIndex < ssFace.NumberOfLoops; loopIndex++)
                                {
                                    // Corner positions of this loop, taken from each edge's start
                                    // point in loop order.
                                    IwTArray<IwVector3d> loopPoints = new IwTArray<IwVector3d>();
                                    ssFace.GetSSEdgesInLoop(loopIndex, ssEdges, false);
                                    for (int i2 = 0; i2 < ssEdges.Size; ++i2)
                                    {
                                        loopPoints.Add(ssEdges[i2].StartPoint);
                                    }

                                    // do the inner/outer thing
                                    if (loopIndex == 0)
                                    {
                                        // Loop 0 becomes the outer boundary of the temporary face;
                                        // each later loop is added as a hole.
                                        tempBrep.CreateNonPlanarPoly(null, loopPoints, ref myPolyFace);
                                    }
                                    else
                                    {
                                        tempBrep.CreatePolyInnerLoop(loopPoints, null, myPolyFace);
                                    }

                                    IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>();
                                    if (loopIndex == 0)
                                    {
                                        myPolyFace.OuterLoop.GetPolyEdges(polyEdges);
                                    }
                                    else
                                    {
                                        myPolyFace.GetPolyLoops(polyLoops);
                                        // The hole just added is taken as the last loop of the
                                        // face.
                                        polyLoops.LastElement.GetPolyEdges(polyEdges);
                                    }

                                    // Add in all the brep vertice mappings
                                    for (int i3 = 0; i3 < polyEdges.Size; i3++)
                                    {
                                        // Pairs each new poly vertex with the subdivided vertex at
                                        // the same position in the loop, relying on the created
                                        // loop keeping the order of its input points.
                                        polyVertexToSSVertexMap.Add(polyEdges[i3].StartVertex, ssEdges[i3].StartVertex);
                                    }
                                    // Cleared so the next loop's edges do not mix with this
                                    // loop's.
                                    polyEdges.ReSet();
                                }

                                IwTArray<IwPolyFace> triangles = new IwTArray<IwPolyFace>();
                                Dictionary<IwPolyEdge, IwPolyEdge> edgeMap = new Dictionary<IwPolyEdge, IwPolyEdge>();
                                var triangulated = false;

                                // Planar triangulation is tried first; if it throws, the
                                // non-planar method is tried.
                                if (!triangulated)
                                {
                                    triangulated = true;
                                    try
                                    {
                                        myPolyFace.TriangulatePlanar(triangles, edgeMap);
                                        // The temporary face itself is appended after the call, so
                                        // it is counted as one of the resulting triangles.
                                        triangles.Add(myPolyFace);
                                    }
                                    catch
                                    { triangulated = false; }
                                }
                                if (!triangulated)
                                {
                                    triangulated = true;
                                    try
                                    {
                                        myPolyFace.TriangulateNonPlanar(triangles);
                                        triangles.Add(myPolyFace);
                                    }
                                    catch
                                    { triangulated = false; }
                                }

                                // When both methods fail, the polygon is skipped with a warning
                                // and currentIndex does not move.
                                if (!triangulated)
                                {
                                    IwAssert.Warning("Failed to triangulate N-Gon; skipping");
                                }
                                else if (triangles.Size > (totalTriangles - (currentIndex + 1)))
                                {
                                    // On retry the temporary face and vertex map are rebuilt from
                                    // scratch, so nothing from this attempt carries over.
                                    j--;
                                    triBufferFull = true;
                                    continue;
                                }
                                else
                                {
                                    // Each triangle's corners are mapped back through the vertex
                                    // map to their subdivided vertices' buffer positions, and
                                    // every triangle is mapped to the same control face.
                                    for (int triIndex = 0; triIndex < triangles.Size; triIndex++)
                                    {
                                        triangles[triIndex].GetPolyEdges(polyEdges);
                                        indices.DataArray[3 * (currentIndex + triIndex)] = polyVertexToSSVertexMap[polyEdges[0].StartVertex].LongValue;
                                        indices.DataArray[3 * (currentIndex + triIndex) + 1] = polyVertexToSSVertexMap[polyEdges[1].StartVertex].LongValue;
                                        indices.DataArray[3 * (currentIndex + triIndex) + 2] = polyVertexToSSVertexMap[polyEdges[2].StartVertex].LongValue;
                                        var cpfId = ssFace.ControlMeshParent.UniqueId;
                                        meshMapper.AddMapping(cpfId, currentIndex + triIndex);

                                        for (int p = 0; p < 3; p++)
                                        {
                                            var v1 = polyVertexToSSVertexMap[polyEdges[p].StartVertex];
                                            var v2 = polyVertexToSSVertexMap[polyEdges[p].EndVertex];

                                            v1.IsConnectedToVertex(v2, out pEdge1, out pEdge2);
                                            if (pEdge1 != null)
                                            {
                                                var id = pEdge1.ControlMeshParent.UniqueId;
                                            }
                                            
                                        }
                                    }
                                    // Advances by the number of triangles written.
                                    currentIndex += triangles.Size;
                                }
                            }

                        }
                    }
                }
            }

            // Closing offset, so material i's triangles span from entry i to entry i+1.
            faceColorIndices.Add(currentIndex * 3);


            // Compacts the mapper once all mappings are added.
            meshMapper.CompactMappping();
            var totalTriangles2 = currentIndex;
            // Trims the index array to the triangles actually written, dropping unused capacity.
            indices.SetSize(totalTriangles2 * 3);

            // The normals array fills the colour slot unless curvature or distance colours were
            // computed.
            var colorsToUse = normals;
            IwTArray<IwVector3f> medialFacationArrayToUse = null; // we don't have medical axis for surface, so we'll just set to null
            if (ShaderDisplay == ShaderDisplayStyle.Curvature || ShaderDisplay == ShaderDisplayStyle.Distance)
            {
                colorsToUse = vertexCurvatureColors.GetIwVector3fArray();
            }
            // Combines materials, per-material ranges, indices, points and the chosen per-vertex
            // array into one cache mesh that carries the face mapper.
            var shadedMesh = new ShadedGraphicsCacheMesh((MaterialInstances.GetChildren<IwMaterialInstance>()), faceColorIndices, indices, points, colorsToUse, medialFacationArrayToUse, ObjectColor, GraphicsCacheObjType.Faces, true)
            {
                Mapper = meshMapper,
                
                
            };
            // The first subset gets the object's front-face and back-face colours.
            shadedMesh.Mesh.Subsets[0].Color = new ColorVector4f(ObjectColor.RF, ObjectColor.GF, ObjectColor.BF, ObjectColor.AF);
            shadedMesh.Mesh.Subsets[0].ColorBack = new ColorVector4f(ObjectColorBackFaces.RF, ObjectColorBackFaces.GF, ObjectColorBackFaces.BF, ObjectColorBackFaces.AF);

            return shadedMesh;

        }

        /// <summary>
        /// Rebuilds this object's display meshes from the subdivided brep. When faceSubset is null,
        /// the whole control mesh is used; otherwise only the given faces are rebuilt.
        /// </summary>
        public void CreateMesh(MeshTypes hMeshToCreate, IwSSBrep pMeshData, IwPolyBrep polyBrep, IwTArray<IwPolyFace> faceSubset = null)
        {
            IwTArray<IwPolyFace> polyFaces = null;
            if (faceSubset == null)
            {
                // Without a subset, every control face is passed to the shaded builder.
                polyFaces = polyBrep.GetPolyFaces();
            }
            else
            {
                polyFaces = faceSubset;
            }

            IwTArray<IwSSFace> pSSFaces = null;

            var CurrentSymDesc = SubDExec.GetSymmetryDescription();
            if (faceSubset == null)
            {
                // Normals are computed for the whole brep, taking symmetry into account; pSSFaces
                // stays null.
                pMeshData.CalculateVertexNormals(true, CurrentSymDesc);
            }
            else
            {
                // With a subset, only the subdivided faces derived from those control faces get
                // new normals, and the same list goes to the screen-space builder.
                var faceSet = faceSubset.CreateHashSet();
                pSSFaces = pMeshData.GetPartialSSFaces(faceSet);
                pMeshData.CalculateVertexNormals(true, CurrentSymDesc, pSSFaces);
            }
            // Must follow the normal calculation, because the shaded builder copies the brep's
            // vertex normals.
            ShadedGraphicsCacheMesh shadedMesh = CreateShadedFaceGCMForSSBrep(hMeshToCreate, pMeshData, polyFaces);
            CreateScreenSpaceGCMForSSBrep(hMeshToCreate, pMeshData, pSSFaces, out ScreenSpacePointGCM graphicsScreenSpaceVerticesMesh, out ScreenSpaceEdgeGCM graphicsScreenSpaceEdgesMesh);

            // Create cross sections if section planes are active
            ScreenSpaceEdgeGCM graphicsScreenSpaceCrossSectionOuterLoopEdgesMesh = null;
            ShadedGraphicsCacheMesh shadedFaceCrossSectionMesh = null;
            // Cross-section meshes are built from the shaded, edge and vertex meshes, so they are
            // created only after those exist.
            if (Global.OpenContext.GraphicObjContainer.SectioningActive)
            {
                graphicsScreenSpaceCrossSectionOuterLoopEdgesMesh = GraphicObjContainer.CreateCrossSectionMesh(shadedMesh, graphicsScreenSpaceEdgesMesh, graphicsScreenSpaceVerticesMesh, true, out shadedFaceCrossSectionMesh, this);
            }
            // Stores all the meshes under the requested mesh type; cross-section entries stay null
            // when sectioning is off.
            AssignMeshCollection(hMeshToCreate, shadedMesh, graphicsScreenSpaceEdgesMesh, graphicsScreenSpaceVerticesMesh, graphicsScreenSpaceCrossSectionOuterLoopEdgesMesh, shadedFaceCrossSectionMesh);
            return;

        }

        /// <summary>
        /// Builds the line mesh of control-mesh edges: edges of visible faces first, then wire
        /// edges. Each segment is mapped to the graphic ID of its edge.
        /// </summary>
        public ScreenSpaceEdgeGCM CreateScreenEdgeGCM(MeshTypes hMeshToCreate, IwPolyBrep pMeshData, IwTArray<IwPolyFace> faceSubset = null)
        {
            IwTArray<IwPolyFace> visibleFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> pEdges = new IwTArray<IwPolyEdge>();

            // When set, no segments are added and the mesh is returned without GenerateMesh.
            bool hideEdges = this.HideEdges;
            IwTArray<IwPolyFace> polyFaces = null;
            if (faceSubset == null)
            {
                polyFaces = pMeshData.GetPolyFaces();
            }
            else
            {
                polyFaces = faceSubset;
            }

            {

                // Only visible faces contribute face edges.
                foreach (var p in polyFaces)
                {
                    if (p.IsVisible)
                    {
                        visibleFaces.Add(p);
                    }
                }
            }

            // New edge mesh in the platform's standard edge colour.
            ScreenSpaceEdgeGCM edgesMesh = ScreenSpaceEdgeGCM.CreateInFactory(Global.PlatformSettings.EdgeStandardColor, GraphicsCacheObjType.Edges, false);
            edgesMesh.DrawOverReferenceGeom = DrawOverReferenceMesh;

            // Shared by both passes, so an edge and its radial twin are emitted at most once
            // overall.
            HashSet<IwPolyEdge> pAccountedForEdges = new HashSet<IwPolyEdge>();
            int edgecount = 0;

            int nFaces = visibleFaces.Size;

            var vFaces = visibleFaces.DataArray;
            for (int i = 0; i < nFaces; ++i)
            {
                IwPolyFace p = vFaces[i];
                if (p.IsVisible)
                {
                    // Clears the reused list before it is refilled with this face's edges.
                    pEdges.ReSet();
                    p.GetPolyEdges(pEdges);
                    int nMaxEdges = pEdges.Size;

                    IwPolyEdge[] peArray = pEdges.DataArray;
                    int nLoops = p.GetNumberOfLoops();
                    //If we're not supposed to hide edges, do the following

                    if (!hideEdges)
                    {
                        for (int j = 0; j < nMaxEdges; ++j)
                        {
                            IwPolyEdge pe = peArray[j];
                            // Both the edge and its twin are marked, so the neighbouring face
                            // skips their shared edge.
                            if (pe.IsVisible && !pAccountedForEdges.Contains(pe))
                            {
                                pAccountedForEdges.Add(pe);
                                IwPolyEdge peTwin = pe.Radial;
                                if (peTwin != null)
                                {
                                    pAccountedForEdges.Add(peTwin);
                                    // When the twin has the lower ID and a face, the twin is drawn
                                    // instead, so a shared edge's segment and ID do not depend on
                                    // which face reached it first.
                                    if (peTwin.UniqueId < pe.UniqueId && peTwin.PolyFace != null)
                                    {

                                        pe = peTwin;

                                    }
                                }
                                // Each segment adds two vertices with aux value 1 each; edgecount
                                // is the segment's index in the mapper.
                                edgesMesh.Mesh.VBMesh.Vertices.Add(pe.StartPoint);
                                edgesMesh.Mesh.VBMesh.Vertices.Add(pe.EndPoint);
                                edgesMesh.Mesh.VBMesh.AuxData1f.Add(1f);
                                edgesMesh.Mesh.VBMesh.AuxData1f.Add(1f);
                                edgesMesh.Mapper.AddMapping(pMeshData.EdgeIdMapper.GetGraphicID(pe.UniqueId), edgecount++);
                            }
                        }
                    }
                }
            }

            // overlay display - mesh edges
            if (!hideEdges)
            {
                // Second pass over the brep's wire edges, reusing the edge list.
                pMeshData.GetWirePolyEdges(pEdges);
                foreach (var e in pEdges)
                {
                    if (e.IsVisible)
                    {
                        {
                            bool temporaryEdge = false;
                            IwPolyEdge pTwinEdge = e.Radial;

                            bool wasFlipped = false;
                            // A wire edge whose twin lies on a face is reported under the twin's
                            // ID and is skipped when that face is hidden.
                            if (e.IsWire() && pTwinEdge != null && pTwinEdge.PolyFace != null)
                            {
                                wasFlipped = true;
                                if (!pTwinEdge.PolyFace.IsVisible)
                                {
                                    continue;
                                }
                            }

                            // Edges already drawn in the face pass are not drawn again.
                            if (!temporaryEdge && pAccountedForEdges.Contains(e))
                            {
                                continue;
                            }
                            pAccountedForEdges.Add(e);
                            if (pTwinEdge != null)
                            {
                                pAccountedForEdges.Add(pTwinEdge);
                            }


                            if (temporaryEdge)
                            {
                                edgesMesh.Mesh.VBMesh.Vertices.Add(e.Evaluate(0.3));
                                edgesMesh.Mesh.VBMesh.Vertices.Add(e.Evaluate(0.7));
                                edgesMesh.Mesh.VBMesh.AuxData1f.Add(2f);
                                edgesMesh.Mesh.VBMesh.AuxData1f.Add(2f);
                            }
                            else
                            {
                                if (e.Radial == null)
                                {
                                    // A wire edge with no twin is deleted from the poly brep and
                                    // produces no segment.
                                    pMeshData.DeleteWireEdge(e);
                                    continue;
                                }

                                edgesMesh.Mesh.VBMesh.Vertices.Add(e.StartPoint);
                                edgesMesh.Mesh.VBMesh.Vertices.Add(e.EndPoint);
                                edgesMesh.Mesh.VBMesh.AuxData1f.Add(1f);
                                edgesMesh.Mesh.VBMesh.AuxData1f.Add(1f);
                            }

                            int uniqueEdgeId = e.UniqueId;
                            // Flipped edges are mapped by the twin's ID, matching the ID the face
                            // pass would use.
                            if (wasFlipped)
                            {
                                uniqueEdgeId = pTwinEdge.UniqueId;
                            }


                            edgesMesh.Mapper.AddMapping(pMeshData.EdgeIdMapper.GetGraphicID(uniqueEdgeId), edgecount++);
                        }
                    }
                }

            }
            // The geometry is generated only when edges are shown; otherwise the mesh is returned
            // with no segments.
            if (!hideEdges)
            {
                edgesMesh.GenerateMesh();
            }
            return edgesMesh;

        }

    }
}
