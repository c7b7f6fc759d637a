/*
 * Serves as the abstract base for line, point and triangle shader primitives. Subclasses supply
 * Draw and OnRender; OnRender receives the model-view matrix as a raw float pointer, so callers
 * need an unsafe context. The static native string pointers are shared by every subclass.
 */
namespace Teltazo.OpenGL
{
    using System;
    using System.Runtime.InteropServices;

    public abstract class ShaderPrimitives : IDisposable
    {
        // Methods
        protected ShaderPrimitives()
        {
        }

        public abstract void Draw(ShaderMesh mesh, DrawableInstance inst);
        private void DisposeManaged()
        {
        }

        /// <summary>
        /// MarshalAs U1 marshals the flag as a single byte. The true branch calls DisposeManaged,
        /// which has an empty body, so subclasses that override this method do the real releasing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public abstract unsafe void OnRender(ShaderMesh mesh, DrawableInstance inst, float* modelView);

        // Fields
        public static unsafe NativeByteChar* inColorStr;
        /// <summary>
        /// Each of these static pointers starts as null and is shared by all subclasses, so it must
        /// be assigned before any code reads it.
        /// </summary>
        public static unsafe NativeByteChar* FullDiffuseStr;
        public static unsafe NativeByteChar* TexUnitLocStr;
        public static unsafe NativeByteChar* RadiusStr;
        public static unsafe NativeByteChar* ScaleStr;
        public static unsafe NativeByteChar* NumPrimitivesStr;
        public static unsafe NativeByteChar* ArrowsStr;
        public static unsafe NativeByteChar* DiffuseRoughStr;
        public static unsafe NativeByteChar* SpecularRoughStr;
        public static unsafe NativeByteChar* MapRotationStr;
        public static unsafe NativeByteChar* MapTiltStr;
        public static unsafe NativeByteChar* QualityStr;
    }
}
