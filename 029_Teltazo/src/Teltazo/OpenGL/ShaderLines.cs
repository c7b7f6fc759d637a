/*
 * Holds the settings for line primitives: flags pick cylinders, arrows or two arrows, plus a
 * cylinder radius and scale. A new instance starts as plain lines with radius 0 and scale 1.
 */
namespace Teltazo.OpenGL
{
    public class ShaderLines : ShaderPrimitives
    {
        public bool m_drawAsCylinders;
        public bool m_drawAsArrows;
        public bool m_twoArrows;
        public double m_cylinderRadius;
        public double m_cylinderScaleFactor;

        public ShaderLines()
        {
            m_drawAsArrows = false;
            m_drawAsCylinders = false;
            m_twoArrows = false;
            m_cylinderRadius = 0.0;
            m_cylinderScaleFactor = 1.0;
        }

        // Fields
        public static BuiltInEffects LastEffectUsed = BuiltInEffects.ColorCylinder;
    }
}
