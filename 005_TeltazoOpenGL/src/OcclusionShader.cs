/*
 * Builds a shader pair whose RGB output is inColor as given, with no lighting applied. Only the
 * alpha channel can vary. When FullDiffuse exceeds 0.99, alpha comes from the angle between the
 * model-space normal and +z, together with the third texture-coordinate component. The constructor
 * registers three attribute names and default values for every uniform the sources declare. It
 * then builds the vertex and fragment strings in turn with one reused StringBuilder.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.OpenGL
{
    public class OcclusionShader : EmbeddedShader
    {
        public OcclusionShader() : base()
        {
            VertexAttributes.Add("inPosition");
            VertexAttributes.Add("inNormal");
            // The third attribute feeds vertTextCoord. Only its z component is read, in the alpha
            // formula.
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
            // Set alongside the EyePos uniform that the fragment source declares.
            NeedsEyePos = true;

            StringBuilder builder = new StringBuilder();
            builder.Append("#version 330 core \n");
            builder.Append("uniform mat4 modelViewMatrix; \n");
            builder.Append("uniform mat4 projectionMatrix; \n");
            builder.Append("uniform vec3 LightPosition; \n");
            // The explicit locations 0, 1 and 2 follow the order in which the attribute names are
            // added above.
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
            // Despite its name, vertWorldPos holds the model-view (eye-space) position. Applying
            // projection to it on the next line gives the same result as projection times
            // model-view times the position.
            builder.Append("  vertWorldPos = (modelViewMatrix * vec4(inPosition, 1.0f)).xyz; \n");
            builder.Append("  gl_Position = projectionMatrix * vec4(vertWorldPos, 1.0); \n");
            // The normal is passed on without transformation, so the +z test in the fragment stage
            // is made against model axes.
            builder.Append("  vertNorm = inNormal; \n");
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
            // n is the interpolated normal and is not renormalized, so slightly shortened normals
            // lower the dot product a little.
            builder.Append("  vec3 n = vertNorm;    \n");
            builder.Append("  vec3 l = vertLightDir;  \n");
            builder.Append("  vec3 upVec = vec3(0,0,1); \n");
            // Clamping to [0,1] maps every normal that faces away from +z to 0.
            builder.Append("  float upDotNorm = clamp(dot(upVec,n), 0, 1); \n");
            builder.Append("  float acos = acos(upDotNorm); \n");
            // The weight runs from 1 down to 0.5. A normal along +z gives acos 0 and a weight of
            // 1. A perpendicular or opposite normal gives acos π/2 and a weight of 0.5.
            builder.Append("  float colorWeight = (M_PI - acos) / M_PI; \n");
            builder.Append("  fragColor = inColor; \n");
            // Alpha is replaced only when FullDiffuse exceeds 0.99; the default 0 skips this
            // branch. With weight 1 and z of 0.25, alpha comes out at 0.25.
            builder.Append("  if (FullDiffuse > 0.99f) {   \n");
            // With weight 0.5 and z of 0.25, alpha is 1 - 0.5*0.75 = 0.625. At z = 1 the alpha is
            // 1 for any weight.
            builder.Append("\t  fragColor.a = 1.0 - colorWeight*(1.0-vertTextCoord.z); \n");
            builder.Append("  }\t \n");
            builder.Append("}    \n");
            FragmentShader = builder.ToString();
        }
    }
}
