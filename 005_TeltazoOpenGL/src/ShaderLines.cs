/*
 * Holds the line drawing settings for one mesh. By default lines are drawn as cylinders without
 * arrows, with zero radius and unit scale. A static last-used effect, shared by every instance,
 * starts at RoundedLine.
 */
namespace Teltazo.OpenGL{
    public class ShaderLines : ShaderPrimitives{
        public bool DrawAsCylinders{ get; set; }
        public bool DrawAsArrows{ get; set; }
        public bool TwoArrows{ get; set; }
        public double CylinderRadius{ get; set; }
        public double CylinderScaleFactor{ get; set; }

        public ShaderLines(){
            DrawAsArrows = false;
            DrawAsCylinders = true;
            TwoArrows = false;
            CylinderRadius = 0;
            CylinderScaleFactor = 1.0;
        }

        public static BuiltInVulkanEffects LastEffectUsed= BuiltInVulkanEffects.RoundedLine;
    }
}
