/*
 * A static facade over the native graphics calls. It holds global render state (flags, colour,
 * transparency, material, camera and texture data) and forwards camera matrices and vectors to
 * GLSLShader. Immediate-mode points, lines and triangles are collected into
 * DrawablePrimitives.GraphicPrimitiveList, and strings into three parallel arrays, for later
 * drawing. Initialize must run before rendering, after which OnRender hands each frame to one of
 * two render paths chosen by usingSolidworks. A scene-light session is bracketed by
 * KeyShotCanBeginUpdate and EndKeyShotUpdate, which share the static scene_api_light pointer.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace Teltazo.OpenGL
{
    public partial class IwgfxInterface
    {
        /// <summary>
        /// Chooses the render path in OnRender, and makes ClearBackBuffer do nothing while it is
        /// true.
        /// </summary>
        public static bool usingSolidworks = false;

        [return: MarshalAs(UnmanagedType.U1)]
        static public bool GetUsingSolidworks()
        {
            return usingSolidworks;
        }

        static public void SetUsingSolidworks([MarshalAs(UnmanagedType.U1)] bool bUseSolidworks)
        {
            usingSolidworks = bUseSolidworks;
        }

        /// <summary>
        /// This only calls WSACleanup and leaves scene_api_light as it is.
        /// </summary>
        static public void KeyShotEndSession()
        {
            IwgfxInterface.WSACleanup();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        static public unsafe bool KeyShotCanBeginUpdate()
        {
            luxSceneapi_light* pTmp = null;
            // The native block is freed here only if ConstructSceneLight throws, and the exception
            // is then rethrown.
            luxSceneapi_light* pPtr = (luxSceneapi_light*)IwgfxInterface.@new(2824UL);
            try
            {
                if (pPtr != null)
                {
                    pTmp = IwgfxInterface.ConstructSceneLight(pPtr);
                }
                else
                {
                    pTmp = null;
                }
            }
            catch
            {
                IwgfxInterface.delete(pPtr, 2824UL);
                throw;
            }
            // The constructed light, or null if allocation returned null, is stored in the static
            // pointer. EndKeyShotUpdate later passes that pointer to EndSceneUpdate, so the two
            // calls must come in this order.
            IwgfxInterface.scene_api_light = pTmp;
            IwgfxInterface.InitializeSceneLight(pTmp, 327157320);
            bool began = IwgfxInterface.BeginSceneUpdate(IwgfxInterface.scene_api_light, -1, 0L, 0);
            return began;
        }

        static public unsafe void EndKeyShotUpdate()
        {
            IwgfxInterface.EndSceneUpdate(IwgfxInterface.scene_api_light);
            // Cleared so that the next session uses the pointer set by the next
            // KeyShotCanBeginUpdate.
            IwgfxInterface.scene_api_light = null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe static bool Initialize()
        {
            // Only a call made before initialisation has succeeded sets the grey default colour
            // and runs OpenGLInit on the active window. After that, the stored result is returned
            // and the current colour is left alone. A failed init leaves g_initialized false, so
            // the next call tries again.
            if (!g_initialized)
            {
                IwVector3f currentColor = new IwVector3f(0.5f, 0.5f, 0.5f);
                g_currentColor = currentColor;
                g_initialized = OpenGLInit(GetActiveWindow());
            }
            return g_initialized;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe static bool Initialize(HWND__* hwnd)
        {
            // Unlike the overload without parameters, this resets the colour to mid grey on every
            // call. Once initialisation has succeeded, hwnd is ignored.
            IwVector3f currentColor = new IwVector3f(0.5f, 0.5f, 0.5f);
            g_currentColor = currentColor;

            if (!g_initialized)
            {
                g_initialized = OpenGLInit(hwnd);
            }
            return g_initialized;
        }

        public unsafe static void RedrawFullWindow()
        {
            IwgfxInterface.InvalidateRect(0L, null, 1);
        }

        public static void LoadOpenGL32()
        {
            unsafe
            {
                IwgfxInterface.glGetString(0U);
            }
        }

        public static void Terminate()
        {
            MeshFactory.ClearMemory();
            GLSLShader.FreeBuiltInEffects();
        }

        public static void OnClose()
        {
        }

        /* Strings */
        public static IwTArray<string> strings = new IwTArray<string>();
        /// <summary>
        /// strings, stringPositions and stringColors are parallel arrays: entry i of each describes
        /// one queued string. ClearStrings empties all three together.
        /// </summary>
        public static IwTArray<IwVector3d> stringPositions = new IwTArray<IwVector3d>();
        public static IwTArray<IwVector3f> stringColors = new IwTArray<IwVector3f>();

        public static void EnableStrings([MarshalAs(UnmanagedType.U1)]bool shouldEnable)
        {
            g_textEnabled = shouldEnable;
        }

        public static void DrawString(String str, IwVector3d  pos)
        {
            // The default colour is black.
            IwVector3d black = new IwVector3d(0.0,0.0,0.0);
            DrawString(str, pos, black);
        }

        public static void DrawString(String str, IwVector3d  pos, IwVector3d color)
        {
            // The string is only queued here; nothing is drawn.
            strings.Add(str);
            stringPositions.Add(pos);
            IwVector3f c = new IwVector3f();
            c.x = Convert.ToSingle(color.x);
            c.y = Convert.ToSingle(color.y);
            c.z = Convert.ToSingle(color.z);
            stringColors.Add(c);
        }

        public static void ClearStrings()
        {
            strings.Clear();
            stringPositions.Clear();
            stringColors.Clear();
        }

        /* Textures */
        /**
         * DESCRIPTION: Takes a bitmap as an input and converts it to a texture. 
         *              The width and height sent are set in this function.
         * PARAMETERS:  Stream bitmapStream - bitmap data provided in a generic stream
         *              int width && int height - width and height to use for texture
         * RETURNS:     int addressID - an Id to locate the texture in the list of textures
         */
        public static int AddTextureFromStream(Stream bitmapStream, ref int width, ref int height)
        {
            System.Drawing.Bitmap currentBitmap = System.Drawing.Image.FromStream(bitmapStream) as System.Drawing.Bitmap;
            // Only 24-bit RGB and 32-bit ARGB bitmaps are accepted. Any other format returns 0 and
            // leaves width and height unchanged.
            if (currentBitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format24bppRgb &&
                currentBitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                return 0;
            // Rotating 180 degrees and then mirroring in X has the same effect as flipping the
            // rows vertically.
            currentBitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
            width = currentBitmap.Width;
            height = currentBitmap.Height;
            return AddTextureFromBitmap(currentBitmap);
        }

        /// <summary>
        /// The fields below hold the last image passed to AddTexturesFromHDRI and the values copied
        /// from it.
        /// </summary>
        public static IwHDRIImage hdriImage = null;
        public static ColorVector4f materialColor = new ColorVector4f();
        public static uint hdriDiffuseTextureId = 0;
        public static uint hdriSpecularTextureId = 0;
        public static float diffuseRough = 0.0f;
        public static float specularRough = 0.0f;
        public static float mapRotation = 0.0f;
        public static float mapTilt = 0.0f;
        public static uint quality = 0;

        public static void AddTexturesFromHDRI(IwHDRIImage hdriImage, [MarshalAs(UnmanagedType.U1)]bool recomputeDiffuseMap, [MarshalAs(UnmanagedType.U1)]bool recomputeSpecularMap)
        {
            IwgfxInterface.hdriImage = hdriImage;
            // textureInfoArray is reset before the two new textures are added.
            textureInfoArray.ReSet();

            // Each map is rebuilt when it is missing or when a recompute is asked for. An existing
            // map is disposed before the Create call replaces it.
            if(hdriImage.DiffuseMap == null || recomputeDiffuseMap)
            {
                if(hdriImage.DiffuseMap != null)
                {
                    hdriImage.DiffuseMap.Dispose();
                }
                hdriImage.CreateDiffuseMap();
            }

            if (hdriImage.SpecularMap == null || recomputeSpecularMap)
            {
                if (hdriImage.SpecularMap != null)
                {
                    hdriImage.SpecularMap.Dispose();
                }
                hdriImage.CreateSpecularMap();
            }


            hdriDiffuseTextureId = (uint)IwgfxInterface.AddTextureFromBitmap(hdriImage.DiffuseMap);
            hdriSpecularTextureId = (uint)IwgfxInterface.AddTextureFromBitmap(hdriImage.SpecularMap);

            // Colour bytes are scaled to the range 0 to 1. For example, a red byte of 128 becomes
            // 128 / 255 ≈ 0.502.
            materialColor.Alpha = (float)((double)hdriImage.MaterialColor.A / 255.0);
            materialColor.Red = (float)((double)hdriImage.MaterialColor.R / 255.0);
            materialColor.Green = (float)((double)hdriImage.MaterialColor.G / 255.0);
            materialColor.Blue = (float)((double)hdriImage.MaterialColor.B / 255.0);

            diffuseRough = (float)hdriImage.DiffuseRough;
            specularRough = (float)hdriImage.SpecularRough;
            mapRotation = (float)hdriImage.MapRotation;
            mapTilt = (float)hdriImage.MapTilt;
            quality = (uint)hdriImage.Quality;
        }

        public static IwTArray<uint> textureIDArray = new IwTArray<uint>();
        public static IwTArray<IwVector3d> textureInfoArray = new IwTArray<IwVector3d>();

        /// <summary>
        /// A fixed table of 100 native pointers to texture data.
        /// </summary>
        public unsafe static byte*[] textureDataArray = new byte*[100];


        public static void SetViewMatrix(double[] view)
        {
            // view must hold at least 16 values. Each value is stored in GLSLShader both as a
            // float and as a double.
            for (int i = 0; i < 16; ++i)
            {
                float viewFloat = (float)view[i];
                GLSLShader.ViewMatrixFloat[i] = viewFloat;
                GLSLShader.ViewMatrixDbl[i] = view[i];
            }
        }

        public static void SetProjectionMatrix(double[] view)
        {
            for (int i = 0; i < 16; ++i)
            {
                float viewFloat = (float)view[i];
                GLSLShader.ProjectionMatrixFloat[i] = viewFloat;
                GLSLShader.ProjectionMatrixDbl[i] = view[i];
            }
        }

        public static void SetEyePosition(double x, double y, double z)
        {
            // Sets the flag that marks an eye position as supplied, then stores the position
            // narrowed to float.
            GLSLShader.m_eyePosition = true;
            GLSLShader.EyePos.x = (float)x;
            GLSLShader.EyePos.y = (float)y;
            GLSLShader.EyePos.z = (float)z;
        }

        public static void SetLookAt(double x, double y, double z)
        {
            GLSLShader.LookAt.x = (float)x;
            GLSLShader.LookAt.y = (float)y;
            GLSLShader.LookAt.z = (float)z;
        }

        public static void SetLightPosition(double x, double y, double z)
        {
            GLSLShader.LightPos.x = (float)x;
            GLSLShader.LightPos.y = (float)y;
            GLSLShader.LightPos.z = (float)z;
        }

        public static void SetUpVector(double x, double y, double z)
        {
            GLSLShader.UpVector.x = (float)x;
            GLSLShader.UpVector.y = (float)y;
            GLSLShader.UpVector.z = (float)z;
        }

        public static void SetMaterialProperties(double specular, double shininess, double transparency)
        {
            // These values are only stored; no GL call is made here.
            g_specular = (float)specular;
            g_shininess = (float)shininess;
            g_transparency = (float)transparency;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsUsingShaders([MarshalAs(UnmanagedType.U1)]bool queryFromGizmo)
        {
            // Gizmo queries return false when MeshFactory forces fixed-function gizmos. Otherwise
            // the answer is MeshFactory's general shader setting.
            if (queryFromGizmo)
            {
                if (MeshFactory.Instance().FixedFunctionGizmos())
                {
                    return false;
                }
            }
            return MeshFactory.Instance().UseShaders();
        }

        public static void SetViewVolume(double dXMid, double dXSize,
                                         double dYMid, double dYSize,
                                         double dZMid, double dZSize)
        {
            // Set View Volume
            IwgfxInterface.glMatrixMode(5889U);

            // glOrtho multiplies the current matrix, so loading the identity first makes the
            // result replace the matrix instead of combining with it.
            IwgfxInterface.glLoadIdentity();

            // Each side axis spans mid ± size, while the depth bounds are scaled by -10 and 10.
            // For dZMid 2 and dZSize 5, near is (2 - 5) * -10 = 30 and far is (2 + 5) * 10 = 70.
            IwgfxInterface.glOrtho(dXMid - dXSize, dXMid + dXSize, dYMid - dYSize, dYMid + dYSize,
                      (dZMid - dZSize) * -10.0,
                      (dZMid + dZSize) * 10.0);

            // Switching back to mode 5888 means later matrix calls leave the matrix just set
            // unchanged.
            IwgfxInterface.glMatrixMode(5888U);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool OpenGLErrorOccurred()
        {
            // g_errorOccurred is set by FlagError, and nothing here clears it.
            return g_errorOccurred;
        }

        public static void FlagError()
        {
            g_errorOccurred = true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool OnRender(double depthRange, double pointSize, [MarshalAs(UnmanagedType.U1)]bool useTextures)
        {
            if (usingSolidworks)
            {
                return OnRenderSolidWorks(depthRange, pointSize, useTextures);
            }
            return OnRenderCyborg3D(depthRange, pointSize, useTextures);
        }

        /* Back Edges */
        public static void EnableBackEdges()
        {
            g_backEdges = true;
        }

        public static void DisableBackEdges()
        {
            g_backEdges = false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool BackEdgesAreEnabled()
        {
            return g_backEdges;
        }

        /* Lights */
        public static void EnableLighting()
        {
            IwgfxInterface.glEnable(2896U);
        }

        public static void DisableLighting()
        {
            IwgfxInterface.glDisable(2896U);
        }

        public static void EnableCulling()
        {
            IwgfxInterface.glEnable(2884U);
        }

        public static void DisableCulling()
        {
            IwgfxInterface.glDisable(2884U);
        }

        public static void CullCW()
        {
            // Sets only the winding and the cull face. Unlike CullCCW, it does not enable 2884, so
            // EnableCulling is needed for culling to take effect.
            IwgfxInterface.glFrontFace(2304U);
            IwgfxInterface.glCullFace(1029U);
        }

        public static void CullCCW()
        {
            IwgfxInterface.glEnable(2884U);
            IwgfxInterface.glFrontFace(2305U);
            IwgfxInterface.glCullFace(1029U);
        }

        /* Buffers */
        public static void ClearBackBuffer()
        {
            if (!usingSolidworks)
            {
                // The clear colour comes from windowBackground, with opacity 1.
                IwgfxInterface.glClearColor(windowBackground.x, windowBackground.y, windowBackground.z, 1.0f);

                IwgfxInterface.glClear(16640U);
            }
        }

        public static unsafe void SwapBackBuffer()
        {

            // If there is no device context, the swap is skipped and only a debug message is
            // written.
            if (MeshFactory.Instance().GetCurrentDC() != null)
            {
                IwgfxInterface.SwapBuffers(MeshFactory.Instance().GetCurrentDC());
            }
            else
            {
                Debug.WriteLine("Swap Back Buffer Fails");
            }
        }

        public static void ClearStaticPoints()
        {
            // These three methods clear only the static lists of the shared GraphicPrimitiveList.
            // The per-draw lists are left as they are.
            DrawablePrimitives.GraphicPrimitiveList.ClearStatic(MeshPrimitiveType.MeshVertex);
        }

        public static void ClearStaticLines()
        {
            DrawablePrimitives.GraphicPrimitiveList.ClearStatic(MeshPrimitiveType.MeshEdge);
        }

        public static void ClearAllStatic()
        {
            DrawablePrimitives.GraphicPrimitiveList.ClearStatic(MeshPrimitiveType.MeshAll);
        }

        /* Transparency */
        public static void EnableTransparency([MarshalAs(UnmanagedType.U1)]bool shouldEnable, [MarshalAs(UnmanagedType.U1)]bool resetAlpha)
        {
            // Alpha is reset to 1 only when transparency was off. For example, after
            // SetTransparency(0.4) with transparency off, EnableTransparency(true, true) sets
            // alpha to 1. If transparency was already on, 0.4 is kept.
            if(resetAlpha && !g_transparent)
            {
                g_alpha = 1.0f;
            }

            g_transparent = shouldEnable;
        }

        public static void SetTransparency(float alpha)
        {
            g_alpha = alpha;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsTransparent()
        {
            return g_transparent;
        }

        public static float GetTransparency()
        {
            return g_alpha;
        }


        /* Misc Set Functions */
        public static void ForceFixedFunction([MarshalAs(UnmanagedType.U1)]bool enable)
        {
            MeshFactory.Instance().ForceFixedFunction(enable);
        }

        public static void SetColor(double r, double g, double b)
        {
            float red = (float)r;
            float green = (float)g;
            float blue = (float)b;
            IwVector3f currentColor = new IwVector3f(red, green, blue);
            g_currentColor = currentColor;
            // The colour is sent to GL and also kept in g_currentColor, which DrawTriangle copies
            // onto each vertex.
            IwgfxInterface.glColor3f(red, green, blue);
        }

        /* Immedate Mode Functions */
        public static void DrawPoint(ValueType point, ValueType color)
        {
            // The Draw methods from here to DrawTriangleFan append to the per-draw lists of the
            // shared GraphicPrimitiveList, which PrimitiveLists.Reset empties.
            IwgfxInterface.AddPoint(point, color, DrawablePrimitives.GraphicPrimitiveList.m_points);
        }

        public static void DrawPoint(ValueType point)
        {
            IwgfxInterface.AddPoint(point, DrawablePrimitives.GraphicPrimitiveList.m_points);
        }

        public static void DrawLine(ValueType point1, ValueType point2, ValueType color)
        {
            IwgfxInterface.AddLine(point1, point2, color, DrawablePrimitives.GraphicPrimitiveList.m_lines);
        }

        public static void DrawLine(ValueType point1, ValueType point2)
        {
            IwgfxInterface.AddLine(point1, point2, DrawablePrimitives.GraphicPrimitiveList.m_lines);
        }

        public static void DrawTriangleFan(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> colors)
        {
            IwgfxInterface.AddTriangleFan(points, normals, colors, DrawablePrimitives.GraphicPrimitiveList.m_triangleFans);
        }

        public static void DrawTriangleFan(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals)
        {
            IwgfxInterface.AddTriangleFan(points, normals, DrawablePrimitives.GraphicPrimitiveList.m_triangleFans);
        }

        public static void DrawTriangle(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals)
        {
            uint index;
            // normals must have at least as many entries as points, because both are read by the
            // same index.
            uint count = (uint)points.Size;
            for (index = 0; index < count; index += 1)
            {
                VertexPCN c = new VertexPCN();
                {
                    IwVector3f point = points.GetAt((int)index);
                    IwVector3f position = new IwVector3f(point.x, point.y, point.z);
                    c.position = position;
                }
                // Every vertex gets the colour last set by SetColor or Initialize.
                c.color = g_currentColor;
                {
                    IwVector3f pointNormal = normals.GetAt((int)index);
                    IwVector3f normal = new IwVector3f(pointNormal.x, pointNormal.y, pointNormal.z);
                    c.normal = normal;
                }
                // Vertices go to the static triangle list, so they stay until ClearStatic or
                // ResetAll. Reset does not remove them.
                DrawablePrimitives.GraphicPrimitiveList.m_trianglesStatic.m_vertices.Add(c);
            }
        }
    }
}
