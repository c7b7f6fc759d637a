/*
 * Builds a GLSL 3.30 surface-lighting program. It mixes a rough-diffuse term, a bank of
 * fixed-direction specular highlights, a tinted shadow color, rim and thickness-based indirect
 * light, and an ambient offset. The constructor registers three attributes and the color, light,
 * eye and material uniforms with their defaults. It then writes the vertex and fragment source
 * through one StringBuilder, taking the vertex text with ToString before Clear. The vertex stage
 * outputs the position after modelViewMatrix, a normal and a normalized light direction, and the
 * fragment stage combines them against a fixed +z view direction.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.OpenGL
{
    public class PhongShader : EmbeddedShader
    {
        public PhongShader()
        {
            VertexAttributes.Add("inPosition");
            VertexAttributes.Add("inNormal");
            // The order matches layout locations 0, 1 and 2 in the vertex shader.
            VertexAttributes.Add("inTextCoord");

            Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0, 0, 0, 1));
            Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0, 0, 0, 1));
            // The default light direction (0,0,-1) points away from a +z viewer. A face toward the
            // viewer therefore gets lDotN of 0 and takes the back-lit branch at the end of the
            // fragment shader.
            Vec3Uniforms["LightPosition"] = new Uniform<IwVector3f>("LightPosition", new IwVector3f(0, 0, -1));
            Vec3Uniforms["EyePos"] = new Uniform<IwVector3f>("EyePos", new IwVector3f(0, 0, 1));
            Vec3Uniforms["Ambient"] = new Uniform<IwVector3f>("Ambient", new IwVector3f(0, 0, 0));
            // Feeds the A and B diffuse coefficients. With 0.005, A ≈ 0.9957 and B ≈ 0.0237, so
            // the diffuse factor stays close to 1.
            FloatUniforms["RoughnessSquaredON"] = new Uniform<float>("RoughnessSquaredON", 0.005f);
            FloatUniforms["RoughnessSquaredCT"] = new Uniform<float>("RoughnessSquaredCT", 0.72f);
            FloatUniforms["ReflectanceAtNormIncidence"] = new Uniform<float>("ReflectanceAtNormIncidence", 0.5f);
            // This fraction of inColor is added unlit everywhere, and the lit diffuse part is
            // scaled by 1 minus it. The default 0.3 therefore splits the diffuse color 70/30.
            FloatUniforms["FullDiffuse"] = new Uniform<float>("FullDiffuse", 0.3f);
            SeparateModelViewProjection = true;
            // Set because both shader stages declare an EyePos uniform.
            NeedsEyePos = true;

            StringBuilder vertexShader = new StringBuilder();
            vertexShader.Append("#version 330 core \n");
            vertexShader.Append("uniform mat4 modelViewMatrix; \n");
            vertexShader.Append("uniform mat4 projectionMatrix; \n");
            vertexShader.Append("uniform vec3 LightPosition; \n");
            vertexShader.Append("uniform vec3 EyePos; \n");
            vertexShader.Append("layout(location = 0)in vec3 inPosition; \n");
            vertexShader.Append("layout(location = 1)in vec3 inNormal; \n");
            vertexShader.Append("layout(location = 2)in vec3 inTextCoord; \n");
            vertexShader.Append("out vec3 vertNorm; \n");
            vertexShader.Append("out vec3 vertWorldPos; \n");
            vertexShader.Append("out vec3 vertTextCoord; \n");
            vertexShader.Append("out vec3 vertLightDir; \n");
            vertexShader.Append("out vec3 eyeWorldPos; \n");
            vertexShader.Append("void main(void) \n");
            vertexShader.Append("{ \n");
            // A fixed 6-pixel size that only matters when the mesh is drawn as points.
            vertexShader.Append("  gl_PointSize = 6.0f; \n");
            // This holds the position after modelViewMatrix only. Projecting it on the next line
            // gives the same result as projection × modelView × position.
            vertexShader.Append("  vertWorldPos = (modelViewMatrix * vec4(inPosition, 1.0f)).xyz; \n");
            vertexShader.Append("  gl_Position = projectionMatrix * vec4(vertWorldPos, 1.0); \n");
            // EyePos goes through the same modelViewMatrix as the vertices, so both end up in one
            // space.
            vertexShader.Append("  eyeWorldPos = (modelViewMatrix * vec4(EyePos, 1.0f)).xyz;  \n");
            // A w of 0 drops the translation part of the matrix. With an affine modelViewMatrix
            // the product keeps w at 0, so normalizing the vec4 also leaves its xyz at unit
            // length.
            vertexShader.Append("  vertNorm = normalize(modelViewMatrix * vec4(inNormal, 0.0)).xyz; \n");
            vertexShader.Append("  vertTextCoord = inTextCoord; \n");
            // LightPosition is used as a direction, is not transformed by any matrix, and is the
            // same at every vertex. Each fragment therefore receives this same unit vector.
            vertexShader.Append("  vertLightDir = normalize(LightPosition); \n");
            vertexShader.Append("}");

            VertexShader = vertexShader.ToString();

            vertexShader.Clear();

            vertexShader.Append("#version 330 core        \n");
            vertexShader.Append("uniform vec3  EyePos; \n");
            vertexShader.Append("uniform float RoughnessSquaredON; \n");
            vertexShader.Append("uniform float RoughnessSquaredCT; \n");
            vertexShader.Append("uniform vec4  inColor; \n");
            vertexShader.Append("uniform vec4  inColorBack; \n");
            vertexShader.Append("uniform float ReflectanceAtNormIncidence; \n");
            vertexShader.Append("uniform float FullDiffuse; \n");
            vertexShader.Append("uniform vec3  Ambient; \n");
            vertexShader.Append("in vec3 vertNorm;        \n");
            vertexShader.Append("in vec3 vertWorldPos;        \n");
            vertexShader.Append("in vec3 vertTextCoord; \n");
            vertexShader.Append("in vec3 vertLightDir; \n");
            vertexShader.Append("in vec3 eyeWorldPos; \n");
            vertexShader.Append("out vec4 fragColor;      \n");
            vertexShader.Append("void main(void) \n");
            vertexShader.Append("{      \n");
            vertexShader.Append("  vec3 n = vertNorm;    \n");
            vertexShader.Append("  vec3 l = vertLightDir;    \n");
            // v points along +z for every fragment, whatever the fragment's position or EyePos. As
            // a result, dot(x, v) below is simply x.z.
            vertexShader.Append("  vec3 v = normalize(vec3(0,0,1));    \n");
            vertexShader.Append("  vec3 h = normalize(l + v);    \n");
            // 28 fixed directions in four rows of seven, with y = 0, 1, 3 and -1. Each row uses
            // the same seven x,z pairs. They feed only the specular sum.
            vertexShader.Append("  vec3 l1 = normalize(vec3(-1,0,-1));    \n");
            vertexShader.Append("  vec3 l2 = normalize(vec3(-1,0,0));    \n");
            vertexShader.Append("  vec3 l3 = normalize(vec3(-1,0,1));    \n");
            vertexShader.Append("  vec3 l4 = normalize(vec3(1,0,-1));    \n");
            vertexShader.Append("  vec3 l5 = normalize(vec3(1,0,0));   \n");
            vertexShader.Append("  vec3 l6 = normalize(vec3(1,0,1));   \n");
            vertexShader.Append("  vec3 l7 = normalize(vec3(0,0,1));   \n");
            vertexShader.Append("  vec3 l21 = normalize(vec3(-1,1,-1));    \n");
            vertexShader.Append("  vec3 l22 = normalize(vec3(-1,1,0));    \n");
            vertexShader.Append("  vec3 l23 = normalize(vec3(-1,1,1));    \n");
            vertexShader.Append("  vec3 l24 = normalize(vec3(1,1,-1));    \n");
            vertexShader.Append("  vec3 l25 = normalize(vec3(1,1,0));   \n");
            vertexShader.Append("  vec3 l26 = normalize(vec3(1,1,1));   \n");
            vertexShader.Append("  vec3 l27 = normalize(vec3(0,1,1));   \n");
            vertexShader.Append("  vec3 l31 = normalize(vec3(-1,3,-1));    \n");
            vertexShader.Append("  vec3 l32 = normalize(vec3(-1,3,0));    \n");
            vertexShader.Append("  vec3 l33 = normalize(vec3(-1,3,1));    \n");
            vertexShader.Append("  vec3 l34 = normalize(vec3(1,3,-1));    \n");
            vertexShader.Append("  vec3 l35 = normalize(vec3(1,3,0));   \n");
            vertexShader.Append("  vec3 l36 = normalize(vec3(1,3,1));   \n");
            vertexShader.Append("  vec3 l37 = normalize(vec3(0,3,1));   \n");
            vertexShader.Append("  vec3 l41 = normalize(vec3(-1,-1,-1));    \n");
            vertexShader.Append("  vec3 l42 = normalize(vec3(-1,-1,0));    \n");
            vertexShader.Append("  vec3 l43 = normalize(vec3(-1,-1,1));    \n");
            vertexShader.Append("  vec3 l44 = normalize(vec3(1,-1,-1));    \n");
            vertexShader.Append("  vec3 l45 = normalize(vec3(1,-1,0));   \n");
            vertexShader.Append("  vec3 l46 = normalize(vec3(1,-1,1));   \n");
            vertexShader.Append("  vec3 l47 = normalize(vec3(0,-1,1));   \n");
            // All four cosines are clamped to [0,1], so the acos calls below return angles from 0
            // to π/2.
            vertexShader.Append("  float vDotN = clamp(dot(v, n), 0, 1); \n");
            vertexShader.Append("  float vDotH = clamp(dot(v, h), 0, 1); \n");
            vertexShader.Append("  float lDotN = clamp(dot(l, n), 0, 1); \n");
            // This half-vector-like direction also subtracts the fragment's view-space position,
            // so hDotN changes across even a flat face.
            vertexShader.Append("  float hDotN = clamp(dot(normalize(v + l - vertWorldPos), n), 0, 1); \n");
            // gamma is the dot product of v and l after removing their components along n, that
            // is, their unnormalized projections onto the tangent plane. With v equal to n, the
            // first projection is zero and gamma is 0.
            vertexShader.Append("  float gamma = dot(v - n * vDotN, l - n * lDotN);    \n");
            vertexShader.Append("  float acosVN = acos(vDotN); \n");
            vertexShader.Append("  float acosLN = acos(lDotN); \n");
            // alpha and beta are the larger and smaller of the view and light angles from the
            // normal. They take the Oren–Nayar form used with A, B and C.
            vertexShader.Append("  float alpha = max(acosVN, acosLN);    \n");
            vertexShader.Append("  float beta  = min(acosVN, acosLN);    \n");
            vertexShader.Append("  float C = sin(alpha) * tan(beta);       \n");
            // With the default 0.005: A = 1 − 0.5 × 0.005/0.575 ≈ 0.9957 and B = 0.45 ×
            // 0.005/0.095 ≈ 0.0237.
            vertexShader.Append("  float A = 1.0f - 0.5f * (RoughnessSquaredON / (RoughnessSquaredON + 0.57f));    \n");
            vertexShader.Append("  float B = 0.45f * (RoughnessSquaredON / (RoughnessSquaredON + 0.09));    \n");
            // Head-on viewing (vDotN = 1) makes gamma 0, so the diffuse factor is just A.
            vertexShader.Append("  vec3 diffuse = vec3((A + B * max(0.0f, gamma) * C));    \n");
            // vertLightDir arrives as a unit vector, so this works out to 0.5.
            vertexShader.Append("  float attenuation = (1.0f / length(vertLightDir)) * 0.5f;// * 0.2;       \n");
            vertexShader.Append("  float materialThickness = 0.2; \n");
            // Worked example with n = (0,0,1) and the default light (0,0,-1). thicknessConst =
            // 0.2, the next line adds 0.2 × (1 × 0.5 + 0.5) = 0.2, and attenuation halves the 0.4
            // to 0.2. The tint then gives (0.18, 0.2, 0.22).
            vertexShader.Append("  float thicknessConst = materialThickness * max(0, dot(-n, l)); \n");
            vertexShader.Append("  vec3 indirectLightComponent = vec3(thicknessConst, thicknessConst, thicknessConst);       \n");
            vertexShader.Append("  indirectLightComponent += (materialThickness * (dot(-v, l) * 0.5 + 0.5));   \n");
            vertexShader.Append("  indirectLightComponent *= attenuation;       \n");
            // All three channels are rebuilt from red alone, at 0.9, 1 and 1.1 times red.
            vertexShader.Append("  indirectLightComponent.rgb = vec3(indirectLightComponent.r * 0.9, indirectLightComponent.r, indirectLightComponent.r * 1.1); \n");
            // Rim is 0 until 1 − vDotN reaches 0.5 (about 60° from the view direction) and rises
            // to 1 at grazing angles. A face seen head-on gets none.
            vertexShader.Append("  vec3 rim = vec3(smoothstep(0.5f, 1.0f, 1 - vDotN)); \n");
            vertexShader.Append("  float geoNume  = 2.0f * hDotN;    \n");
            vertexShader.Append("  float geoDenom = vDotH;  \n");
            vertexShader.Append("  float geoB = (geoNume * vDotN) / geoDenom;    \n");
            vertexShader.Append("  float geoC = (geoNume * lDotN) / geoDenom;    \n");
            // A geometry factor of the form min(1, 2(H·N)(V·N)/(V·H), 2(H·N)(L·N)/(V·H)).
            vertexShader.Append("  float geo  = min(1.0f, min(geoB, geoC));    \n");
            // Together with the next three lines, this forms a Beckmann-style distribution:
            // exp((cos² − 1)/(m² cos²)) divided by 4 m² cos⁴, with m² taken from
            // RoughnessSquaredCT.
            vertexShader.Append("  float roughnessA = 1.0f / (4.0f * RoughnessSquaredCT * pow(hDotN, 4));    \n");
            vertexShader.Append("  float roughnessB = hDotN * hDotN - 1.0f;    \n");
            vertexShader.Append("  float roughnessC = RoughnessSquaredCT * hDotN * hDotN;    \n");
            vertexShader.Append("  float roughness = roughnessA * exp(roughnessB / roughnessC);    \n");
            // A Schlick-form Fresnel term. It equals ReflectanceAtNormIncidence (default 0.5) when
            // vDotH is 1 and rises to 1 when vDotH is 0.
            vertexShader.Append("  float fresnel = ReflectanceAtNormIncidence + pow(1.0f - vDotH, 5.0f) * (1.0f - ReflectanceAtNormIncidence);    \n");
            // Each fixed direction is reflected about n. Because v is +z, the dot with v below is
            // the reflected vector's z component.
            vertexShader.Append("  vec3 reflect1 = reflect(-l1, n);    \n");
            vertexShader.Append("  vec3 reflect2 = reflect(-l2, n);    \n");
            vertexShader.Append("  vec3 reflect3 = reflect(-l3, n);    \n");
            vertexShader.Append("  vec3 reflect4 = reflect(-l4, n);    \n");
            vertexShader.Append("  vec3 reflect5 = reflect(-l5, n);    \n");
            vertexShader.Append("  vec3 reflect6 = reflect(-l6, n);    \n");
            vertexShader.Append("  vec3 reflect7 = reflect(-l7, n);    \n");
            vertexShader.Append("  vec3 reflect21 = reflect(-l21, n);    \n");
            vertexShader.Append("  vec3 reflect22 = reflect(-l22, n);    \n");
            vertexShader.Append("  vec3 reflect23 = reflect(-l23, n);    \n");
            vertexShader.Append("  vec3 reflect24 = reflect(-l24, n);    \n");
            vertexShader.Append("  vec3 reflect25 = reflect(-l25, n);    \n");
            vertexShader.Append("  vec3 reflect26 = reflect(-l26, n);    \n");
            vertexShader.Append("  vec3 reflect27 = reflect(-l27, n);    \n");
            vertexShader.Append("  vec3 reflect31 = reflect(-l31, n);    \n");
            vertexShader.Append("  vec3 reflect32 = reflect(-l32, n);    \n");
            vertexShader.Append("  vec3 reflect33 = reflect(-l33, n);    \n");
            vertexShader.Append("  vec3 reflect34 = reflect(-l34, n);    \n");
            vertexShader.Append("  vec3 reflect35 = reflect(-l35, n);    \n");
            vertexShader.Append("  vec3 reflect36 = reflect(-l36, n);    \n");
            vertexShader.Append("  vec3 reflect37 = reflect(-l37, n);    \n");
            vertexShader.Append("  vec3 reflect41 = reflect(-l41, n);    \n");
            vertexShader.Append("  vec3 reflect42 = reflect(-l42, n);    \n");
            vertexShader.Append("  vec3 reflect43 = reflect(-l43, n);    \n");
            vertexShader.Append("  vec3 reflect44 = reflect(-l44, n);    \n");
            vertexShader.Append("  vec3 reflect45 = reflect(-l45, n);    \n");
            vertexShader.Append("  vec3 reflect46 = reflect(-l46, n);    \n");
            vertexShader.Append("  vec3 reflect47 = reflect(-l47, n);    \n");
            // The exponent 100 keeps each highlight tight. A reflected z of 0.707 (45° off)
            // contributes about 9e-16, while exact alignment contributes 1. For n = (0,0,1), only
            // l7 reflects straight onto v, giving spec7 = 1.
            vertexShader.Append("  float spec1 = pow(max(dot(reflect1, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec2 = pow(max(dot(reflect2, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec3 = pow(max(dot(reflect3, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec4 = pow(max(dot(reflect4, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec5 = pow(max(dot(reflect5, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec6 = pow(max(dot(reflect6, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec7 = pow(max(dot(reflect7, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec21 = pow(max(dot(reflect21, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec22 = pow(max(dot(reflect22, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec23 = pow(max(dot(reflect23, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec24 = pow(max(dot(reflect24, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec25 = pow(max(dot(reflect25, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec26 = pow(max(dot(reflect26, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec27 = pow(max(dot(reflect27, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec31 = pow(max(dot(reflect31, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec32 = pow(max(dot(reflect32, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec33 = pow(max(dot(reflect33, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec34 = pow(max(dot(reflect34, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec35 = pow(max(dot(reflect35, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec36 = pow(max(dot(reflect36, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec37 = pow(max(dot(reflect37, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec41 = pow(max(dot(reflect41, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec42 = pow(max(dot(reflect42, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec43 = pow(max(dot(reflect43, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec44 = pow(max(dot(reflect44, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec45 = pow(max(dot(reflect45, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec46 = pow(max(dot(reflect46, v), 0.0), 100.0); \n");
            vertexShader.Append("  float spec47 = pow(max(dot(reflect47, v), 0.0), 100.0); \n");
            // The 28 highlights are summed into one grey value for all three channels. The sum is
            // only bounded by the clamp inside lit.
            vertexShader.Append("  vec3 specular = vec3(0,0,0);   \n");
            vertexShader.Append("  specular.x = spec1 + spec2 + spec3 + spec4 + spec5 + spec6 + spec7; \n");
            vertexShader.Append("  specular.x = specular.x + spec21 + spec22 + spec23 + spec24 + spec25 + spec26 + spec27; \n");
            vertexShader.Append("  specular.x = specular.x + spec31 + spec32 + spec33 + spec34 + spec35 + spec36 + spec37; \n");
            vertexShader.Append("  specular.x = specular.x + spec41 + spec42 + spec43 + spec44 + spec45 + spec46 + spec47; \n");
            vertexShader.Append("  specular.y = specular.x;   \n");
            vertexShader.Append("  specular.z = specular.x;   \n");
            // lDotN is already clamped to [0,1], so this equals it. It is 0 wherever the normal is
            // perpendicular to or faces away from vertLightDir.
            vertexShader.Append("  float outOfShadow = max(0.0f, lDotN); \n");
            // The diffuse part uses inColor with red raised by 5 percent and is scaled by 1 −
            // FullDiffuse. Specular is added, and both are weighted by outOfShadow. inColor ×
            // FullDiffuse is then added regardless of the light, so at outOfShadow 0 this is 0.3 ×
            // inColor by default.
            vertexShader.Append("  vec3 lit = clamp(outOfShadow * (vec3(1.05 * inColor.r, inColor.gb) * diffuse * (1.0f - FullDiffuse) + specular) + inColor.rgb * FullDiffuse, 0, 1); \n");
            // A fixed warm dark color that grows as the surface turns from the light. It reaches
            // (0.136, 0.0676, 0.0186) at outOfShadow 0.
            vertexShader.Append("  vec3 shadow = clamp((1 - outOfShadow) * vec3(0.136f, 0.0676f, 0.0186f), 0, 1); \n");
            // Rim and indirect light are scaled to 5 percent. The head-on example above gives
            // (0.009, 0.01, 0.011).
            vertexShader.Append("  vec3 indirect = clamp((rim + indirectLightComponent) * 0.05f, 0, 1); \n");
            vertexShader.Append("    fragColor = vec4(clamp(lit + shadow + indirect + Ambient, 0, 1), inColor.a); \n");
            // When outOfShadow is exactly 0, the combined result above is replaced by a plain
            // scaled inColor.
            vertexShader.Append("  if (outOfShadow == 0.0f) {   \n");
            // The scale runs from 0.1 with the light in the tangent plane to 0.7 with the light
            // directly behind. With the default light and a face toward +z, -dot(l, n) = 1, so the
            // fragment is 0.7 × inColor.
            vertexShader.Append("        float lDotN2 = 0.6 * clamp(-dot(l, n), 0, 1) + 0.1; \n");
            vertexShader.Append("        fragColor = vec4(inColor.r*lDotN2, inColor.g*lDotN2, inColor.b*lDotN2, inColor.a); \n");
            vertexShader.Append("  }\n");
            // Alpha is set to inColor.a on both paths.
            vertexShader.Append("    fragColor = vec4(fragColor.r, fragColor.g, fragColor.b, inColor.a); \n");
            vertexShader.Append("}\n");

            FragmentShader = vertexShader.ToString();
        }
    }
}
