/*
 * Wraps slots of one static mesh registry, UserMeshes, behind per-object handles so callers can
 * build, style and queue indexed meshes for OpenGL drawing. Each constructor asks GetNewMeshHandle
 * for a slot index and caches the DrawableInstance found there; the most recently freed index from
 * openMeshHandles is reused before the list grows. Nearly every instance method looks up
 * UserMeshes.m_meshes[Handle] and forwards to that instance or to its m_owningMesh. Draw queues
 * the instance into the shared draw list, and the static EndRender then draws what is queued.
 * Disposing removes the slot at once and returns its index for reuse, while RemoveMesh can instead
 * defer freeing to the draw pass.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

namespace Teltazo.OpenGL
{
    #region  IndexedOpenGLMesh
    public class IndexedOpenGLMesh : IDisposable
    {
        /// <summary>
        /// Static count of constructed wrappers. Each constructor increments it and copies the new
        /// value into id, so the first wrapper gets id 1.
        /// </summary>
        public static int counter = 0;
        /// <summary>
        /// Both constructors overwrite this from counter, so -1 is only the field default and never
        /// survives construction.
        /// </summary>
        public int id = -1;
        /// <summary>
        /// Index into UserMeshes.m_meshes. After this wrapper is disposed, the same index may be
        /// handed to a newly created mesh.
        /// </summary>
        public int Handle;
        /// <summary>
        /// Cached slot contents from construction. ReleaseMesh treats a non-null value as the sign
        /// that the slot still needs removing.
        /// </summary>
        public DrawableInstance MyMesh;
        /// <summary>
        /// Stack of indices emptied by immediate removal. GetNewMeshHandle takes from the end, so
        /// the last freed index is reused first; freeing 3 and then 7 makes the next two
        /// allocations get 7, then 3.
        /// </summary>
        public static IwTArray<int> openMeshHandles = new IwTArray<int>();
        /// <summary>
        /// Counts only immediate removals; the deferred path in RemoveMesh leaves it unchanged.
        /// </summary>
        public static int numRemoved = 0;

        #region DrawableMeshes
        /// <summary>
        /// Shared registry holding all mesh slots and the draw list. It is also the object locked
        /// by GetNewMeshHandle and RemoveMesh while slots change.
        /// </summary>
        public static DrawableMeshes UserMeshes = new DrawableMeshes();
        #endregion

        #region Mesh Static Functions
        /// <summary>
        /// Draws everything queued in UserMeshes, so it goes after the Draw calls that queue
        /// meshes.
        /// </summary>
        public static void EndRender()
        {
            UserMeshes.Draw();
        }
        #endregion
        #region IndexedOpenGLMesh Constructor (Mesh Constructor - Super)
        /// <summary>
        /// Allocates a slot and passes the factory the DrawableInstance stored at referenceMesh's
        /// Handle, not the wrapper itself. referenceMesh must not be null, because its Handle is
        /// read first. Unlike the other constructor, MyMesh is set from the new slot without a size
        /// check.
        /// </summary>
        public IndexedOpenGLMesh(MeshPrimitiveType meshType, IndexedOpenGLMesh referenceMesh, [MarshalAs(UnmanagedType.U1)] bool isGizmo)
        {
            DrawableInstance theReferenceMesh = UserMeshes.m_meshes[referenceMesh.Handle];
            int meshHandle = GetNewMeshHandle(meshType, theReferenceMesh, isGizmo);
            Handle = meshHandle;
            DrawableInstance theMesh = UserMeshes.m_meshes[meshHandle];
            MyMesh = theMesh;
            counter++;
            id = counter;
        }
        #endregion

        #region IndexedOpenGLMesh Constructor (Mesh Constructor - Super)
        /// <summary>
        /// Allocates a slot with no reference mesh.
        /// </summary>
        public IndexedOpenGLMesh(MeshPrimitiveType meshType, [MarshalAs(UnmanagedType.U1)] bool isGizmo)
        {
            Handle = GetNewMeshHandle(meshType, null, isGizmo);
            // The registry can only be empty here when the factory returned null for the very
            // first mesh. In that case MyMesh stays null, and disposing this wrapper removes
            // nothing.
            if (UserMeshes.m_meshes.Size > 0)
            {
                MyMesh = UserMeshes.m_meshes[Handle];
            }

            counter++;
            id = counter;
        }
        #endregion

        #region IndexedOpenGLMesh Destructor
        /// <summary>
        /// Runs at most one removal per wrapper: MyMesh is cleared afterwards, so a second Dispose
        /// skips RemoveMesh. The removal is immediate, so the slot is disposed and nulled, and its
        /// index is queued for reuse.
        /// </summary>
        private void ReleaseMesh()
        {
            if (MyMesh != null)
            {
                RemoveMesh(Handle, false);
            }
            MyMesh = null;
        }
        #endregion
     
        #region GetNumberActiveMeshes()
        /// <summary>
        /// Counts non-null slots, so indices freed immediately drop out while slots queued for
        /// deferred freeing still count. For example, slots [A, null, B] give 2. The list is read
        /// without taking the UserMeshes lock.
        /// </summary>
        public static int GetNumberActiveMeshes()
        {
            int count = 0;
            int i;
            for (i = 0; i < UserMeshes.m_meshes.Size; i++)
            {
                if (UserMeshes.m_meshes[i] != null)
                {
                    count++;
                }
            }
            return count;
        }
        #endregion

        #region MESH COMMANDS
        #region Draw()
        
        /// <summary>
        /// Queues this mesh for EndRender. AddUnique keeps repeated calls before EndRender from
        /// queuing it twice.
        /// </summary>
        public void Draw()
        {
            DrawableInstance theMesh = UserMeshes.m_meshes[Handle];
            UserMeshes.m_allDrawList.AddUnique((theMesh));

            // Handle wireframe overlays
            if (theMesh.m_drawWireOverlay && theMesh.m_wireframeOverlay == null)
            {
                // Built only once, on the first Draw after the overlay flag is set. An edge
                // instance is created on the same owning mesh, filled with the overlay indices and
                // subsets, flagged as having changed indices, and stored in m_wireframeOverlay so
                // later calls skip this block.
                DrawableInstance wireMesh = theMesh.m_owningMesh.AddDrawableInstance(MeshPrimitiveType.MeshEdge);
                theMesh.GetWireframeOverlayIndices(wireMesh.m_indicesAr);
                theMesh.GetWireframeOverlaySubsets(wireMesh.m_subsets);
                wireMesh.m_indicesModified = true;
                theMesh.m_wireframeOverlay = wireMesh;
            }
        }
        #endregion

        /// <summary>
        /// Acts on the whole owning mesh rather than just this instance; the wireframe overlay
        /// instance made in Draw was also created on that object.
        /// </summary>
        public void Reset()
        {
            UserMeshes.m_meshes[Handle].m_owningMesh.Clear();
        }

        public void ClearInstanceMatrices()
        {
            // Unlike the other forwarding methods, this one skips a slot that immediate removal
            // has already set to null.
            DrawableInstance tempHandle = (UserMeshes.m_meshes[Handle]);
            if (tempHandle != null)
            {
                tempHandle.ClearInstanceMatrices();
            }
        }

        public void SetDrawWireframeOverlay( [MarshalAs(UnmanagedType.U1)] bool enableOverlay )
        {
            // Only sets the flag. The overlay is built by the next Draw, and clearing the flag
            // later leaves an already built overlay in place.
            UserMeshes.m_meshes[Handle].m_drawWireOverlay = enableOverlay;
        }

        public void SetZBuffering( [MarshalAs(UnmanagedType.U1)] bool enableZBuffer )
        {
            // Stores the inverse of the argument: true gives 0, so m_noZBuffer becomes false;
            // false gives 1, so m_noZBuffer becomes true.
            Int32 tempBool = (enableZBuffer) ? (0) : (1);
            UserMeshes.m_meshes[Handle].m_noZBuffer = (tempBool == 1);
        }

        public void SetCCWCulling( [MarshalAs(UnmanagedType.U1)] bool doCCWCulling )
        {
            // Only the counter-clockwise flag is set here. The clockwise flag is a separate field
            // set by SetCWCulling, so both can be on at once.
            UserMeshes.m_meshes[Handle].m_ccwCull = doCCWCulling;
        }

        public void SetCWCulling( [MarshalAs(UnmanagedType.U1)] bool doCWCulling )
        {
            UserMeshes.m_meshes[Handle].m_cwCull = doCWCulling;
        }

        public void DrawEdgesAsCylinders([MarshalAs(UnmanagedType.U1)] bool shouldEnable)
        {
            // The edge and point display modes and cylinder sizing below are stored on
            // m_owningMesh rather than on this instance.
            UserMeshes.m_meshes[Handle].m_owningMesh.DrawEdgesAsCylinders(shouldEnable);
        }

        public void DrawEdgesAsArrows([MarshalAs(UnmanagedType.U1)] bool shouldEnable, [MarshalAs(UnmanagedType.U1)] bool pointOnBothEnds)
        {
            UserMeshes.m_meshes[Handle].m_owningMesh.DrawEdgesAsArrows(shouldEnable, pointOnBothEnds);
        }

        public void DrawPointsAsSpheres([MarshalAs(UnmanagedType.U1)] bool shouldEnable)
        {
            UserMeshes.m_meshes[Handle].m_owningMesh.DrawPointsAsSpheres(shouldEnable);
        }

        public void SetCylinderRadius( double radius )
        {
            UserMeshes.m_meshes[Handle].m_owningMesh.SetCylinderRadius(radius);
        }

        public void SetCylinderScaleFactor( double scale )
        {
            UserMeshes.m_meshes[Handle].m_owningMesh.SetCylinderScaleFactor(scale);
        }

        /// <summary>
        /// Override vertex attribute color for entire mesh;
        /// </summary>
        public void OverrideColor( int attribute, [MarshalAs(UnmanagedType.U1)] bool shouldOverride)
        {
            UserMeshes.m_meshes[Handle].OverrideColor(attribute,shouldOverride );
        }

        public void SetVertexColor(int vertexID, ValueType color)
        {
            // color is passed through still boxed as a ValueType.
            UserMeshes.m_meshes[Handle].m_owningMesh.SetVertexColor(vertexID, color);
        }

        // Scale the vertex size by the passed in float
        public void SetVertexWeight(int vertexID, float weight)
        {
            UserMeshes.m_meshes[Handle].m_owningMesh.SetVertexWeight(vertexID, weight);
        }

        #endregion

        #region Indexed Mesh COMMANDS
        public void SetIndexSize( int primitiveType, int size )
        {
            UserMeshes.m_meshes[Handle].SetIndexSize(size);
        }

        public void AddIndices( int attribute, IwTArray<int> indices)
        {
            // attribute is the subset key, the same one used by SetMaterial and
            // SetMaterialVisibility.
            UserMeshes.m_meshes[Handle].AddIndices(attribute, indices);
        }

        public void GetIndices(IwTArray<int> indices)
        {
            UserMeshes.m_meshes[Handle].GetIndices(indices);
       }

        /// <summary>
        /// Apply a builtin material to a subset
        /// </summary>
        public void SetMaterial( int attribute, BuiltInEffects builtInMaterial )
        {
            UserMeshes.m_meshes[Handle].SetMaterial(attribute, builtInMaterial);
       }


        #region setMaterial(3)
        public void SetMaterial(int attribute, ValueType color, int textureID)
        {
            // The cast unboxes, so color must hold exactly an IwVector3f. Any other boxed type
            // throws InvalidCastException, and null throws NullReferenceException.
            UserMeshes.m_meshes[Handle].SetMaterial( attribute, (IwVector3f)color, textureID );
        }

        #endregion

        /// <summary>
        /// Apply a built in material to the entire mesh.
        /// </summary>
        /// <param name="builtInMaterial">IwMesh.MeshServices.BuiltInEffects enum</param>
        public void SetAllToMaterial( BuiltInEffects builtInMaterial )
        {
            UserMeshes.m_meshes[Handle].SetAllToMaterial(builtInMaterial);
        }

        /// <summary>
        /// Only draw this mesh for reference, such as mesh edges
        /// </summary>
        public void DrawAsGizmo([MarshalAs(UnmanagedType.U1)] bool shouldEnable)
        {
            UserMeshes.m_meshes[Handle].m_drawAsGizmo = shouldEnable;
        }

        public void DrawOverReferenceGeom([MarshalAs(UnmanagedType.U1)] bool shouldEnable)
        {
            UserMeshes.m_meshes[Handle].m_drawOverReferenceGeom = shouldEnable;
        }

        /// <summary>
        /// Sets the mesh to offset its depth a certain amount back in the depth buffer
        /// </summary>
        /// <param name="offset"> the amount to draw the mesh back in the depth buffer, 0 is default</param>
        public void SetBackwardOffset(double offset)
        {
            // The offset is stored as given, with no range check here.
            UserMeshes.m_meshes[Handle].m_BackwardOffset = offset;
        }

        /// <summary>
        /// clears the backwards offset for the mesh
        /// </summary>
        public void ResetBackwardOffset()
        {
            // Clearing writes -1, not 0, into m_BackwardOffset.
            UserMeshes.m_meshes[Handle].m_BackwardOffset = -1;
        }

        /// <summary>
        /// Draws this mesh at the very end, after all other meshes are through.  This is useful for 
        /// drawing semi-transparent material which blends blackground colors.
        /// </summary>
        /// <param name="drawLast"></param>
        public void SetDrawLast([MarshalAs(UnmanagedType.U1)] bool drawLast)
        {
            UserMeshes.m_meshes[Handle].m_drawLast = drawLast;
        }

        /// <summary>
        /// Makes the entire mesh a certain level of transparent
        /// </summary>
        public void SetTransparency(double alpha)
        {
            // alpha is stored without clamping.
            UserMeshes.m_meshes[Handle].m_transparencyAlpha = alpha;
        }

        /// <summary>
        /// Draws back edges as semi-transparency and no hidden lines for x-ray faces
        /// </summary>
        public void DrawBackEdges([MarshalAs(UnmanagedType.U1)] bool shouldEnable)
        {
            UserMeshes.m_meshes[Handle].m_drawBackEdges = shouldEnable;
        }

        /// <summary>
        /// Set visibility for a specific subset.. this allows hiding certain subsets of a mesh
        /// </summary>
        public void SetMaterialVisibility(int attribute, [MarshalAs(UnmanagedType.U1)] bool visible)
        {
            UserMeshes.m_meshes[Handle].SetMaterialVisibility(attribute, visible);
        }
        #endregion
        
        #region IndexedMesh Geometry INSERTION Commands
        public void SetVertices( IwTArray<IwVector3f> points)
        {
            // An empty points array is ignored, so a call with no data leaves the existing
            // geometry alone. The insertion methods below use the same guard; they check only
            // points, and pass normals, colors and UVs through as given.
            if( points.Size > 0 )
            {
                UserMeshes.m_meshes[Handle].m_owningMesh.SetVertices(points);
            }
        }

        public void AddEdges(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals)
        {
            if( points.Size > 0 )
            {
                UserMeshes.m_meshes[Handle].m_owningMesh.AddEdges(points, normals);
            }
        }

        public void AddEdges(IwTArray<IwVector3f> points)
        {
            if (points.Size > 0)
            {
                UserMeshes.m_meshes[Handle].m_owningMesh.AddEdges(points);
            }
        }

        public void AddTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals)
        {
            if (points.Size > 0)
            {

                UserMeshes.m_meshes[Handle].m_owningMesh.AddTriangles(points, normals);
            }
        }

        public void AddTriangles(IwTArray<IwVector3f> points)
        {
            if (points.Size > 0)
            {

                UserMeshes.m_meshes[Handle].m_owningMesh.AddTriangles(points);
            }
        }

        public void AddUVTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector2f> uvPoints)
        {
            if (points.Size > 0)
            {
                UserMeshes.m_meshes[Handle].m_owningMesh.AddUVTriangles(points, normals, uvPoints);
            }
        }

        public void AddColoredTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> colors)
        {
            if (points.Size > 0)
            {
                UserMeshes.m_meshes[Handle].m_owningMesh.AddColoredTriangles(points, colors);
            }
        }
        #endregion

        #region CONVERTED 2012 COMMANDS and FUNCTIONS
        
        #region ResetIndices()
        /// <summary>
        /// Remove all the indices from a mesh.. good for temp meshes
        /// </summary>
        public void ResetIndices()
        {
            UserMeshes.m_meshes[Handle].ResetIndices();
        }

        #endregion

        
        //**********************************COMMAND - GetVertexCount***********************************************************
        public Int32 GetVertexCount()
        {
            return UserMeshes.m_meshes[Handle].m_owningMesh.GetVertexCount();
        }

        //**********************************COMMAND - GetEdgeCount***********************************************************
        public Int32 GetEdgeCount( [MarshalAs(UnmanagedType.U1)] bool divideByVerticesPerEdge )
        {   // this function will return exactly what the command is called, "GetEdgeCount". If the optional
            // argument divideByVerticesPerEdge is set to true it will return the number of edges instead of the 
            // number of vertices defining the edges(i.e. edgeCount = VertexCount / 2).

            return UserMeshes.m_meshes[Handle].m_owningMesh.GetEdgeCount(divideByVerticesPerEdge);
        }
        //********************************************************************************************************************


        //**********************************COMMAND - GetFaceCount***********************************************************
        public Int32 GetFaceCount([MarshalAs(UnmanagedType.U1)] bool divideByVerticesPerFace)
        {   // this function will return exactly what the command is called, "GetFaceCount". If the optional
            // argument divideByVerticesPerFace is set to true it will return the number of faces instead of the 
            // number of vertices defining the faces(i.e. faceCount = VertexCount / 3).

            return UserMeshes.m_meshes[Handle].m_owningMesh.GetFaceCount(divideByVerticesPerFace);
        }

        //**********************************COMMAND - GetIndicesCount***********************************************************
        public Int32 GetIndicesCount()
        {
            // Index count comes from this instance, while the vertex, edge and face counts come
            // from the owning mesh.
            return UserMeshes.m_meshes[Handle].GetIndicesCount();
        }
        #region CopyVerticesIntoFrom()
        /// <summary>
        /// Copy vertices into this mesh from another mesh, only if vertice counts are the same
        /// @param[in]  srcHandle     source mesh to copy vertices from
        /// @param[in]  flushBuffer   force flush of VBO so new vertices are pushed to VRAM
        /// </summary>
        public void CopyVerticesIntoFrom(int srcHandle, [MarshalAs(UnmanagedType.U1)] bool flushBuffer)
        {
            // srcHandle is a raw registry index, not a wrapper. Both slots are read without
            // locking, and an emptied source slot is passed on as null.
            UserMeshes.m_meshes[Handle].CopyVerticesIntoFrom(UserMeshes.m_meshes[srcHandle], flushBuffer);
        }
        #endregion


        //**********************************COMMAND - SetVertexSize***********************************************************
        public void SetVertexSize(int attribute, float size)
        {
            // Size and width settings keyed by attribute go to this instance, not to the owning
            // mesh.
            UserMeshes.m_meshes[Handle].SetVertexSize(attribute, size);
        }

        //**********************************COMMAND - ScaleVertexSize***********************************************************
        public void ScaleVertexSize(int attribute, float scaleBy)
        {
            UserMeshes.m_meshes[Handle].ScaleVertexSize(attribute, scaleBy);
        }

        //**********************************COMMAND - ScaleEdgeWidth***********************************************************
        public void ScaleEdgeWidth(int attribute, float scaleBy)
        {
            UserMeshes.m_meshes[Handle].ScaleEdgeWidth(attribute, scaleBy);
        }

        //**********************************COMMAND - SetEdgeWidth***********************************************************
        public void SetEdgeWidth(int attribute, float width)
        {
            UserMeshes.m_meshes[Handle].SetEdgeWidth(attribute, width);
        }
        
        //**********************************FUNCTION - GetVertexPosition***********************************************************
        public IwVector3f GetVertexPosition(int vertexID)
        {
            return UserMeshes.m_meshes[Handle].m_owningMesh.GetVertexPosition(vertexID);
        }

        public IwTArray<IwVector3f> GetVertices()
        {
            return UserMeshes.m_meshes[Handle].m_owningMesh.GetVertices();
        }
        
        //**********************************FUNCTION - GetVertexNormal***********************************************************
        public IwVector3f GetVertexNormal(Int32 vertexID)
        {
            return UserMeshes.m_meshes[Handle].m_owningMesh.GetVertexNormal(vertexID);
        }

        //******************************FUNCTION - GetNumberOfVertexNormals******************************
        public Int32 GetNumberOfVertexNormals()
        {
            return UserMeshes.m_meshes[Handle].m_owningMesh.GetNumberOfVertexNormals();
        }
        
        //**********************************FUNCTION - GetVertexNormals***********************************************************
        public IwTArray<IwVector3f> GetVertexNormals()
        {
            return UserMeshes.m_meshes[Handle].m_owningMesh.GetVertexNormals();
        }
        
        //**********************************FUNCTION - GetVerticesAndNormals***********************************************************
        public IwTArray<IwVector3f> GetVerticesAndNormals()
        {
            return UserMeshes.m_meshes[Handle].m_owningMesh.GetVerticesAndNormals();
        }
        //**********************************FUNCTION - GetVertexAndNormalsOfTriangle***********************************************************
        public IwTArray<IwVector3f> GetVerticesAndNormalsOfTriangle( Int32 faceID )
        {
            return UserMeshes.m_meshes[Handle].m_owningMesh.GetVerticesAndNormalsOfTriangle(faceID);
        }
        #endregion





        #region New Mesh FACTORY
        /// <summary>
        /// Reserves a registry slot under the UserMeshes lock and returns its index. Although it is
        /// an instance method, it touches only static state.
        /// </summary>
        public int GetNewMeshHandle(MeshPrimitiveType meshType, DrawableInstance referenceMesh, [MarshalAs(UnmanagedType.U1)] bool isGizmo)
        {
            int handle;
            
            try
            {
                Monitor.Enter( UserMeshes );

                // look through the recently defunct meshes
                if (openMeshHandles.Size > 0)
                {
                    // In the reuse branch, CreateMesh runs before RemoveLast, so if it throws, the
                    // index stays in the open list for the next attempt.
                    handle = openMeshHandles.LastElement;
                    UserMeshes.m_meshes[handle] = MeshFactory.Instance().CreateMesh(meshType, handle, referenceMesh, isGizmo);
                    openMeshHandles.RemoveLast();
                    // Writing the slot's handle field lets the deferred path in RemoveMesh find
                    // this entry in the draw list by handle.
                    UserMeshes.m_meshes[handle].handle = handle;
                }

                // we need to add a new mesh to the meshes list
                else
                {
                    // In the append branch, the new index is the current size: with 4 slots the
                    // handle is 4. When CreateMesh returns null, nothing is appended but that
                    // index is still returned.
                    handle = UserMeshes.m_meshes.Size;
                    DrawableInstance newMesh = MeshFactory.Instance().CreateMesh(meshType, handle, referenceMesh, isGizmo);
                    if (newMesh != null)
                    {
                        UserMeshes.m_meshes.Add(newMesh);
                        UserMeshes.m_meshes[handle].handle = handle;
                    }
                }
            }
            finally
            {
                Monitor.Exit( UserMeshes );
            }

            return handle;
        }
        /// <summary>
        /// Frees a slot either now or after drawing. Both paths hold the UserMeshes lock for the
        /// whole change.
        /// </summary>
        public static void RemoveMesh(Int32 handle, [MarshalAs(UnmanagedType.U1)] bool waitForDraw)
        {
            Int32 i;
            try
            {
                Monitor.Enter(UserMeshes);
                if (waitForDraw)
                {
                    // set the mesh to free to be deallocated, this prevents conflict with deleting mesh while drawing
                    // and if this freed mesh is referenced by a mesh that currently uses it to draw, it will be reset
                    // before its deallocated in drawAll().
                    UserMeshes.m_freeMeshes.Add(handle);
                    DrawableInstance theMesh = UserMeshes.m_meshes[handle];
                    int drawIndex = -1;
                    // Removes only the first draw-list entry whose handle matches. Here the slot
                    // itself and openMeshHandles are left untouched.
                    for (i = 0; i < UserMeshes.m_allDrawList.Size; i++)
                    {
                        if (UserMeshes.m_allDrawList[i].handle == handle)
                        {
                            drawIndex = i;
                            break;
                        }
                    }

                    if (drawIndex > -1)
                    {
                        UserMeshes.m_allDrawList.RemoveAt(drawIndex);
                    }
                }
                else
                {
                    // Out-of-range or already-emptied handles fall through with no effect, so
                    // removing the same handle twice never pushes it onto openMeshHandles twice.
                    if (handle < UserMeshes.m_meshes.Size && UserMeshes.m_meshes[handle] != null && UserMeshes.m_meshes[handle] != null)
                    {
                        DrawableInstance tempMesh = UserMeshes.m_meshes[handle];
                        // Walks backwards so that RemoveAt does not shift entries still to be
                        // checked. Every entry that is this instance is removed, matched by
                        // reference rather than by handle.
                        for (i = UserMeshes.m_allDrawList.Size - 1; i >= 0; i--)
                        {
                            if (UserMeshes.m_allDrawList[i] == tempMesh)
                            {
                                UserMeshes.m_allDrawList.RemoveAt(i);
                            }
                        }
                        if( tempMesh != null )
                        {
                            ((IDisposable)tempMesh).Dispose();
                        }
                        // Nulling the slot instead of shrinking the list keeps the indices of
                        // later meshes stable; this index comes back through openMeshHandles.
                        UserMeshes.m_meshes[handle] = null;

                        // reclaim handle
                        openMeshHandles.Add(handle);

                        numRemoved++;
                    }
                }
            }
            finally
            {
                Monitor.Exit(UserMeshes);
            }
        }
        #endregion

        #region Dispose Management

        /// <summary>
        /// Only the true path does any work: it runs ReleaseMesh, which removes the slot
        /// immediately.
        /// </summary>
        protected virtual void Dispose( [MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            #region body
            if( A_0 )
            {
                ReleaseMesh();
            }

            return;
            #endregion
        }


        /// <summary>
        /// Repeated calls remove the slot only once, because ReleaseMesh clears MyMesh after the
        /// first removal.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
    #endregion
}
