/*
 * Holds the settings for point primitives; m_drawAsSphere defaults to true, and the static
 * LastEffectUsed starts at ColorSphere.
 */
namespace Teltazo.OpenGL
{
    public class ShaderPoints : ShaderPrimitives
    {
        public bool m_drawAsSphere;

        public ShaderPoints()
        {
            m_drawAsSphere = true;
        }

        // Fields
        public static BuiltInEffects LastEffectUsed = BuiltInEffects.ColorSphere;
    }
}
