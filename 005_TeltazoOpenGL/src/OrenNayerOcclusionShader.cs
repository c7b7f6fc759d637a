/*
 * Builds a shader pair whose fragment brightness depends only on how closely the eye-space normal,
 * or its opposite, lines up with UpVector, raised slightly by the third texture-coordinate
 * component. That factor scales inColor, or inColorBack where the eye-space normal has negative z.
 * The constructor registers three attribute names and uniform defaults, including a non-black back
 * colour. It then builds the vertex and fragment strings with one StringBuilder that is cleared
 * between them.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.OpenGL
{
    public class OrenNayerOcclusionShader : EmbeddedShader
    {
        public OrenNayerOcclusionShader() : base()
        {
            VertexAttributes.Add("inPosition");
            VertexAttributes.Add("inNormal");
            VertexAttributes.Add("inTextCoord");

            // Vec4Uniforms
            Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0.0f, 0.0f, 0.0f, 1.0f));
            Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(1.0f, 0.5f, 0.0f, 1.0f));

            // Vec3Uniforms
            Vec3Uniforms["LightPosition"] = new Uniform<IwVector3f>("LightPosition", new IwVector3f(0.0f, -1.0f, 0.0f));
            Vec3Uniforms["EyePos"] = new Uniform<IwVector3f>("EyePos", new IwVector3f(1.0f, 1.0f, 1.0f));
            Vec3Uniforms["Ambient"] = new Uniform<IwVector3f>("Ambient", new IwVector3f(0.0f, 0.0f, 0.0f));
            // The fragment stage normalizes this, so the default (0,1,1) acts as roughly (0,
            // 0.707, 0.707).
            Vec3Uniforms["UpVector"] = new Uniform<IwVector3f>("UpVector", new IwVector3f(0.0f, 1.0f, 1.0f));

            // FloatUniforms
            FloatUniforms["Roughness"] = new Uniform<float>("Roughness", 0.1f);
            FloatUniforms["ReflectanceAtNormIncidence"] = new Uniform<float>("ReflectanceAtNormIncidence", 0.0f);
            FloatUniforms["FullDiffuse"] = new Uniform<float>("FullDiffuse", 0.0f);

            SeparateModelViewProjection = true;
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
            // A w of 0 ignores translation, so both the up comparison and the z test in the
            // fragment stage work in eye space.
            builder.Append("  vertNorm = normalize(modelViewMatrix * vec4(inNormal, 0.0)).xyz; \n");
            builder.Append("  vertLightDir = normalize(LightPosition); \n");
            builder.Append("  vertTextCoord = inTextCoord; \n");
            builder.Append("}");
            VertexShader = builder.ToString();

            builder.Clear();

            builder.Append("#version 330 core        \n");
            builder.Append("uniform vec3  EyePos; \n");
            builder.Append("uniform vec3  UpVector; \n");
            builder.Append("uniform float Roughness; \n");
            builder.Append("uniform vec4  inColor; \n");
            builder.Append("uniform vec4  inColorBack; \n");
            builder.Append("uniform float ReflectanceAtNormIncidence; \n");
            builder.Append("uniform float FullDiffuse; \n");
            builder.Append("uniform vec3  Ambient; \n");
            builder.Append("in vec3 vertNorm;        \n");
            builder.Append("in vec3 vertWorldPos;        \n");
            builder.Append("in vec3 vertLightDir; \n");
            builder.Append("in vec3 vertTextCoord; \n");
            builder.Append("out vec4 fragColor;      \n");
            builder.Append("highp float rand(vec2 co) \n");
            builder.Append("{  \n");
            builder.Append("\thighp float a = 12.9898;  \n");
            builder.Append("\thighp float b = 78.233;  \n");
            builder.Append("    highp float c = 43758.5453;  \n");
            builder.Append("    highp float dt = dot(co.xy, vec2(a, b));  \n");
            builder.Append("    highp float sn = mod(dt, 3.14);  \n");
            builder.Append("    return fract(sin(sn) * c);  \n");
            builder.Append("}  \n");
            builder.Append("vec3 randomizeVec(vec3 dir, float roughness, vec3 seed) {     \n");
            builder.Append("   dir = normalize(dir);   \n");
            builder.Append("   float xdir = dir.x + roughness * rand(vec2(seed.x,seed.y));   \n");
            builder.Append("   float ydir = dir.y + roughness * rand(vec2(seed.y,seed.z));   \n");
            builder.Append("   float zdir = dir.z + roughness * rand(vec2(seed.z,seed.x));   \n");
            builder.Append("   dir = normalize(vec3(xdir,ydir,zdir));   \n");
            builder.Append("   return dir;  \n");
            builder.Append("    }  \n");
            builder.Append("void main(void) \n");
            builder.Append("{      \n");
            builder.Append("  vec3 n = vertNorm;    \n");
            // The negated normal lets the opposite side of the surface be scored against UpVector
            // as well.
            builder.Append("  vec3 n2 = - vertNorm;    \n");
            builder.Append("  vec3 up = normalize(UpVector);    \n");
            builder.Append("  vec3 v = vec3(0,0,1);   \n");
            // The dot in [-1,1] is mapped to [0,1] and then floored at 0.3. Facing up gives 1,
            // perpendicular gives 0.5, and facing down gives 0, which the floor raises to 0.3.
            builder.Append("  float uDotN = clamp((1.0 + dot(up, n)) / 2.0, 0.3, 1); \n");
            builder.Append("  float vDotN = clamp(dot(v, n), 0, 1); \n");
            builder.Append("  float uDotN2 = clamp((1.0 + dot(up, n2)) / 2.0, 0.3, 1); \n");
            builder.Append("  float vDotN2 = clamp(dot(v, n2), 0, 1); \n");
            // Squaring the scores 1, 0.5 and 0.3 gives 1, 0.25 and 0.09, so 0.09 is the darkest
            // possible factor.
            builder.Append("  float uDotNSq = pow(uDotN,2);    \n");
            // z raises the factor by up to 10% before it is clamped. For example, 0.25 with z = 1
            // becomes 0.275, while 1 stays at 1.
            builder.Append("  float component = clamp(clamp(uDotNSq, 0, 1) * (1.0 + 0.1*vertTextCoord.z), 0, 1);    \n");
            builder.Append("  float uDotNSq2 = pow(uDotN2,2);    \n");
            builder.Append("  float component2 = clamp(clamp(uDotNSq2, 0, 1) * (1.0 + 0.1*vertTextCoord.z), 0, 1);    \n");
            // Taking the larger of the two sides means a normal pointing straight against UpVector
            // also scores 1 through n2. Only normals perpendicular to UpVector fall to 0.25.
            builder.Append("  component =  max(component, component2);    \n");
            // Each channel is clamped to [0,1], and alpha is passed through from inColor.
            builder.Append("  fragColor = vec4(clamp(inColor.r * component, 0, 1), clamp(inColor.g * component, 0, 1), clamp(inColor.b * component, 0 ,1), inColor.a); \n");
            builder.Append("\tif (vertNorm.z < 0.0f) {   \n");
            // Back faces use the same factor on inColorBack and, unlike the front branch, take
            // their alpha from inColorBack as well.
            builder.Append("\t\tfragColor = vec4(clamp(inColorBack.r * component, 0, 1), clamp(inColorBack.g * component, 0, 1), clamp(inColorBack.b * component, 0 ,1), inColorBack.a); \n");
            builder.Append("\t}\t\t\t\n");
            builder.Append("}    \n");
            FragmentShader = builder.ToString();
        }
    }
}
