/*
 * Builds a GLSL 3.30 program that draws each vertex as a round, single-color point sprite with a
 * soft edge. The constructor registers the position attribute and the inColor and Radius uniforms
 * with their defaults. It then writes the vertex and fragment source through one StringBuilder,
 * taking the vertex text with ToString before clearing the builder for the fragment stage.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.OpenGL
{
    public class ColorSphereShader : EmbeddedShader
    {
        public ColorSphereShader()
        {
            VertexAttributes.Add("inPosition");
            Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0, 0, 0, 1));
            FloatUniforms["Radius"] = new Uniform<float>("Radius", 20.0f);
            SeparateModelViewProjection = true;

            StringBuilder vertexShader = new StringBuilder();
            vertexShader.Append("#version 330 core\n");
            vertexShader.Append("layout (location = 0) in vec3 inPosition;");
            vertexShader.Append("uniform vec4 inColor;\n");
            vertexShader.Append("uniform mat4 modelViewMatrix; \n");
            vertexShader.Append("uniform mat4 projectionMatrix; \n");
            vertexShader.Append("uniform float Radius;\n");
            vertexShader.Append("out vec4 vertColor;\n");
            vertexShader.Append("void main(void)\n");
            vertexShader.Append("{\n");
            // Radius is written to gl_PointSize, which is the full width of the sprite in pixels,
            // so the default 20 gives a 20-pixel disc. A point size set in the vertex shader only
            // takes effect when program point size is enabled in the GL state.
            vertexShader.Append("  gl_PointSize = Radius;\n");
            vertexShader.Append("  gl_Position = projectionMatrix * modelViewMatrix * vec4(inPosition, 1.0);\n");
            vertexShader.Append("  vertColor = inColor;\n");
            vertexShader.Append("}\n");

            VertexShader = vertexShader.ToString();

            vertexShader.Clear();
            vertexShader.Append("#version 330 core\n");
            vertexShader.Append("in vec4 vertColor;\n");
            vertexShader.Append("out vec4 fragColor;\n");
            vertexShader.Append("void main(void)\n");
            vertexShader.Append("{\n");
            // These pieces are concatenated into one string, so a GLSL // comment in them must end
            // in \n or it would swallow the code that follows.
            vertexShader.Append("  // gl_PointCoord is [0,1]x[0,1] over the point sprite\n");
            vertexShader.Append("  vec2 uv = gl_PointCoord - vec2(0.5);\n");
            vertexShader.Append("  float dist = length(uv);\n");
            vertexShader.Append("  if (dist > 0.5)\n");
            vertexShader.Append("      discard; // outside the circle: transparent\n\n");
            // Alpha stays at 1 up to dist 0.3 and falls to 0 at the 0.5 edge. For example, dist
            // 0.4 gives smoothstep 0.5, so the fragment gets half of inColor.a.
            vertexShader.Append("  float alpha = 1.0 - smoothstep(0.3,0.5,dist);\n");
            vertexShader.Append("  fragColor = vec4(vertColor.rgb, vertColor.a * alpha);\n");
            vertexShader.Append("}\n");

            FragmentShader = vertexShader.ToString();
        }
    }
}
