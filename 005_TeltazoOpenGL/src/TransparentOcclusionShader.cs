/*
 * Builds a shader pair that ignores lighting and turns the third texture-coordinate component into
 * a grey level and an alpha. The fragment RGB is 1 - z and the alpha is z, and alpha becomes 0
 * where the eye-space normal has negative z. The constructor registers three attribute names and
 * uniform defaults, then builds the vertex and fragment strings with one StringBuilder that is
 * cleared between them.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.OpenGL
{
    public class TransparentOcclusionShader : EmbeddedShader
    {
        public TransparentOcclusionShader() : base()
        {
            VertexAttributes.Add("inPosition");
            VertexAttributes.Add("inNormal");
            // The third attribute supplies the value that drives both colour and alpha. Only its z
            // component is read.
            VertexAttributes.Add("inTextCoord");

            // Vec4Uniforms
            Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0.0f, 0.0f, 0.0f, 1.0f));
            Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0.0f, 0.0f, 0.0f, 1.0f));

            // Vec3Uniforms
            Vec3Uniforms["LightPosition"] = new Uniform<IwVector3f>("LightPosition", new IwVector3f(0.0f, 0.0f, 1.0f));
            Vec3Uniforms["EyePos"] = new Uniform<IwVector3f>("EyePos", new IwVector3f(1.0f, 1.0f, 1.0f));
            Vec3Uniforms["Ambient"] = new Uniform<IwVector3f>("Ambient", new IwVector3f(0.0f, 0.0f, 0.0f));

            // FloatUniforms
            FloatUniforms["RoughnessSquaredON"] = new Uniform<float>("RoughnessSquaredON", 0.005f);
            FloatUniforms["RoughnessSquaredCT"] = new Uniform<float>("RoughnessSquaredCT", 0.72f);
            FloatUniforms["ReflectanceAtNormIncidence"] = new Uniform<float>("ReflectanceAtNormIncidence", 0.0f);
            FloatUniforms["FullDiffuse"] = new Uniform<float>("FullDiffuse", 0.0f);

            SeparateModelViewProjection = true;
            // Set alongside the EyePos uniform that the fragment source reads.
            NeedsEyePos = true;

            StringBuilder builder = new StringBuilder();
            builder.Append("#version 330 core \n");
            builder.Append("uniform mat4 modelViewMatrix; \n");
            builder.Append("uniform mat4 projectionMatrix; \n");
            builder.Append("uniform vec3 LightPosition; \n");
            builder.Append("layout(location = 0)in vec3 inPosition; \n");
            builder.Append("layout(location = 1)in vec3 inNormal; \n");
            builder.Append("layout(location = 2)in vec3 inTextCoord; \n");
            builder.Append("out vec3 vertNorm; \n");
            builder.Append("out vec3 vertWorldPos; \n");
            builder.Append("out vec3 vertLightDir; \n");
            builder.Append("out vec3 vertTextCoord; \n");
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  gl_PointSize = 6.0f; \n");
            builder.Append("  vertWorldPos = (modelViewMatrix * vec4(inPosition, 1.0f)).xyz; \n");
            builder.Append("  gl_Position = projectionMatrix * vec4(vertWorldPos, 1.0); \n");
            // A w of 0 keeps translation out, so the z sign tested in the fragment stage is
            // measured in eye space.
            builder.Append("  vertNorm = normalize(modelViewMatrix * vec4(inNormal, 0.0)).xyz; \n");
            builder.Append("  vertLightDir = normalize(LightPosition); \n");
            builder.Append("  vertTextCoord = inTextCoord; \n");
            builder.Append("}");
            VertexShader = builder.ToString();

            builder.Clear();

            builder.Append("#version 330 core        \n");
            builder.Append("const float M_PI = 3.14159265358979;   \n");
            builder.Append("uniform vec3  EyePos; \n");
            builder.Append("uniform float RoughnessSquaredON; \n");
            builder.Append("uniform float RoughnessSquaredCT; \n");
            builder.Append("uniform vec4  inColor; \n");
            builder.Append("uniform float ReflectanceAtNormIncidence; \n");
            builder.Append("uniform float FullDiffuse; \n");
            builder.Append("uniform vec3  Ambient; \n");
            builder.Append("in vec3 vertNorm;        \n");
            builder.Append("in vec3 vertWorldPos;        \n");
            builder.Append("in vec3 vertLightDir; \n");
            builder.Append("in vec3 vertTextCoord; \n");
            builder.Append("out vec4 fragColor;      \n");
            builder.Append("void main(void) \n");
            builder.Append("{      \n");
            builder.Append("  vec3 v = normalize(EyePos - vertWorldPos);    \n");
            // Grey level is 1 - z: z of 0.25 gives 0.75 in each channel, and z of 1 gives black.
            builder.Append("  fragColor = vec4((1.0-vertTextCoord.z), (1.0-vertTextCoord.z), (1.0-vertTextCoord.z), inColor.a); \n");
            // Alpha equals z with no clamping, so a z outside [0,1] passes straight through.
            builder.Append("  fragColor.a = vertTextCoord.z; \n");
            // For eye-space normals with negative z, alpha is forced to 0 while the grey RGB is
            // kept.
            builder.Append("  if (vertNorm.z < 0) {  \n");
            builder.Append("      fragColor.a = 0.0;    \n");
            builder.Append("  }    \n");
            builder.Append("}    \n");
            FragmentShader = builder.ToString();
        }
    }
}
