/*
 * Builds GLSL 330 vertex and fragment source for an Ashikhmin–Shirley style anisotropic specular
 * model and registers its vertex attributes and default uniform values on the inherited
 * collections, keyed by the same names the GLSL declares. The vertex stage transforms position and
 * normal by the model-view matrix, derives a light direction and blends GroundColor toward inColor
 * by how much the surface faces the light. The fragment stage builds a tangent frame per fragment
 * and adds a clamped, Fresnel-weighted specular term to that interpolated colour.
 */
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
    public class AshikhminShirleyShader : EmbeddedShader
    {
        public AshikhminShirleyShader()
        {
            // Listed in the same order as the layout locations 0 and 1 given in the vertex source.
            VertexAttributes.Add("inPosition");
            VertexAttributes.Add("inNormal");
            Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new(0.0f, 0.0f, 0.0f, 1.0f));
            Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new(0.0f, 0.0f, 0.0f, 1.0f));
            Vec4Uniforms["GroundColor"] = new Uniform<ColorVector4f>("GroundColor", new(1.0f, 0.8f, 0.4f, 1.0f));
            Vec4Uniforms["SkyColor"] = new Uniform<ColorVector4f>("SkyColor", new(0.75f, 0.75f, 0.75f, 1.0f));
            Vec3Uniforms["LightPosition"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("LightPosition", new(0.0f, 1.0f, 1.0f));
            Vec3Uniforms["EyePos"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("EyePos", new(1.0f, 1.0f, 1.0f));
            // Nu and Nv are the highlight exponents along the tangent and bitangent; equal values
            // give a round highlight, and larger values make it sharper.
            FloatUniforms["Nu"] = new Uniform<float>("Nu", 45.0f);
            FloatUniforms["Nv"] = new Uniform<float>("Nv", 45.0f);

            // The vertex source declares modelViewMatrix and projectionMatrix as separate
            // uniforms, and the fragment source reads EyePos.
            SeparateModelViewProjection = true;
            NeedsEyePos = true;

            System.Text.StringBuilder stringBuilder = new();

            stringBuilder.Append("#version 330 core \n");
            stringBuilder.Append("uniform mat4 modelViewMatrix; \n");
            stringBuilder.Append("uniform mat4 projectionMatrix; \n");
            stringBuilder.Append("uniform vec4 inColor; \n");
            stringBuilder.Append("uniform vec4 inColorBack; \n");
            stringBuilder.Append("uniform vec4 GroundColor; \n");
            stringBuilder.Append("uniform vec4 SkyColor; \n");
            stringBuilder.Append("uniform vec3 LightPosition; \n");
            stringBuilder.Append("layout(location = 0)in vec3 inPosition; \n");
            stringBuilder.Append("layout(location = 1)in vec3 inNormal; \n");
            stringBuilder.Append("out vec3 vertColor; \n");
            stringBuilder.Append("out vec3 vertNorm; \n");
            stringBuilder.Append("out vec3 vertWorldPos; \n");
            stringBuilder.Append("out vec3 vertLightDir; \n");
            stringBuilder.Append("void main(void) \n");
            stringBuilder.Append("{ \n");
            stringBuilder.Append("  gl_PointSize = 6.0f; \n");
            // Only the model-view matrix is applied, so this position and the LightPosition and
            // EyePos compared against it are in model-view space.
            stringBuilder.Append("  vertWorldPos = (modelViewMatrix * vec4(inPosition, 1.0f)).xyz; \n");
            stringBuilder.Append("  gl_Position = projectionMatrix * vec4(vertWorldPos, 1.0); \n");
            // A w of 0 drops the translation, so only rotation and scale reach the normal.
            stringBuilder.Append("  vertNorm = (modelViewMatrix * vec4(inNormal, 0.0)).xyz; \n");
            stringBuilder.Append("  vertLightDir = normalize(LightPosition - vertWorldPos); \n");
            // The dot product in [-1, 1] is mapped to [0, 1]: facing the light gives inColor,
            // facing away gives GroundColor, and a dot of 0 gives an even 50/50 blend.
            stringBuilder.Append("  vertColor = mix(GroundColor, inColor, dot(vertNorm, vertLightDir) * 0.5 + 0.5).rgb; \n");
            stringBuilder.Append("  vertNorm = normalize(vertNorm); \n");
            stringBuilder.Append("}");
            VertexShader = stringBuilder.ToString();

            // The builder is reused for the fragment source, so it must be emptied first.
            stringBuilder.Clear();

            // Fragment shader:
            stringBuilder.Append("#version 330 core        \n");
            stringBuilder.Append("uniform vec3 EyePos; \n");
            stringBuilder.Append("uniform float Nu; \n");
            stringBuilder.Append("uniform float Nv; \n");
            stringBuilder.Append("in vec3 vertColor;       \n");
            stringBuilder.Append("in vec3 vertNorm;        \n");
            stringBuilder.Append("in vec3 vertWorldPos;        \n");
            stringBuilder.Append("in vec3 vertLightDir; \n");
            stringBuilder.Append("out vec4 fragColor;      \n");
            stringBuilder.Append("void main(void) \n");
            stringBuilder.Append("{      \n");
            stringBuilder.Append("  vec3 n = vertNorm;    \n");
            stringBuilder.Append("  vec3 l = normalize(vertLightDir);    \n");
            stringBuilder.Append("  vec3 v = normalize(EyePos - vertWorldPos);    \n");
            stringBuilder.Append("  vec3 h = normalize(l + v);      \n");
            stringBuilder.Append("  vec3 epsilon = abs(n.x) > 0.9f ? vec3(0.0f, 1.0f, 0.0f) : vec3(1.0f, 0.0f, 0.0f );  \n");
            // The x axis builds the tangent frame, except for a normal close to x, where the y axis
            // is used so the cross product does not vanish.
            stringBuilder.Append("  vec3 tangent = normalize(cross(n, epsilon));\n");
            // Crossing n with the tangent gives a third axis perpendicular to both, completing the
            // frame.
            stringBuilder.Append("  vec3 bitangent = normalize(cross(n, tangent));       \n");
            stringBuilder.Append("  float VdotN = dot(v, n); \n");
            stringBuilder.Append("  float LdotN = dot(l, n); \n");
            stringBuilder.Append("  float HdotN = dot(h, n); \n");
            stringBuilder.Append("  float HdotL = dot(h, l);        \n");
            stringBuilder.Append("  float HdotT = dot(h, tangent);  \n");
            stringBuilder.Append("  float HdotB = dot(h, bitangent);\n");
            stringBuilder.Append("  vec3 Rs = vec3(0.3f);        \n");
            stringBuilder.Append("  vec3 diffuse = vertColor; \n");
            // Weights the squared half-vector components along the tangent and bitangent; with a
            // unit frame, dividing by 1 - HdotN² turns this into a blend of Nu and Nv, so with
            // both at 45 the exponent is exactly 45.
            stringBuilder.Append("  float ps_num_exp = Nu * HdotT * HdotT + Nv * HdotB * HdotB;\n");
            stringBuilder.Append("  ps_num_exp /= (1.0f - HdotN * HdotN);    \n");
            // With the defaults this is sqrt(46 * 46) = 46.
            stringBuilder.Append("  float Ps_num = sqrt((Nu + 1) * (Nv + 1));       \n");
            stringBuilder.Append("  Ps_num *= pow(HdotN, ps_num_exp);      \n");
            // The denominator is 8π · (h·l) · max(l·n, v·n).
            stringBuilder.Append("  float Ps_den = 8.0f * 3.14159f * HdotL;  \n");
            stringBuilder.Append("  Ps_den *= max(LdotN, VdotN);  \n");
            stringBuilder.Append("  vec3 specular = Rs * (Ps_num / Ps_den);  \n");
            // Schlick Fresnel weighting with Rs = 0.3: at HdotL = 1 the factor is 0.3, and at
            // HdotL = 0 it rises to 1.
            stringBuilder.Append("  specular *= (Rs + (1.0f - Rs) * pow(1.0f - HdotL, 5.0f));       \n");
            // Only the specular term is clamped to [0, 1] before the diffuse colour is added, and
            // alpha is fixed at 1.
            stringBuilder.Append("  specular = clamp(specular, 0.0, 1.0);  \n");
            stringBuilder.Append("  fragColor = vec4(diffuse + specular, 1.0);        \n");
            stringBuilder.Append("}");
            FragmentShader = stringBuilder.ToString();
        }
    }
}
