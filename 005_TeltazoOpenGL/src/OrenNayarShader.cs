/*
 * Builds a shader pair that shades the front colour with an Oren-Nayar diffuse term, a back-light
 * and rim glow, and a fixed shadow tint, then sums and clamps them. After that sum, three tests
 * can replace the colour in turn: a fragment with no direct light, FullDiffuse above 0.99, and a
 * normal whose eye-space z is negative. A later test overrides an earlier one. The constructor
 * registers three attribute names and the uniform defaults before building the vertex and fragment
 * strings with one reused StringBuilder.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.OpenGL
{
    public class OrenNayarShader : EmbeddedShader
    {
        public OrenNayarShader() : base()
        {
            VertexAttributes.Add("inPosition");
            VertexAttributes.Add("inNormal");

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
            NeedsEyePos = true;

            StringBuilder builder = new StringBuilder();
            builder.Append("#version 330 core \n");
            builder.Append("uniform mat4 modelViewMatrix; \n");
            builder.Append("uniform mat4 projectionMatrix; \n");
            builder.Append("uniform vec3 LightPosition; \n");
            builder.Append("layout(location = 0)in vec3 inPosition; \n");
            builder.Append("layout(location = 1)in vec3 inNormal; \n");
            builder.Append("out vec3 vertNorm; \n");
            builder.Append("out vec3 vertWorldPos; \n");
            builder.Append("out vec3 vertLightDir; \n");
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  gl_PointSize = 6.0f; \n");
            builder.Append("  vertWorldPos = (modelViewMatrix * vec4(inPosition, 1.0f)).xyz; \n");
            builder.Append("  gl_Position = projectionMatrix * vec4(vertWorldPos, 1.0); \n");
            // A w of 0 ignores translation, so vertNorm is an eye-space direction. The back-face
            // test at the end depends on this.
            builder.Append("  vertNorm = normalize(modelViewMatrix * vec4(inNormal, 0.0)).xyz; \n");
            builder.Append("  vertLightDir = normalize(LightPosition); \n");
            builder.Append("}");
            VertexShader = builder.ToString();

            builder.Clear();

            builder.Append("#version 330 core        \n");
            builder.Append("uniform vec3  EyePos; \n");
            builder.Append("uniform float RoughnessSquaredON; \n");
            builder.Append("uniform float RoughnessSquaredCT; \n");
            builder.Append("uniform vec4  inColor; \n");
            builder.Append("uniform vec4  inColorBack; \n");
            builder.Append("uniform float ReflectanceAtNormIncidence; \n");
            builder.Append("uniform float FullDiffuse; \n");
            builder.Append("uniform vec3  Ambient; \n");
            builder.Append("in vec3 vertNorm;        \n");
            builder.Append("in vec3 vertWorldPos;        \n");
            builder.Append("in vec3 vertLightDir; \n");
            builder.Append("out vec4 fragColor;      \n");
            builder.Append("void main(void) \n");
            builder.Append("{      \n");
            builder.Append("  vec3 n = vertNorm;    \n");
            builder.Append("  vec3 l = vertLightDir;    \n");
            // Because vertWorldPos is in eye space, EyePos is compared in that space too. Its
            // default is (1,1,1).
            builder.Append("  vec3 v = normalize(EyePos - vertWorldPos);    \n");
            builder.Append("  vec3 h = normalize(l + v);    \n");
            builder.Append("  float vDotN = clamp(dot(v, n), 0, 1); \n");
            builder.Append("  float vDotH = clamp(dot(v, h), 0, 1); \n");
            // All three dots are clamped to [0,1], which keeps the acos results below in [0, π/2].
            builder.Append("  float lDotN = clamp(dot(l, n), 0, 1); \n");
            builder.Append("  float hDotN = clamp(dot(normalize(v + l - vertWorldPos), n), 0, 1); \n");
            // gamma dots the parts of v and l that lie in the tangent plane, each vector having
            // its component along n removed. It is positive when both lean the same way around the
            // normal, and max(0, gamma) below discards the opposite case.
            builder.Append("  float gamma = dot(v - n * vDotN, l - n * lDotN);    \n");
            builder.Append("  float acosVN = acos(vDotN); \n");
            builder.Append("  float acosLN = acos(lDotN); \n");
            builder.Append("  float alpha = max(acosVN, acosLN);    \n");
            builder.Append("  float beta  = min(acosVN, acosLN);    \n");
            // alpha is the larger of the two angles to the normal and beta the smaller, as the
            // Oren-Nayar C term requires.
            builder.Append("  float C = sin(alpha) * tan(beta);       \n");
            // With the default 0.005, A = 1 - 0.5*0.005/0.575 ≈ 0.9957. B on the next line is
            // 0.45*0.005/0.095 ≈ 0.0237, so at the default roughness the diffuse factor stays
            // close to A.
            builder.Append("  float A = 1.0f - 0.5f * (RoughnessSquaredON / (RoughnessSquaredON + 0.57f));    \n");
            builder.Append("  float B = 0.45f * (RoughnessSquaredON / (RoughnessSquaredON + 0.09));    \n");
            builder.Append("  vec3 diffuse = vec3((A + B * max(0.0f, gamma) * C));    \n");
            // vertLightDir comes from one normalized uniform, so its length is 1 and attenuation
            // works out to 0.5.
            builder.Append("  float attenuation = (1.0f / length(vertLightDir)) * 0.5f;// * 0.2;       \n");
            builder.Append("  float materialThickness = 0.2; \n");
            // This is nonzero only when the light arrives from behind the surface, that is when
            // dot(-n, l) > 0, and it is at most 0.2.
            builder.Append("  float thicknessConst = materialThickness * max(0, dot(-n, l)); \n");
            builder.Append("  vec3 indirectLightComponent = vec3(thicknessConst, thicknessConst, thicknessConst);       \n");
            // A scalar added to all three channels, ranging from 0 when -v matches -l to 0.2 when
            // -v matches l.
            builder.Append("  indirectLightComponent += (materialThickness * (dot(-v, l) * 0.5 + 0.5));   \n");
            builder.Append("  indirectLightComponent *= attenuation;       \n");
            // All three channels are rebuilt from red alone. For example, a red of 0.2 becomes
            // (0.18, 0.2, 0.22).
            builder.Append("  indirectLightComponent.rgb = vec3(indirectLightComponent.r * 0.9, indirectLightComponent.r, indirectLightComponent.r * 1.1); \n");
            // The rim is 0 while vDotN is at least 0.5 and reaches 1 where the view grazes the
            // surface at vDotN = 0.
            builder.Append("  vec3 rim = vec3(smoothstep(0.5f, 1.0f, 1 - vDotN)); \n");
            builder.Append("  float geoNume  = 2.0f * hDotN;    \n");
            builder.Append("  float geoDenom = vDotH;  \n");
            builder.Append("  float geoB = (geoNume * vDotN) / geoDenom;    \n");
            builder.Append("  float geoC = (geoNume * lDotN) / geoDenom;    \n");
            builder.Append("  float geo  = min(1.0f, min(geoB, geoC));    \n");
            builder.Append("  float roughnessA = 1.0f / (4.0f * RoughnessSquaredCT * pow(hDotN, 4));    \n");
            builder.Append("  float roughnessB = hDotN * hDotN - 1.0f;    \n");
            builder.Append("  float roughnessC = RoughnessSquaredCT * hDotN * hDotN;    \n");
            builder.Append("  float roughness = roughnessA * exp(roughnessB / roughnessC);    \n");
            builder.Append("  float fresnel = ReflectanceAtNormIncidence + pow(1.0f - vDotH, 5.0f) * (1.0f - ReflectanceAtNormIncidence);    \n");
            builder.Append("  vec3 specular = vec3(fresnel * geo * roughness) / (vDotN * lDotN);    \n");
            builder.Append("  specular.x = 0; \n");
            builder.Append("  specular.y = 0; \n");
            builder.Append("  specular.z = 0; \n");
            // lDotN is already clamped, so outOfShadow is simply lDotN.
            builder.Append("  float outOfShadow = max(0.0f, lDotN); \n");
            // Red is lifted by 5%. FullDiffuse blends shaded and flat colour: at 0.5, half the lit
            // diffuse is scaled by outOfShadow, and half of inColor is added without that scale.
            builder.Append("  vec3 lit = clamp(outOfShadow * (vec3(1.05 * inColor.r, inColor.gb) * diffuse * (1.0f - FullDiffuse) + specular) + inColor.rgb * FullDiffuse, 0, 1); \n");
            // The fixed tint grows as the light turns away. At lDotN = 0 it adds (0.136, 0.0676,
            // 0.0186).
            builder.Append("\tvec3 shadow = clamp((1 - outOfShadow) * vec3(0.136f, 0.0676f, 0.0186f), 0, 1); \n");
            // Rim and indirect light contribute only 5% of their value.
            builder.Append("\tvec3 indirect = clamp((rim + indirectLightComponent) * 0.05f, 0, 1); \n");
            builder.Append("  fragColor = vec4(clamp(lit + shadow + indirect + Ambient, 0, 1), inColor.a); \n");
            // When the light lies at or behind the tangent plane, the lit sum is replaced by
            // inColor scaled from 0.1 (light in the plane) up to 0.7 (light straight behind).
            builder.Append("\tif (outOfShadow == 0.0f) {   \n");
            builder.Append("      float lDotN2 = 0.6 * clamp(-dot(l, n), 0, 1) + 0.1; \n");
            builder.Append("\t\tfragColor = vec4(inColor.r*lDotN2, inColor.g*lDotN2, inColor.b*lDotN2, inColor.a); \n");
            builder.Append("\t}\t\t\t\n");
            // A FullDiffuse of 1 gives flat inColor, but the back-face test below still wins.
            builder.Append("\tif (FullDiffuse > 0.99f) {   \n");
            builder.Append("\t\tfragColor = inColor; \n");
            builder.Append("\t}\t\t\t\n");
            builder.Append("\tif (vertNorm.z < 0.0f) {   \n");
            builder.Append("      float lDotN2 = 0.6 * clamp(-dot(l, n), 0, 1) + 0.1; \n");
            // Back faces take their RGB from inColorBack, dimmed the same way as at 261, but keep
            // inColor's alpha.
            builder.Append("\t\tfragColor = vec4(inColorBack.r*lDotN2, inColorBack.g*lDotN2, inColorBack.b*lDotN2, inColor.a); \n");
            builder.Append("\t}\t\t\t\n");
            builder.Append("}    \n");
            FragmentShader = builder.ToString();
        }
    }
}
