/*
 * Gives each mesh object its own slot in one static registry of primitive lists, shared by all
 * meshes, and addresses that slot by an integer handle. The Add methods send points, edges,
 * triangles and triangle fans into either the temporary or the static arrays of that slot, chosen
 * by the temporary flag. Draw adds the handle to the shared visibility collection, and the static
 * EndRender asks the shared registry to draw. Disposing the mesh empties its slot and pushes the
 * handle onto a stack of free handles, which later meshes take first.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using static Teltazo.SolidsSharp.Core.Functions1;
using System.Drawing;
using System.Windows.Media.Media3D;
using Teltazo.SolidsSharp.Core.IwMeshComp;
using Teltazo.SolidsSharp.Geometry;

namespace Teltazo.OpenGL
{
    public class OpenGLMesh: IDisposable
    {
        /// <summary>
        /// The handle is taken at construction, so a new mesh may reuse the slot of the mesh
        /// disposed most recently.
        /// </summary>
        public OpenGLMesh()
        {
            Handle = GetNewMeshHandle();
        }

        /// <summary>
        /// Runs only through Dispose(true), so a mesh that is never disposed keeps its slot.
        /// </summary>
        private void Destroy()
        {
            RemovePrimitiveList(Handle);
        }

        public void Draw()
        {
            g_userPrimitives.m_visibility.Add(Handle);
        }
	

        /// <summary>
        /// The same flag, cast to MeshPrimitiveType, goes to both Reset and ClearStatic on the
        /// slot. The slot must still be live: after Dispose it is null and these calls would throw.
        /// </summary>
        public void Reset(int resetFlag)
        {
	        g_userPrimitives.m_meshes[Handle].Reset((MeshPrimitiveType)resetFlag);
	        g_userPrimitives.m_meshes[Handle].ClearStatic((MeshPrimitiveType)resetFlag);
        }

        /// <summary>
        /// Copies the 16 entries of the slot's 4x4 model-view matrix into the caller's array, which
        /// must hold at least 16 elements. If the slot is null the array is left unchanged.
        /// </summary>
        public void GetModelViewMatrix(double[] modelView)
        {
            PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
            if (primitiveList != null)
            {
                int i = 0;
                for (; i < 16; i++)
                {
                    modelView[i] = primitiveList.m_modelView[i];

                }
            }
        }


        /// <summary>
        /// Like Reset, this needs a live slot, because the slot is indexed with no null check.
        /// </summary>
        public void SetZBufferEnabled(bool zBufferEnabled)
        {
	        g_userPrimitives.m_meshes[Handle].m_zBufferEnabled = zBufferEnabled;
        }


        /// <summary>
        /// temporary chooses m_points over m_pointsStatic. A disposed slot is null, so the call
        /// does nothing.
        /// </summary>
        public void AddVertex(ValueType point, ValueType color, bool temporary)
        {
	        if (temporary) 
            {
		        PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
		        if (primitiveList != null) 
                {
			        AddToPrimitiveArrays(point, color, primitiveList.m_points);
		        }
	        }
	        else
	        {
		        PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
		        if (primitiveList != null)
		        {
			        AddToPrimitiveArrays(point,color,primitiveList.m_pointsStatic);
		        }
	        }
        }

        public void AddVertex(ValueType point, bool temporary)
        {
            if (temporary)
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if(primitiveList != null)
                {
	                AddToPrimitiveArrays(point, primitiveList.m_points);
                }
            }
            else
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(point, primitiveList.m_pointsStatic);
                }
            }
        }

        /// <summary>
        /// Each edge is added as two endpoints with one color, going to m_lines or m_linesStatic.
        /// </summary>
        public void AddEdge(ValueType point1, ValueType point2, ValueType color, bool temporary)
        {
            if (temporary)
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(point1, point2, color, primitiveList.m_lines);
                }
            }
            else
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(point1, point2, color, primitiveList.m_linesStatic);
                }
            }
        }

        public void AddEdge(ValueType point1, ValueType point2, bool temporary) 
        {
            if (temporary) 
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null) 
                {
                    
	                AddToPrimitiveArrays(point1, point2, primitiveList.m_lines);
                }
            }
            else
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null) 
                {
                    
	                AddToPrimitiveArrays(point1, point2, primitiveList.m_linesStatic);
                }
            }
        }

        /// <summary>
        /// The three arrays go to AddToPrimitiveArrays unchecked, so matching their lengths is up
        /// to the caller.
        /// </summary>
        public void AddTriangle(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> colors, bool temporary)
        {
            if (temporary)
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
                    
	                AddToPrimitiveArrays(points, normals, colors, primitiveList.m_triangles);
                }
            }
            else
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
		                AddToPrimitiveArrays(points, normals, colors, primitiveList.m_trianglesStatic);
                }
            }
        }

        public void AddTriangle(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, bool temporary)
        {
            if (temporary)
            {
                
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(points, normals, primitiveList.m_triangles);
                }
            }
            else
            {
                
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(points, normals, primitiveList.m_trianglesStatic);
                }
            }
        }

        /// <summary>
        /// Same routing as AddTriangle, but into the fan arrays. These are kept apart from plain
        /// triangles, so each group is stored as a separate fan.
        /// </summary>
        public void AddTriangleFan(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> colors, bool temporary)
        {
            if(temporary)
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(points, normals, colors, primitiveList.m_triangleFans);
                }
            }
            else
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(points, normals, colors, primitiveList.m_triangleFansStatic);
                }
            }
        }

        public void AddTriangleFan(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, bool temporary)
        {
            if (temporary)
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(points, normals, primitiveList.m_triangleFans);
                }
            }
            else
            {
                PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
                if (primitiveList != null)
                {
	                AddToPrimitiveArrays(points, normals, primitiveList.m_triangleFansStatic);
                }
            }
        }

        /// <summary>
        /// Adds the vertex counts of all eight arrays: fans, triangles, lines and points, each in a
        /// temporary and a static form. For example, 3 static triangle vertices plus 2 temporary
        /// line vertices give 5. A value of -1 means the slot is null.
        /// </summary>
        public int GetVertexCount()
        {
            PrimitiveLists primitiveList = g_userPrimitives.m_meshes[Handle];
            if (primitiveList != null)
            {
                int i = primitiveList.m_triangleFansStatic.m_vertices.Size + primitiveList.m_triangleFans.m_vertices.Size;
                int j = primitiveList.m_trianglesStatic.m_vertices.Size + i;
                int k = primitiveList.m_triangles.m_vertices.Size + j;
                int l = primitiveList.m_linesStatic.m_vertices.Size + k;
                int i1 = primitiveList.m_lines.m_vertices.Size + l;
                int j1 = primitiveList.m_pointsStatic.m_vertices.Size + i1;
                int k1 = primitiveList.m_points.m_vertices.Size + j1;
                return k1;
            }
            return -1;
        }


        /// <summary>
        /// Reuses the most recently freed handle when there is one and puts a fresh PrimitiveLists
        /// into its slot. Otherwise it appends a slot and returns the old Count. For example, with
        /// 3 slots and none free, it returns 3 and Count becomes 4. If handle 1 was freed last, it
        /// returns 1 instead.
        /// </summary>
        public static int GetNewMeshHandle()
        {
            int handle;
            if (openPrimitiveHandles.Size > 0)
            {

                handle = openPrimitiveHandles.LastElement;
                g_userPrimitives.m_meshes[handle] = new PrimitiveLists();
                openPrimitiveHandles.RemoveLast();
            }
            else
            {
                handle = g_userPrimitives.m_meshes.Count;
                g_userPrimitives.m_meshes.Add(new PrimitiveLists());
            }
            return handle;

        }

        /// <summary>
        /// Disposes the slot's contents, sets the slot to null and records the handle as free.
        /// Because of the null check, a second removal of the same handle does nothing, so a handle
        /// cannot enter the free stack twice.
        /// </summary>
        public static void RemovePrimitiveList(int handle)
        {
            if ((handle < g_userPrimitives.m_meshes.Count) && (g_userPrimitives.m_meshes[handle] != null))
            {
                IDisposable primitiveList = g_userPrimitives.m_meshes[handle];
                if (primitiveList != null)
                {
                    primitiveList.Dispose();
                }


                g_userPrimitives.m_meshes[handle] = null;
                openPrimitiveHandles.Add(handle);
                numPrimRemoved++;
            }
        }

        //Draw all DrawablePrimitives
        public static void EndRender() {
	        // One call draws the primitives of every registered mesh, not just this one.
	        g_userPrimitives.Draw();
        }

        #region IDisposable Members

        /// <summary>
        /// Only disposing == true frees the slot.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
		        Destroy();
        }

        /// <summary>
        /// Suppressing finalization follows the standard dispose pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize(this);
        }


        #endregion

        /// <summary>
        /// The index of this mesh's slot in g_userPrimitives.m_meshes. It is public and writable,
        /// and every instance method relies on it.
        /// </summary>
        public int 		Handle;
        /// <summary>
        /// A single registry shared by every OpenGLMesh. Slots are indexed by handle, and a slot is
        /// null while its handle is free.
        /// </summary>
        public static DrawablePrimitives 				g_userPrimitives = new DrawablePrimitives();
        /// <summary>
        /// A stack of freed handles. GetNewMeshHandle pops from its end, so reuse is last-in,
        /// first-out.
        /// </summary>
        public static IwTArray<int> 					openPrimitiveHandles = new IwTArray<int>();
        /// <summary>
        /// Counts successful removals. Nothing shown here decrements it or resets it.
        /// </summary>
        public static int 								numPrimRemoved = 0;
    }
}
