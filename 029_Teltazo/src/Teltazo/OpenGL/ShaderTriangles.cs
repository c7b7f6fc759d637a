/*
 * Holds no settings of its own for triangle primitives; its static LastEffectUsed starts at
 * OrenNayar.
 */
namespace Teltazo.OpenGL
{
    public class ShaderTriangles : ShaderPrimitives
    {
        // Methods
        public ShaderTriangles()
        {
        }

        // Fields
        public static BuiltInEffects LastEffectUsed = BuiltInEffects.OrenNayar;
    }
}
