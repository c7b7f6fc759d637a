/*
 * Holds per-shader uniform and attribute lists, a shared static map of built-in GLSL effects,
 * drawable subsets that point at those effects, and a singleton that manages the window, device
 * context and OpenGL rendering context. The effect map is filled by InitializeBuiltInEffects,
 * which the context-creation path calls when shaders stay enabled; until then a ShaderSubset can
 * be left with a null effect. Built-in GLSLShader objects are shared by every subset that picks
 * the same effect, so subsets dispose only effects they do not mark as built-in, and
 * FreeBuiltInEffects disposes and empties the shared map. MeshFactory uses its flags to decide
 * whether new meshes are shader-based or indexed fixed-function meshes.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
    #region Classes for Uniform Variables
    /// <summary>
    /// Wraps one uniform list so InitEmbeddedShader can replace the list without replacing the
    /// wrapper; the float, int, vec3 and vec4 sets below follow the same pattern.
    /// </summary>
    public class DoubleUniformSet
    {
        public IwTArray<DoubleUniform> Uniforms;
    }

    public class FloatUniformSet
    {
        public IwTArray<FloatUniform> Uniforms;
    }

    public class IntUniformSet
    {
        public IwTArray<IntUniform> Uniforms;
    }

    public class Vec3UniformSet
    {
        public IwTArray<Vec3Uniform> Uniforms;
    }

    public class Vec4UniformSet
    {
        public IwTArray<Vec4Uniform> Uniforms;
    }
    #endregion //Uniform Classes

    public partial class GLSLShader
    {
        public uint m_progID;              // Program ID for shader program.
        /// <summary>
        /// Set from the embedded shader's attribute list by InitEmbeddedShader.
        /// </summary>
        public IwTArray<StringHolder> VertexAttributes;

        /// <summary>
        /// The five wrappers are readonly, so the objects never change, while InitEmbeddedShader
        /// replaces their Uniforms lists.
        /// </summary>
        public readonly DoubleUniformSet pDoubleUniforms = new DoubleUniformSet();
        public readonly FloatUniformSet pFloatUniforms = new FloatUniformSet();
        public readonly IntUniformSet pIntUniforms = new IntUniformSet();
        public readonly Vec3UniformSet pVec3Uniforms = new Vec3UniformSet();
        public readonly Vec4UniformSet pVec4Uniforms = new Vec4UniformSet();

        /// <summary>
        /// Static registry keyed by the BuiltInEffects value cast to Int32 and read by every
        /// ShaderSubset; ShaderSubset treats an empty map as not yet initialized.
        /// </summary>
        public static Dictionary<Int32, GLSLShader> BuiltInEffectsMap = new Dictionary<Int32, GLSLShader>();
        public BuiltInEffects m_effectName;

        // New model needs support for test effects with GLSL.  This class will allow this option through a pointer to the shader itself.
        public GLSLShader(EmbeddedShader shader, BuiltInEffects effectName)
        {
            // Only records the shader and the effect; with m_loaded false, building the GL program
            // is left until later, and GetShader calls LazyLoad on the effect it returns.
            m_effectName = effectName;
            m_loaded = false;
            m_shader = shader;
        }
        public GLSLShader()
        {
            this.m_loaded = false;
            this.m_shader = new ColorShader();      // Defaults to standard color when not specified.
            this.m_effectName = BuiltInEffects.StandardColor;
        }

        public static void InitializeBuiltInEffects()
        {
            // The static flag makes repeat calls harmless, since Dictionary.Add throws on a
            // duplicate key and a second pass would fail at the first Add.
            if (!InitializedEffects)
            {
                // Each entry wraps a new embedded shader under the Int32 value of its enum, which
                // is the key ShaderSubset uses for lookup.
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.StandardColor, new GLSLShader(new ColorShader(), BuiltInEffects.StandardColor));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.StandardColorNormal, new GLSLShader(new ColorNormalShader(), BuiltInEffects.StandardColorNormal));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.Zebra, new GLSLShader(new ZebraShader(), BuiltInEffects.Zebra));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.OrenNayar, new GLSLShader(new OrenNayarShader(), BuiltInEffects.OrenNayar));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.TextureShader, new GLSLShader(new TextureShader(), BuiltInEffects.TextureShader));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.AshikhminShirley, new GLSLShader(new AshikhminShirleyShader(), BuiltInEffects.AshikhminShirley));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.ColorCylinder, new GLSLShader(new ColorCylinderShader(), BuiltInEffects.ColorCylinder));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.ColorSphere, new GLSLShader(new ColorSphereShader(), BuiltInEffects.ColorSphere));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.WeightedColor, new GLSLShader(new WeightedColorShader(), BuiltInEffects.WeightedColor));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.NormalDebug, new GLSLShader(new NormalDebugShader(), BuiltInEffects.NormalDebug));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.Curvature, new GLSLShader(new CurvatureShader(), BuiltInEffects.Curvature));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.DraftAngle, new GLSLShader(new DraftAngleShader(), BuiltInEffects.DraftAngle));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.PhongShader, new GLSLShader(new PhongShader(), BuiltInEffects.PhongShader));
                BuiltInEffectsMap.Add((Int32)BuiltInEffects.HDRIShader, new GLSLShader(new HDRIShader(), BuiltInEffects.HDRIShader));
                // Set only after all fourteen Adds succeed, so an exception part way through
                // leaves the flag false.
                InitializedEffects = true;
            }
        }
        public static void FreeBuiltInEffects()
        {
            // Only values that implement IDisposable are disposed; null entries and non-disposable
            // values are skipped.
            foreach (KeyValuePair<int, GLSLShader> value in BuiltInEffectsMap)
            {
                var disp = value.Value as IDisposable;
                if (value.Value != null)
                    disp?.Dispose();
            }
            // Emptying the map and resetting the flag lets InitializeBuiltInEffects rebuild it;
            // subsets created earlier still hold references to the old shader objects.
            BuiltInEffectsMap.Clear();
            InitializedEffects = false;
        }

        /// <summary>
        /// Copies the embedded shader's attribute list, uniform lists and feature flags into this
        /// object, so the rest of the class reads them from its own fields.
        /// </summary>
        private void InitEmbeddedShader(EmbeddedShader shader)
        {
            VertexAttributes = shader.VertexAttributes;
            pDoubleUniforms.Uniforms = shader.DoubleUniforms;
            pFloatUniforms.Uniforms = shader.FloatUniforms;
            pIntUniforms.Uniforms = shader.IntUniforms;
            pVec3Uniforms.Uniforms = shader.Vec3Uniforms;
            pVec4Uniforms.Uniforms = shader.Vec4Uniforms;
            
            m_separateModelViewProjection = shader.SeparateModelViewProjection;
            m_needsNormalMatrix = shader.NeedsNormalMatrix;
            // m_viewMatrix holds the boolean NeedsViewMatrix flag, not a matrix.
            m_viewMatrix = shader.NeedsViewMatrix;
            m_hasGeoShader = shader.HasGeometryShader;
        }

        private Boolean m_loaded, m_linked;
        private Boolean m_init;
        private static Boolean InitializedEffects = false;

        private UInt32 m_vsID, m_fsID, m_gsID;
        private Boolean m_hasGeoShader = false;
        private EmbeddedShader m_shader;

        /// <summary>
        /// Locations start at -1, the value OpenGL uses for a uniform location that does not exist.
        /// </summary>
        private Int32 m_projLoc = -1;
        private Int32 m_mVLoc = -1;
        private Int32 m_normalMatLoc = -1;

        private Int32 m_viewLoc = -1;
        private Int32 m_eyeLoc = -1;

        private Boolean m_separateModelViewProjection;
        private Boolean m_needsNormalMatrix;
        private Boolean m_viewMatrix;

        // Tracks the loaded OpenGL context.
        unsafe HGLRC__* m_loadedContext;

    };

    /// <summary>
    /// One drawable range with its own visibility, size, color, texture and effect. Built-in
    /// effects are shared through the static map, so m_usingBuiltInEffect decides whether Dispose
    /// and SetEffect may dispose the current effect.
    /// </summary>
    public class ShaderSubset : IDisposable
    {
        public UInt32 m_start, m_end;
        public Boolean m_visible;
        public float m_size;
        public float m_scaleFactor;
        
        // Colors and textures are now here
        public ColorVector4f m_color;
        public Int32 m_textureID;
        public Boolean m_overrideColor;


        // Private accessible data
        private GLSLShader m_effect;
        private Boolean m_usingBuiltInEffect = false;
        public ShaderSubset(BuiltInEffects effect)
        {
            m_start = 0; m_end = 0; m_visible = true;
            // Defaults are m_size -1, m_scaleFactor 1 and opaque black (0, 0, 0, 1).
            m_size = -1f; m_scaleFactor = 1f;
            m_color.Red = m_color.Green = m_color.Blue = 0f;
            m_color.Alpha = 1.0f;
            m_textureID = 0;
            m_overrideColor = false;
            m_usingBuiltInEffect = true;
            // If the map is empty here, the requested effect is not stored, and GetShader later
            // falls back to OrenNayar; if the map is filled but lacks the key, the indexer throws
            // KeyNotFoundException.
            if (GLSLShader.BuiltInEffectsMap.Count > 0)
            {
                m_effect = GLSLShader.BuiltInEffectsMap[(Int32)effect];
            }
        }
        public ShaderSubset()
        {
            m_start = 0; m_end = 0; m_visible = true;
            m_size = -1f; m_scaleFactor = 1f;
            m_color.Red = m_color.Green = m_color.Blue = 0f;
            m_color.Alpha = 1.0f;
            m_textureID = 0;
            m_overrideColor = false;
            // The parameterless constructor falls back to OrenNayar whenever the map is already
            // filled.
            if (GLSLShader.BuiltInEffectsMap.Count > 0)
            {
                m_effect = GLSLShader.BuiltInEffectsMap[(Int32)BuiltInEffects.OrenNayar];
            }
            m_usingBuiltInEffect = true;
        }

        /// <summary>
        /// Copies every field, including the effect reference and its built-in flag, so the copy
        /// and the original point at the same GLSLShader.
        /// </summary>
        public ShaderSubset(ShaderSubset orig)
        {
            m_start = orig.m_start;
            m_end = orig.m_end;
            m_visible = orig.m_visible;
            m_size = orig.m_size;
            m_scaleFactor = orig.m_scaleFactor;
            m_color = orig.m_color;
            m_textureID = orig.m_textureID;
            m_overrideColor = orig.m_overrideColor;
            m_effect = orig.m_effect;
            m_usingBuiltInEffect = orig.m_usingBuiltInEffect;
        }

        #region IDisposible Pattern
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Built-in effects are skipped because they live in the shared map and are
                // released by FreeBuiltInEffects.
                if (!m_usingBuiltInEffect)
                {
                    if (m_effect != null)
                    {
                        var disp = m_effect as IDisposable;
                        disp?.Dispose();
                        m_effect = null;
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion  // IDisposible implementation.

        /// <summary>
        /// Returns 0 when no effect is assigned, otherwise the effect's BuiltInEffects value as
        /// Int32.
        /// </summary>
        public Int32 GetEffectName() {
            if (m_effect != null)
                return (Int32)m_effect.m_effectName;
            return 0;
        }
        // NOT THREAD SAFE!!!!
        // Replaces a built-in effect, or assigns a new one.  Default effect map is defaulted to the built in effects.
        public void SetEffect(BuiltInEffects effect)
        {
            // Prevent memory leaks by deleting first if possible.
            if (m_effect != null && m_usingBuiltInEffect == false)
            {
                var disp = m_effect as IDisposable;
                disp?.Dispose();
            }
            // The new effect always comes from the shared map; with an empty map the assignment is
            // skipped, and m_usingBuiltInEffect is not changed here.
            if (GLSLShader.BuiltInEffectsMap.Count > 0)
            {
                m_effect = GLSLShader.BuiltInEffectsMap[(Int32)effect];
            }
        }


        // Grabs the shader for this subset.
        // If shader hasn't been initialized, then initialize it.
        public GLSLShader GetShader() //Not thread safe
        {
            // A null effect is resolved on first request to OrenNayar, which covers subsets
            // created before the map was filled.
            if (m_effect == null)
            {
                if (GLSLShader.BuiltInEffectsMap.Count > 0)
                {
                    m_effect = GLSLShader.BuiltInEffectsMap[(Int32)BuiltInEffects.OrenNayar];
                }
            }
            m_effect.LazyLoad();
            return m_effect;
        }
    }

    public partial class MeshFactory : IDisposable
    {
        /// <summary>
        /// Singleton created by Instance() and dropped by ClearMemory(); neither method takes a
        /// lock.
        /// </summary>
        private static MeshFactory m_instance = null;

        public Boolean m_suppressContextSet;
        unsafe HDC__* m_hwndToContext;
        unsafe HWND__* m_currentWindow;
        unsafe HDC__* m_currentHDC;
        Int32 m_nextValidContextID = 0;
        /// <summary>
        /// m_useShaders is the current choice, m_forcedFF keeps it false through context creation,
        /// and m_ffGizmo sends gizmo meshes to the fixed-function path.
        /// </summary>
        Boolean m_useShaders = false, m_ffGizmo = false;
        Boolean m_forcedFF = false;
        Boolean m_duringRender = false;
        Boolean m_init = false;
        Boolean m_glewInitialized = false;

        // Viewport variables.
        Int32 m_minX; Int32 m_minY; Int32 m_maxX; Int32 m_maxY;

        /// <summary>
        /// Creates the factory on the first call and returns that same object afterwards.
        /// </summary>
        public static MeshFactory Instance()
        {
            if (m_instance == null)
            {
                m_instance = new MeshFactory();
            }
            return m_instance;
        }

        /// <summary>
        /// After disposal the field is nulled, so the next Instance() call builds a new factory
        /// with default flags.
        /// </summary>
        public static void ClearMemory()
        {
            if (m_instance != null)
            {
                var disp = m_instance as IDisposable;
                disp?.Dispose();
                m_instance = null;
            }
        }

        /// <summary>
        /// Returns the handle of the OpenGL context current on the calling thread, cast to uint;
        /// wglGetCurrentContext yields null when none is current.
        /// </summary>
        unsafe public static uint GetContextSolidWorks()
        {
            return (uint)Module1.wglGetCurrentContext();
        }


        /// <summary>
        /// Clearing the cached DC makes the next GetCurrentDC call fetch a DC for the new window.
        /// </summary>
        unsafe public void SetCurrentWindow(HWND__* hwnd)
        {
            m_currentWindow = hwnd;
            m_currentHDC = null; // Reset context pointer.
        }

        /// <summary>
        /// Chooses the context path from the host mode reported by GetUsingSolidworks.
        /// </summary>
        public unsafe Boolean InitAndCreateOpenGLContext(HWND__* hwnd)
        {
            if (IwgfxInterface.GetUsingSolidworks())
            {
                return InitAndCreateOpenGLContextSolidWorks(hwnd);
            }
            return InitAndCreateOpenGLContextCyborg3D(hwnd);
        }
        
        unsafe public Boolean InitAndCreateOpenGLContextCyborg3D(HWND__* hwnd)
        {
            // Shader use is derived from m_forcedFF again on each call, so a fallback to fixed
            // function in an earlier call does not carry over.
            if (m_forcedFF)
                m_useShaders = false;
            else
                m_useShaders = true;

            m_init = true;
            HWND__* prevWin = m_currentWindow;
            // On a window change, the DC from the previous window is released back to that window
            // and the cache is cleared, so GetCurrentDC gets a DC for the new window.
            if (hwnd != prevWin)
            {
                if (m_currentHDC != null)
                {
                    Module1.ReleaseDC(prevWin, m_currentHDC);
                }
                m_currentHDC = null;
            }
            m_currentWindow = hwnd;

            // Create or get the OpenGL device context
            HDC__* prevDC = GetCurrentDC();

            // Create OpenGL context.
            HGLRC__* current = null;
            Module1.wglMakeCurrent((HDC__*)0, null); // need to unset so we can change pixel format if needed

            if (IwgfxInterface.GetUsingSolidworks())
            {
                current = CreateOpenGLContextSolidWorks();
            } else
            {
                current = CreateOpenGLContextCyborg3D();
            }

            // Makes the new context current on the window DC so that InitializeBuiltInEffects runs
            // in it; when creation failed, current is null and no context is made current.
            Module1.wglMakeCurrent(prevDC, current);
            // A failed creation still reports true: the factory carries on with shaders off, and
            // CreateMesh then builds IndexedMesh objects.
            if (current == null)
            {
                m_useShaders = false; // Use shaders on current context only if we can create a new context.
                return true;
            }

            if (m_useShaders)
                GLSLShader.InitializeBuiltInEffects();
            // Leaves no context current on return, the same state EndSetContext produces.
            Module1.wglMakeCurrent((HDC__*)0, null);
            m_init = true;
            return true;
        }

        // Creates a new mesh, and returns a drawable instance of it.
        public DrawableInstance CreateMesh(MeshPrimitiveType meshType, Int32 handle, DrawableInstance referenceMesh, Boolean isGizmo)
        {
            // m_init is read again after CheckSupportedExtensions, so that call may complete
            // initialization; if it is still false, CreateMesh returns null.
            if (!m_init)
            {
                CheckSupportedExtensions();
            }
            if (m_init)
            {
                // With a reference mesh, the new instance is added to the reference's owning mesh
                // and no new mesh is allocated.
                if (referenceMesh != null)
                {
                    return referenceMesh.m_owningMesh.AddDrawableInstance(meshType);
                }
                // Worked cases: shaders on, not forced, isGizmo false gives a ShaderMesh; shaders
                // on with isGizmo and m_ffGizmo both true gives an IndexedMesh; shaders off or
                // forced off gives an IndexedMesh.
                if (m_useShaders && !m_forcedFF)
                {
                    if (!isGizmo || !m_ffGizmo)
                    {
                        return new ShaderMesh(meshType).AddDrawableInstance(meshType);
                    }
                }
                return new IndexedMesh(meshType).AddDrawableInstance(meshType);
            }
            return null;
        }

        // Explictly end set context to avoid issue with returning back to SolidWorks
        public unsafe void EndSetContext()
        {
            Module1.wglMakeCurrent((HDC__*)0, null);
        }

        unsafe public HWND__* GetCurrentWindow()
        {
            return m_currentWindow;
        }

        unsafe public HDC__* GetCurrentHDC()
        {
            return m_currentHDC;
        }
        // Forces fixed function context to always be true.
        public void ForceFixedFunction(Boolean enable)
        {
            // Clearing m_init makes the next CreateMesh call run CheckSupportedExtensions again
            // before it chooses a mesh type.
            m_forcedFF = enable;
            m_useShaders = enable ? false : true;
            m_init = false; // Mark as not initialized so we can check capability.
        }
        public Boolean UseShaders()
        {
            return m_useShaders;
        }
        public Boolean FixedFunctionGizmos()
        {
            return m_ffGizmo;
        }

        /// <summary>
        /// In host mode only the render flag is cleared; otherwise the buffers are also swapped and
        /// the context released, the same as EndRenderCyborg3D.
        /// </summary>
        unsafe public void EndRender()
        {
            if (IwgfxInterface.GetUsingSolidworks())
            {
                m_duringRender = false;
            } else
            {
                m_duringRender = false;
                IwgfxInterface.SwapBackBuffer();
                Module1.wglMakeCurrent((HDC__*)0, null);
            }
        }

        unsafe public void EndRenderCyborg3D()
        {
            m_duringRender = false;
            IwgfxInterface.SwapBackBuffer();
            Module1.wglMakeCurrent((HDC__*)0, null);
        }

        public void EndRenderSolidWorks()
        {
            m_duringRender = false;
        }


        unsafe public Boolean IsDuringRender()
        {
            return this.m_duringRender;
        }


        // Resets the flags to their default.
        public void Reset()
        {
            // With m_useShaders false and m_init false, shaders stay off until a context is
            // created again.
            m_forcedFF = false;
            m_useShaders = false;
            m_suppressContextSet = false;
            m_init = false;
            m_duringRender = false;
            m_ffGizmo = false;
        }

        // Returns the OpenGL viewport size.
        public IwVector2d GetViewportSize()
        {
            // Example: after SetViewport(0, 0, 800, 600) this returns (800, 600).
            return new IwVector2d(m_maxX, m_maxY); // Dimensions are the same as maximum values, since minimum is zero typically.
        }

        public void SetViewport(Int32 minx, Int32 miny, Int32 maxx, Int32 maxy)
        {
            // glViewport acts on the current context, so SetContext runs before it.
            SetContext();
            m_minX = minx; m_minY = miny; m_maxX = maxx; m_maxY = maxy;
            // The max values go in as glViewport's width and height, which is why GetViewportSize
            // can report them directly.
            Module1.glViewport(minx, miny, maxx, maxy);
        }

        // Get wrapper for device context.
        unsafe public HDC__* GetCurrentDC()
        {
            HDC__* dc, cur_dc;
            // Both branches follow the same steps: null with no window, the cached DC if there is
            // one, else GetDC with GetDCEx as a second attempt; the result is cached until
            // SetCurrentWindow or a window change clears it.
            if (IwgfxInterface.GetUsingSolidworks())
            {
                var hwnd = m_currentWindow;
                if (hwnd == null)
                    return null;

                if (m_currentHDC != null)
                {
                    return m_currentHDC;
                }

                var dc2 = Module1.GetDC(hwnd);
                m_currentHDC = dc2;
                if (dc2 == null) // Can't get a DC for SWX, rely on the OpenGL context.
                    m_currentHDC = Module1.GetDCEx(m_currentWindow, null, 0);
            } else
            {
                var hwnd = m_currentWindow;
                if (hwnd == null)
                    return null;

                cur_dc = m_currentHDC;
                if (cur_dc != null)
                    return cur_dc;

                dc = Module1.GetDC(hwnd);
                m_currentHDC = dc;
                if (dc == null)
                    m_currentHDC = Module1.GetDCEx(m_currentWindow, null, 0);
            }

            return m_currentHDC;
        }

        /// <summary>
        /// Chooses the context creator from the host mode, the same test
        /// InitAndCreateOpenGLContextCyborg3D makes inline.
        /// </summary>
        unsafe private HGLRC__* CreateOpenGLContext()
        {
            // Creates the context.
            if (IwgfxInterface.GetUsingSolidworks())
            {
                return CreateOpenGLContextSolidWorks();
            }
            return CreateOpenGLContextCyborg3D();
        }


        #region IDisposible Pattern
        /// <summary>
        /// Free runs only when disposing is true, that is, from an explicit Dispose call.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                Free();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion  // IDisposible implementation.
    };
}
