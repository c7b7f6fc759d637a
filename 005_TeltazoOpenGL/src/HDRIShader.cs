/*
 * Assembles a GLSL 3.30 vertex and fragment pair for plain directional diffuse lighting and
 * registers the attribute names and default uniform values that go with it. The vertex stage
 * transforms each position by projection times model-view and rotates the normal by the upper 3x3
 * of model-view. The fragment stage adds Ambient to inColor times the clamped N·L. One
 * StringBuilder is filled for the vertex source, cleared, then refilled for the fragment source.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.OpenGL
{
    public class HDRIShader : EmbeddedShader
    {
        public HDRIShader() : base()
        {
            // These names are the same as the `in` declarations of the vertex source below, so
            // renaming one means renaming the other.
            VertexAttributes.Add("inPosition");
            VertexAttributes.Add("inNormal");

            // Vec4Uniforms
            Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0.8f, 0.8f, 0.8f, 1.0f));

            // Vec3Uniforms
            Vec3Uniforms["LightPosition"] = new Uniform<IwVector3f>("LightPosition", new IwVector3f(0.0f, 1.0f, 0.0f));
            // Ambient is added unscaled. With the grey default 0.8 and a face turned fully to the
            // light, each channel sums to 0.3 + 0.8 = 1.1, and the shader does not clamp it.
            Vec3Uniforms["Ambient"] = new Uniform<IwVector3f>("Ambient", new IwVector3f(0.3f, 0.3f, 0.3f));

            // Set together with the separate modelViewMatrix and projectionMatrix uniforms that
            // the vertex source declares.
            SeparateModelViewProjection = true;

            StringBuilder builder = new StringBuilder();
            builder.Append("#version 330 core \n");
            builder.Append("uniform mat4 modelViewMatrix; \n");
            builder.Append("uniform mat4 projectionMatrix; \n");
            builder.Append("in vec3 inPosition; \n");
            builder.Append("in vec3 inNormal; \n");
            builder.Append("out vec3 vNormal; \n");
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  gl_Position = projectionMatrix * modelViewMatrix * vec4(inPosition, 1.0); \n");
            // mat3 drops the translation column. The result is left unnormalized because the
            // fragment stage normalizes it after interpolation.
            builder.Append("  vNormal = mat3(modelViewMatrix) * inNormal; \n");
            builder.Append("}");
            VertexShader = builder.ToString();

            // Clearing here keeps the vertex text out of the fragment source.
            builder.Clear();

            builder.Append("#version 330 core \n");
            builder.Append("uniform vec4 inColor; \n");
            builder.Append("uniform vec3 LightPosition; \n");
            builder.Append("uniform vec3 Ambient; \n");
            builder.Append("in vec3 vNormal; \n");
            builder.Append("out vec4 fragColor; \n");
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  vec3 N = normalize(vNormal); \n");
            // LightPosition is used only as a direction and the fragment position is never
            // consulted, so every fragment sees the same L. A zero vector makes normalize
            // undefined.
            builder.Append("  vec3 L = normalize(LightPosition); \n");
            builder.Append("  float diffuse = max(dot(N, L), 0.0); \n");
            builder.Append("  vec3 color = Ambient + inColor.rgb * diffuse; \n");
            builder.Append("  fragColor = vec4(color, inColor.a); \n");
            builder.Append("}");

            FragmentShader = builder.ToString();
        }
    }
}
