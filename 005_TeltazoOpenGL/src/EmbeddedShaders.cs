/*
 * Defines ready-made GLSL 3.30 shader programs, each a subclass of EmbeddedShader whose
 * constructor supplies everything it needs. Every constructor follows the same order. It registers
 * the vertex attribute names, seeds the uniform dictionaries with defaults keyed by the exact
 * uniform names in the GLSL text, and sets flags such as SeparateModelViewProjection,
 * NeedsViewMatrix, NeedsEyePos or NeedsNormalMatrix. It then builds the vertex and fragment
 * sources in one reused StringBuilder and stores them in VertexShader and FragmentShader. Because
 * the sources are plain strings, renaming a uniform or varying means changing the dictionary key
 * and every string that mentions it.
 */
namespace Teltazo.OpenGL;


/// <summary>
/// Colours each fragment with alternating stripes chosen from one component of the eye-space
/// normal, so the pattern follows surface orientation rather than position.
/// </summary>
public class ZebraShader : EmbeddedShader
{
   public ZebraShader() : base()
	{
	   VertexAttributes.Add("inPosition");
   		VertexAttributes.Add("inNormal");
		VertexAttributes.Add("inTextCoord");
		   
		Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0f, 0f, 0f, 1f)); 
		Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0f, 0f, 0f, 1f)); 
		Vec3Uniforms["ZebraColor1"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("ZebraColor1", new Teltazo.SolidsSharp.Core.IwVector3f(1f, 1f, 1f));
		Vec3Uniforms["ZebraColor2"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("ZebraColor2", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 0f, 0f));
		// VerticalStripes is used in GLSL as an index into the normal: 0 reads x and 1 reads y,
		// and 2 would read z.
		IntUniforms["VerticalStripes"] = new Uniform<int>("VerticalStripes", 0);
		// LineCount sets the stripe period to 1/LineCount of the mapped parameter; it must be
		// positive because the fragment shader divides by it.
		IntUniforms["LineCount"] = new Uniform<int>("LineCount", 10);
		FloatUniforms["FullDiffuse"] = new Uniform<float>("FullDiffuse", 0f);  
		SeparateModelViewProjection = true;
		NeedsViewMatrix = true;

	   
      System.Text.StringBuilder vert = new System.Text.StringBuilder();
	   vert.Append("#version 330 core \n");
	   vert.Append("uniform mat4 modelViewMatrix; \n");
	   vert.Append("uniform mat4 projectionMatrix; \n");
	   vert.Append("uniform mat4 viewMatrix; \n");
	   vert.Append("layout(location = 0)in vec3 inPosition; \n");
	   vert.Append("layout(location = 1)in vec3 inNormal; \n");
      vert.Append("out vec3 vertNorm; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      // gl_PointSize only has an effect when program point size is enabled in the GL state.
      vert.Append("  gl_PointSize = 6.0f; \n");
	   vert.Append("  gl_Position = projectionMatrix * (modelViewMatrix * vec4(inPosition, 1.0f)); \n");
      // A w of 0 drops the translation part of the matrix, and normalising a vec4 with w 0 gives
      // the same xyz as normalising the xyz alone.
      vert.Append("  vertNorm = normalize(modelViewMatrix * vec4(inNormal, 0.0)).xyz; \n");
      vert.Append("}");
      VertexShader = vert.ToString();
		
      vert.Clear();
      vert.Append("#version 330 core \n");
      vert.Append("uniform int  VerticalStripes; \n");
      vert.Append("uniform int  LineCount; \n");
      vert.Append("uniform vec3 ZebraColor1; \n");
      vert.Append("uniform vec3 ZebraColor2; \n");
      vert.Append("uniform vec4 inColor; \n");
      vert.Append("uniform float FullDiffuse; \n");
      vert.Append("in vec3 vertNorm; \n");
      vert.Append("out vec4 fragColor; \n");
      vert.Append("vec3 evaluate_cylindrical_zebra(int lineCount, vec3 color1, vec3 color2, float t) \n");
      vert.Append("{ \n");
      // With t in [-1,1], acos(-t) lies in [0, pi], so p runs from -0.25 to about 1.32 before
      // wrapping.
      vert.Append("  float p = (acos(-t) - 0.5f) / 2.0f; \n");
      vert.Append("  float range = 1.0f / lineCount; \n");
      // Trace with LineCount 10 and a normal component of 0: range 0.1, p = (1.5708 - 0.5)/2 =
      // 0.5354, trunc(5.354) = 5, and (0.5354 - 0.5)/0.1 = 0.354. trunc rounds toward zero, so a
      // negative p keeps a negative remainder; the first reflection then pushes it above 0.5.
      vert.Append("  p = (p - range * trunc(p / range)) / range;         // map p from [x, x+range] to [0,1] \n");
      vert.Append("  if (p < 0.25) p = 0.5f - p; \t                    // reflect f(p) from [0.25-0.5] to [0-0.25] \n");
      vert.Append("  if (p > 0.75) p = 1.5f - p; \t                    // reflect f(p) from [0.5-0.75] to [0.75-1] \n");
      vert.Append("  float B = 100.0f; \t\t                \t\t    // growth rate of the logistic function \n");
      // With B = 100 the logistic is almost a step at 0.5. For p = 0.354, x = 1/(1+e^14.6), about
      // 0, giving color1; for p = 0.6, x is about 0.99995, giving color2. After the reflections,
      // [0,0.5) shows color1 and [0.5,1) shows color2.
      vert.Append("  float x = 1.0f / (1.0f + exp(-B * (p  - 0.5f)));    // see generalized logistic function on wikipedia \n");
      vert.Append("  return mix(color1, color2, x); \n");
      vert.Append("} \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      vert.Append("  vec3 reflColor = evaluate_cylindrical_zebra(LineCount, ZebraColor1, ZebraColor2, -vertNorm[VerticalStripes]); \n");
      // FullDiffuse works as a switch: above 0.5 the stripes are replaced by flat inColor,
      // including its alpha; otherwise the stripe colour keeps inColor's alpha.
      vert.Append("\tif (FullDiffuse > 0.5f) {   \n");
      vert.Append("\t\tfragColor = inColor; \n");
      vert.Append("\t}\t\t\t\n");
      vert.Append("\telse {\t\t\t\n");
      vert.Append("\t\tfragColor = vec4(reflColor, inColor.a); \n");
      vert.Append("\t}\t\t\t\n");
      vert.Append("}");

	    FragmentShader = vert.ToString();
   }
}

/// <summary>
/// Writes the vertex normal, passed through unchanged, straight out as an RGB colour with alpha 1.
/// </summary>
public class CurvatureShader : EmbeddedShader
{
   public CurvatureShader() : base()
	{
	   VertexAttributes.Add("inPosition");
   	VertexAttributes.Add("inNormal");
		   
	   Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(1f, 0f, 0f, 1f)); 
	   Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0f, 1f, 0f, 1f)); 
	   SeparateModelViewProjection = true;
	   NeedsEyePos = true;
	   
	   System.Text.StringBuilder vert = new System.Text.StringBuilder();
	   vert.Append("#version 330 core \n");
	   vert.Append("uniform mat4 modelViewMatrix; \n");
	   vert.Append("uniform mat4 projectionMatrix; \n");
	   vert.Append("layout(location = 0)in vec3 inPosition; \n");
	   vert.Append("layout(location = 1)in vec3 inNormal; \n");
      vert.Append("out vec3 vertNorm; \n");
      vert.Append("out vec3 vertWorldPos; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      vert.Append("  gl_PointSize = 6.0f; \n");
      // The model-view position is computed once and reused for gl_Position, so projection is
      // applied to the same point that is passed on.
      vert.Append("  vertWorldPos = (modelViewMatrix * vec4(inPosition, 1.0f)).xyz; \n");
	   vert.Append("  gl_Position = projectionMatrix * vec4(vertWorldPos, 1.0); \n");
	   // The normal is not transformed, so the colours stay fixed to the mesh when the camera
	   // moves.
	   vert.Append("  vertNorm = inNormal;");
      vert.Append("}");
      VertexShader = vert.ToString();
		
	   vert.Clear();
      vert.Append("#version 330 core \n");
      vert.Append("uniform int  VerticalStripes; \n");
      vert.Append("uniform int  LineCount; \n");
      vert.Append("uniform vec3 ZebraColor1; \n");
      vert.Append("uniform vec3 ZebraColor2; \n");
      vert.Append("uniform vec4 inColor; \n");
      vert.Append("uniform float FullDiffuse; \n");
      vert.Append("in vec3 vertNorm; \n");
      vert.Append("out vec4 fragColor; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      // Normal components range from -1 to 1, and negative ones end up as 0 in a normalised
      // fixed-point framebuffer. For example, a normal of (1,0,0) renders red and (0,0,-1) renders
      // black. Interpolated normals are not renormalised here.
      vert.Append("   fragColor = vec4(vertNorm, 1.0f); \n");
      vert.Append("}");

	   FragmentShader = vert.ToString();
   }
}

/// <summary>
/// Puts each fragment into one of six colour bands by the dot product of the surface normal and
/// PlaneNormal. The band edges are at plus and minus CosineOfAngle and half of it.
/// </summary>
public class DraftAngleShader : EmbeddedShader
{
   public DraftAngleShader() : base()
	{
	   VertexAttributes.Add("inPosition");
   	VertexAttributes.Add("inNormal");
		   
	   Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0f, 0f, 1f, 1f)); 
	   Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0f, 0f, 0f, 1f)); 
	   Vec3Uniforms["PlanePoint"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("PlanePoint", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 0f, 0f));
	   Vec3Uniforms["PlaneNormal"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("PlaneNormal", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 1f, 0f));
	   Vec3Uniforms["EyePos"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("EyePos", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 0f, 1f)); 
	   Vec3Uniforms["GoodColor"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("GoodColor", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 1f, 0f)); 
	   Vec3Uniforms["ReverseColor"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("ReverseColor", new Teltazo.SolidsSharp.Core.IwVector3f(1f, 0f, 0f)); 
	   Vec3Uniforms["DraftColor1"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("DraftColor1", new Teltazo.SolidsSharp.Core.IwVector3f(1f, 0.647f, 1f)); 
	   Vec3Uniforms["DraftColor2"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("DraftColor2", new Teltazo.SolidsSharp.Core.IwVector3f(1f, 1f, 0f)); 
	   Vec3Uniforms["DraftColor3"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("DraftColor3", new Teltazo.SolidsSharp.Core.IwVector3f(0.5f, 0.5f, 1f)); 
	   Vec3Uniforms["DraftColor4"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("DraftColor4", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 1f, 1f)); 
	   // With the default 0.052 the band edges fall at -0.052, -0.026, 0, 0.026 and 0.052.
	   FloatUniforms["CosineOfAngle"] = new Uniform<float>("CosineOfAngle", .052f);   
	   FloatUniforms["FullDiffuse"] = new Uniform<float>("FullDiffuse", 0f);  
	   // Only the exact value 1 negates the dot product; any other integer leaves it as is.
	   IntUniforms["FlipDirection"] = new Uniform<int>("FlipDirection", 0); 
	   SeparateModelViewProjection = true;
	   NeedsViewMatrix = true;
	   
	   System.Text.StringBuilder vert = new System.Text.StringBuilder();
	   vert.Append("#version 330 core \n");
	   vert.Append("uniform mat4 modelViewMatrix; \n");
	   vert.Append("uniform mat4 projectionMatrix; \n");
	   vert.Append("uniform mat4 viewMatrix; \n");
	   vert.Append("layout(location = 0)in vec3 inPosition; \n");
	   vert.Append("layout(location = 1)in vec3 inNormal; \n");
      vert.Append("out vec3 vertNorm; \n");
      vert.Append("out vec3 vertWorldPos; \n");
      vert.Append("out vec3 eyeWorldVec; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      vert.Append("  gl_PointSize = 6.0f; \n");
      vert.Append("  eyeWorldVec = (modelViewMatrix * vec4(vec3(0.0f,0.0f,1.0f), 0.0f)).xyz; \n");
	   vert.Append("  gl_Position = projectionMatrix * (modelViewMatrix * vec4(inPosition, 1.0f)); \n");
      // inNormal is passed on untransformed, so PlaneNormal must be given in the same model space
      // as the mesh normals.
      vert.Append("  vertNorm = inNormal.xyz; \n");
      vert.Append("}");
      VertexShader = vert.ToString();
		
	   vert.Clear();
      vert.Append("#version 330 core \n");
      vert.Append("uniform vec3 PlanePoint; \n");
      vert.Append("uniform vec3 PlaneNormal; \n");
      vert.Append("uniform vec3 EyePos; \n");
      vert.Append("uniform vec3 GoodColor; \n");
      vert.Append("uniform vec3 ReverseColor; \n");
      vert.Append("uniform vec3 DraftColor4; \n");
      vert.Append("uniform vec3 DraftColor3; \n");
      vert.Append("uniform vec3 DraftColor2; \n");
      vert.Append("uniform vec3 DraftColor1; \n");
      vert.Append("uniform vec4 inColor; \n");
      vert.Append("uniform float FullDiffuse; \n");
      vert.Append("uniform float CosineOfAngle; \n");
      vert.Append("uniform int FlipDirection; \n");
      vert.Append("in vec3 vertNorm; \n");
      vert.Append("in vec3 eyeWorldVec; \n");
      vert.Append("out vec4 fragColor; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      vert.Append("  vec3 fixedNorm = normalize(vertNorm);     \n");
      // The plane normal is normalised in the shader, so callers may pass any non-zero length; a
      // zero vector gives an undefined result.
      vert.Append("  vec3 fixedPlaneNorm = normalize(PlaneNormal);     \n");
      vert.Append("  float normDotPlaneNorm = dot(fixedNorm, fixedPlaneNorm); \n");
      vert.Append("  if (FlipDirection == 1) {   \n");
      vert.Append("     normDotPlaneNorm = - normDotPlaneNorm; \n");
      vert.Append("  }\t\t\t\n");
      // Trace with both normals (0,1,0): the dot is 1, which is at least CosineOfAngle, so
      // GoodColor. With FlipDirection 1 it becomes -1, which is below -0.052, so ReverseColor. A
      // dot of -0.01 falls in [-0.026,0) and gives DraftColor2.
      vert.Append("  if (normDotPlaneNorm < -CosineOfAngle) {   \n");
      vert.Append(" \tfragColor = vec4(ReverseColor, 1.0f); \n");
      vert.Append("  }\t\t\t\n");
      vert.Append("  else if (normDotPlaneNorm < -CosineOfAngle/2.0f) {\t\t\t\n");
      vert.Append("  \tfragColor = vec4(DraftColor1, 1.0f); \n");
      vert.Append("  }\t\t\t\n");
      vert.Append("  else if (normDotPlaneNorm < 0.0f) {\t\t\t\n");
      vert.Append("   fragColor = vec4(DraftColor2, 1.0f); \n");
      vert.Append("  }\t\t\t\n");
      vert.Append("  else if (normDotPlaneNorm < CosineOfAngle/2.0f) {\t\t\t\n");
      vert.Append("    fragColor = vec4(DraftColor3, 1.0f); \n");
      vert.Append("  }\t\t\t\n");
      vert.Append("  else if (normDotPlaneNorm < CosineOfAngle) {\t\t\t\n");
      vert.Append("    fragColor = vec4(DraftColor4, 1.0f); \n");
      vert.Append("  }\t\t\t\n");
      vert.Append("  else {\t\t\t\n");
      vert.Append("    fragColor = vec4(GoodColor, 1.0f); \n");
      vert.Append("  }\t\t\t\n");
      // The band colour is averaged 50/50 with inColor, and alpha is forced to 1, so inColor.a
      // never affects this shader.
      vert.Append("  if (FullDiffuse > 0.5f) {   \n");
      vert.Append("    fragColor = vec4(0.5f*inColor.r + 0.5f*fragColor.x, 0.5f*inColor.g + 0.5f*fragColor.y, 0.5f*inColor.b + 0.5f*fragColor.z, 1.0f); \n");
      vert.Append("  }\t\t\t\n");
      vert.Append("}");
      
      FragmentShader = vert.ToString();
   }
}

/// <summary>
/// Brightens surfaces toward their silhouette by scaling inColor with a rim term computed from the
/// eye-space normal.
/// </summary>
public class WaxShader : EmbeddedShader
{
   public WaxShader() : base()
	{
	   VertexAttributes.Add("inPosition");
   	VertexAttributes.Add("inNormal");
		   
	   Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0.9f, 0.9f, 0.8f, 1f)); 
	   SeparateModelViewProjection = true;
	   
	   System.Text.StringBuilder vert = new System.Text.StringBuilder();
	   vert.Append("#version 330 core \n");
	   vert.Append("uniform mat4 modelViewMatrix; \n");
	   vert.Append("uniform mat4 projectionMatrix; \n");
	   // These inputs have no layout qualifier, so their locations are assigned at link time
	   // unless they are bound by name before linking.
	   vert.Append("in vec3 inPosition; \n");
	   vert.Append("in vec3 inNormal; \n");
      vert.Append("out vec3 vNormal; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
	   vert.Append("  gl_Position = projectionMatrix * modelViewMatrix * vec4(inPosition, 1.0); \n");
      // Only the upper 3x3 of the matrix rotates the normal; it is renormalised per fragment
      // because interpolation shortens it.
      vert.Append("  vNormal = mat3(modelViewMatrix) * inNormal; \n");
      vert.Append("}");
      VertexShader = vert.ToString();
		
	   vert.Clear();
      vert.Append("#version 330 core \n");
      vert.Append("uniform vec4 inColor; \n");
      vert.Append("in vec3 vNormal; \n");
      vert.Append("out vec4 fragColor; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      vert.Append("  vec3 N = normalize(vNormal); \n");
      // Example: with N·z = 0.5, fresnel = 0.5^3 = 0.125, and the colour factor is 0.5625. Facing
      // the viewer gives a factor of 0.5, and edge-on gives 1.0. abs makes back-facing normals
      // shade like front-facing ones.
      vert.Append("  float fresnel = pow(1.0 - abs(dot(N, vec3(0,0,1))), 3.0); \n");
      vert.Append("  vec3 color = inColor.rgb * (0.5 + 0.5 * fresnel); \n");
      vert.Append("  fragColor = vec4(color, inColor.a); \n");
      vert.Append("}");

	   FragmentShader = vert.ToString();
   }
}

/// <summary>
/// Computes a two-tone lighting colour per vertex from a fixed light point and blends it with
/// inColor per fragment.
/// </summary>
public class HemisphereShader : EmbeddedShader
{
   public HemisphereShader() : base()
	{
	   VertexAttributes.Add("inPosition");
   	VertexAttributes.Add("inNormal");
		   
	   Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0f, 0f, 0f, 1f)); 
	   Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0f, 0f, 0f, 1f)); 
	   SeparateModelViewProjection = true;
	   
	   System.Text.StringBuilder vert = new System.Text.StringBuilder();
	   vert.Append("#version 330 core \n");
	   vert.Append("uniform mat4 modelViewMatrix; \n");
	   vert.Append("uniform mat4 projectionMatrix; \n");
	   vert.Append("layout(location = 0)in vec3 inPosition; \n");
	   vert.Append("layout(location = 1)in vec3 inNormal; \n");
      vert.Append("out vec3 vertColor; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      vert.Append("  gl_PointSize = 6.0f; \n");
      vert.Append("  vec3 ePos = vec3(modelViewMatrix * vec4(inPosition, 1.0)); \n");
      vert.Append("  vec3 norm = (modelViewMatrix * vec4(inNormal, 0.0)).xyz; \n");
	   // The light point is fixed at (0,1,0) in eye space, so it moves with the camera rather than
	   // with the scene.
	   vert.Append("  vec3 lightVec = normalize(vec3(0, 1, 0) - ePos); \n");
      vert.Append("  float cosTheta = dot(norm, lightVec);    \n");
	   // This maps cosTheta from [-1,1] to [0,1]: 0 picks the first colour and 1 picks the grey.
	   vert.Append("  float a = cosTheta * 0.5 + 0.5; \n");
      // Example: cosTheta 0 gives a = 0.5 and vertColor (0.775, 0.675, 0.375). This colour is
      // interpolated across the triangle, not recomputed per fragment.
      vert.Append("  vertColor = mix(vec3(0.8, 0.6, 0.0), vec3(0.75, 0.75, 0.75), a); \n");
      vert.Append("  gl_Position = projectionMatrix * modelViewMatrix * vec4(inPosition, 1.0); \n");
      vert.Append("}");
      VertexShader = vert.ToString();
		
	   vert.Clear();
      vert.Append("#version 330 core \n");
      vert.Append("uniform vec4 inColor; \n");
      vert.Append("in vec3 vertColor; \n");
      vert.Append("out vec4 fragColor; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      // With the default black inColor, the result is 0.7 times vertColor; alpha is always 1.
      vert.Append("  fragColor = vec4(0.7 * vertColor + 0.3 * inColor.rgb, 1.0f); \n");
      vert.Append("}");

	   FragmentShader = vert.ToString();
   }
}

/// <summary>
/// Shades a diffuse, rough surface with noise-perturbed normals, a roughness-based diffuse term, a
/// backlight term and ambient light.
/// </summary>
public class ClayShader : EmbeddedShader
{
   public ClayShader() : base()
	{
	   VertexAttributes.Add("inPosition");
   		VertexAttributes.Add("inNormal");
		   
	   	Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0.8f, 0.5f, 0.3f, 1f)); 
	   	Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0.7f, 0.4f, 0.2f, 1f)); 
	   	Vec3Uniforms["LightPosition"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("LightPosition", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 1f, 1f)); 
	   	Vec3Uniforms["EyePos"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("EyePos", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 0f, 1f)); 
	   	Vec3Uniforms["Ambient"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("Ambient", new Teltazo.SolidsSharp.Core.IwVector3f(0.2f, 0.2f, 0.2f));
	   	FloatUniforms["ClayRoughness"] = new Uniform<float>("ClayRoughness", 0.8f);   
	   	FloatUniforms["SubsurfaceScatter"] = new Uniform<float>("SubsurfaceScatter", 0.3f);   
	   	FloatUniforms["ClayBumpiness"] = new Uniform<float>("ClayBumpiness", 0.1f);   
	   	NeedsNormalMatrix = true;
	   	SeparateModelViewProjection = true;
	   	NeedsEyePos = true;
	   	
	   	System.Text.StringBuilder vert = new System.Text.StringBuilder();
	   	vert.Append("#version 330 core \n");
	   	vert.Append("uniform mat4 modelViewMatrix; \n");
	   	vert.Append("uniform mat4 projectionMatrix; \n");
	   	vert.Append("uniform mat4 normalMatrix; \n");
	   	vert.Append("uniform vec3 LightPosition; \n");
	   	vert.Append("uniform vec3 EyePos; \n");
	   	vert.Append("layout(location = 0)in vec3 inPosition; \n");
	   	vert.Append("layout(location = 1)in vec3 inNormal; \n");
      	vert.Append("out vec3 vertNormal; \n");
      	vert.Append("out vec3 vertWorldPos; \n");
      	vert.Append("out vec3 vertViewDir; \n");
      	vert.Append("out vec3 vertLightDir; \n");
	   	vert.Append("void main(void) \n");
      	vert.Append("{ \n");
      	vert.Append("  vertWorldPos = (modelViewMatrix * vec4(inPosition, 1.0)).xyz; \n");
	   	vert.Append("  gl_Position = projectionMatrix * vec4(vertWorldPos, 1.0); \n");
	   	vert.Append("  vertNormal = normalize((normalMatrix * vec4(inNormal, 0.0)).xyz); \n");
	   	// The view direction is the fixed +Z axis of eye space, not derived from EyePos.
	   	vert.Append("  vertViewDir = vec3(0.0f, 0.0f, 1.0f ); \n");
	   	// LightPosition is normalised and used as a direction, so every vertex sees the light from
	   	// the same direction, regardless of position.
	   	vert.Append("  vertLightDir = normalize(LightPosition); \n");
    	vert.Append("}\n");
      	VertexShader = vert.ToString();
		
	    vert.Clear();
	    vert.Append("#version 330 core \n");
	    vert.Append("uniform vec4 inColor; \n");
	    vert.Append("uniform vec4 inColorBack; \n");
	    vert.Append("uniform vec3 Ambient; \n");
	    vert.Append("uniform float ClayRoughness; \n");
	    vert.Append("uniform float SubsurfaceScatter; \n");
	    vert.Append("uniform float ClayBumpiness; \n");
	    vert.Append("in vec3 vertNormal; \n");
	    vert.Append("in vec3 vertWorldPos; \n");
	    vert.Append("in vec3 vertViewDir; \n");
	    vert.Append("in vec3 vertLightDir; \n");
	    vert.Append("out vec4 fragColor; \n");
	    vert.Append("float random(vec2 st) { \n");
	    // Returns a value in [0,1) that depends only on st, so the same position always gets the
	    // same noise.
	    vert.Append("  return fract(sin(dot(st.xy, vec2(12.9898, 78.233))) * 43758.5453123); \n");
	    vert.Append("} \n");
	    vert.Append("void main(void) \n");
	    vert.Append("{ \n");
	    vert.Append("  vec3 normal = normalize(vertNormal); \n");
	    vert.Append("  vec3 viewDir = normalize(vertViewDir); \n");
	    vert.Append("  vec3 lightDir = normalize(vertLightDir); \n");
	    // Scaling the position by 100 makes the noise change over short distances. With the
	    // default ClayBumpiness 0.1, variation stays below 0.1, and the offset in the next line
	    // stays below 0.01.
	    vert.Append("  float variation = random(vertWorldPos.xy * 100.0) * ClayBumpiness; \n");
	    vert.Append("  normal = normalize(normal + vec3(variation * 0.1, variation * 0.1, 0.0)); \n");
	    vert.Append("  float NdotL = max(dot(normal, lightDir), 0.0); \n");
	    vert.Append("  float roughness = ClayRoughness; \n");
	    vert.Append("  float roughnessSquared = roughness * roughness; \n");
	    vert.Append("  float NdotV = max(dot(normal, viewDir), 0.0); \n");
	    // NdotV and NdotL are clamped to be non-negative, so both angles lie in [0, pi/2] and acos
	    // stays in its domain.
	    vert.Append("  float angleVN = acos(NdotV); \n");
	    vert.Append("  float angleLN = acos(NdotL); \n");
	    vert.Append("  float alpha = max(angleVN, angleLN); \n");
	    vert.Append("  float beta = min(angleVN, angleLN); \n");
	    // gamma is the dot of the view and light vectors after their normal parts are removed,
	    // i.e. their tangent-plane projections, left unnormalised.
	    vert.Append("  float gamma = dot(viewDir - normal * NdotV, lightDir - normal * NdotL); \n");
	    // For the default roughness 0.8, r² = 0.64, so A = 1 - 0.5·0.64/1.21 ≈ 0.7355 and B =
	    // 0.45·0.64/0.73 ≈ 0.3945.
	    vert.Append("  float A = 1.0 - 0.5 * (roughnessSquared / (roughnessSquared + 0.57)); \n");
	    vert.Append("  float B = 0.45 * (roughnessSquared / (roughnessSquared + 0.09)); \n");
	    vert.Append("  float C = sin(alpha) * tan(beta); \n");
	    vert.Append("  float orenNayar = A + B * max(0.0, gamma) * C; \n");
	    // This adds light when the light shines from behind the surface, scaled by
	    // SubsurfaceScatter, so unlit sides do not go fully dark.
	    vert.Append("  float backLight = max(0.0, dot(-normal, lightDir)) * SubsurfaceScatter; \n");
	    vert.Append("  vec3 diffuse = inColor.rgb * (NdotL * orenNayar + backLight); \n");
	    vert.Append("  vec3 ambient = Ambient * inColor.rgb; \n");
	    vert.Append("  vec3 finalColor = diffuse + ambient; \n");
	    // For fragments whose normal faces away from +Z, the result is pulled halfway toward
	    // inColor.
	    vert.Append("  if (dot(normal, viewDir) < 0.0) { \n");
	    vert.Append("    finalColor = mix(finalColor, inColor.rgb, 0.5); \n");
	    vert.Append("  } \n");
	    // Clamping keeps diffuse + ambient within [0,1] per channel; alpha comes from inColor.
	    vert.Append("  fragColor = vec4(clamp(finalColor, 0.0, 1.0), inColor.a); \n");
	    vert.Append("}\n");

	   FragmentShader = vert.ToString();
   }
}

/// <summary>
/// Imitates a mirror-like metal by mixing a whitened base colour with a two-colour sky gradient,
/// weighted by a view-angle term, plus a sharp specular highlight.
/// </summary>
public class ChromeShader : EmbeddedShader
{
   public ChromeShader() : base()
	{
	   VertexAttributes.Add("inPosition");
   		VertexAttributes.Add("inNormal");
		   
	   	Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0.8f, 0.8f, 0.9f, 1f)); 
	   	Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0.7f, 0.7f, 0.8f, 1f)); 
	   	Vec3Uniforms["LightPosition"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("LightPosition", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 1f, 1f)); 
	   	Vec3Uniforms["EyePos"] = new Uniform<Teltazo.SolidsSharp.Core.IwVector3f>("EyePos", new Teltazo.SolidsSharp.Core.IwVector3f(0f, 0f, 1f)); 
	   	FloatUniforms["ChromeReflectance"] = new Uniform<float>("ChromeReflectance", 0.95f);   
	   	FloatUniforms["ChromeRoughness"] = new Uniform<float>("ChromeRoughness", 0.02f);   
	   	FloatUniforms["FresnelPower"] = new Uniform<float>("FresnelPower", 5.0f);   
	   	NeedsNormalMatrix = true;
	   	SeparateModelViewProjection = true;
	   	NeedsEyePos = true;
	   	
	   	System.Text.StringBuilder vert = new System.Text.StringBuilder();
	   	vert.Append("#version 330 core \n");
	   	vert.Append("uniform mat4 modelViewMatrix; \n");
	   	vert.Append("uniform mat4 projectionMatrix; \n");
	   	vert.Append("uniform mat4 normalMatrix; \n");
	   	vert.Append("uniform vec3 LightPosition; \n");
	   	vert.Append("uniform vec3 EyePos; \n");
	   	vert.Append("layout(location = 0)in vec3 inPosition; \n");
	   	vert.Append("layout(location = 1)in vec3 inNormal; \n");
      	vert.Append("out vec3 vertNormal; \n");
      	vert.Append("out vec3 vertWorldPos; \n");
      	vert.Append("out vec3 vertViewDir; \n");
      	vert.Append("out vec3 vertLightDir; \n");
	   	vert.Append("void main(void) \n");
      	vert.Append("{ \n");
      	vert.Append("  vertWorldPos = (modelViewMatrix * vec4(inPosition, 1.0)).xyz; \n");
	   	vert.Append("  gl_Position = projectionMatrix * vec4(vertWorldPos, 1.0); \n");
	   	vert.Append("  vertNormal = normalize((normalMatrix * vec4(inNormal, 0.0)).xyz); \n");
	   	// The fragment stage sets its own view direction to +Z instead of reading this value.
	   	vert.Append("  vertViewDir = normalize(EyePos); \n");
	   	vert.Append("  vertLightDir = normalize(LightPosition); \n");
    	vert.Append("}\n");
      	VertexShader = vert.ToString();
		
	    vert.Clear();
	    vert.Append("#version 330 core \n");
	    vert.Append("uniform vec4 inColor; \n");
	    vert.Append("uniform vec4 inColorBack; \n");
	    vert.Append("uniform float ChromeReflectance; \n");
	    vert.Append("uniform float ChromeRoughness; \n");
	    vert.Append("uniform float FresnelPower; \n");
	    vert.Append("in vec3 vertNormal; \n");
	    vert.Append("in vec3 vertWorldPos; \n");
	    vert.Append("in vec3 vertViewDir; \n");
	    vert.Append("in vec3 vertLightDir; \n");
	    vert.Append("out vec4 fragColor; \n");
	    vert.Append("void main(void) \n");
	    vert.Append("{ \n");
	    vert.Append("  vec3 normal = normalize(vertNormal); \n");
	    vert.Append("  vec3 viewDir = vec3(0.0f, 0.0f, 1.0f ); \n");
	    vert.Append("  vec3 lightDir = normalize(vertLightDir); \n");
	    vert.Append("  vec3 reflectDir = reflect(-lightDir, normal); \n");
	    // With defaults R 0.95 and power 5, a normal facing +Z gives 0.95, and an edge-on normal
	    // gives 1.0, so the environment colour dominates.
	    vert.Append("  float fresnel = ChromeReflectance + (1.0 - ChromeReflectance) * pow(1.0 - max(dot(normal, viewDir), 0.0), FresnelPower); \n");
	    // The exponent is 1/max(roughness, 0.001), which is 50 by default. Example: a dot of 0.9
	    // gives 0.9^50 ≈ 0.005, so the highlight is very narrow; the 0.001 floor keeps the
	    // exponent finite.
	    vert.Append("  float specular = pow(max(dot(reflectDir, viewDir), 0.0), 1.0 / max(ChromeRoughness, 0.001)); \n");
	    // The base is 80% white: the default inColor (0.8,0.8,0.9) becomes (0.96,0.96,0.98).
	    vert.Append("  vec3 chromeBase = mix(inColor.rgb, vec3(1.0, 1.0, 1.0), 0.8); \n");
	    vert.Append("  vec3 envReflect = reflect(-viewDir, normal); \n");
	    // The upward component of the reflected view ray selects the gradient: 0 or below gives
	    // the darker blue, and 1 gives the near-white.
	    vert.Append("  float envFactor = max(envReflect.y, 0.0); \n");
	    vert.Append("  vec3 envColor = mix(vec3(0.5, 0.6, 0.8), vec3(0.9, 0.95, 1.0), envFactor); \n");
	    vert.Append("  vec3 finalColor = chromeBase * (1.0 - fresnel) + envColor * fresnel + specular * 0.5; \n");
	    // Back-facing fragments are pulled 30% toward inColorBack before clamping.
	    vert.Append("  if (dot(normal, viewDir) < 0.0) { \n");
	    vert.Append("    finalColor = mix(finalColor, inColorBack.rgb, 0.3); \n");
	    vert.Append("  } \n");
	    vert.Append("  fragColor = vec4(clamp(finalColor, 0.0, 1.0), inColor.a); \n");
	    vert.Append("}\n");

	   FragmentShader = vert.ToString();
   }
}

/// <summary>
/// Samples a 2D texture, tints it by inColor and applies a simple light from +Z in eye space.
/// </summary>
public class TextureShader : EmbeddedShader
{
   public TextureShader() : base()
	{
	   VertexAttributes.Add("inPosition");
   	VertexAttributes.Add("inNormal");
   	VertexAttributes.Add("inTexCoord");
		   
	   Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(1f, 1f, 1f, 1f)); 
	   // A sampler uniform is set with an integer texture unit index, so the default 0 reads
	   // whatever texture is bound to unit 0.
	   IntUniforms["TexUnitLoc"] = new Uniform<int>("TexUnitLoc", 0); 
	   SeparateModelViewProjection = true;
	   
	   System.Text.StringBuilder vert = new System.Text.StringBuilder();
	   vert.Append("#version 330 core \n");
	   vert.Append("uniform mat4 modelViewMatrix; \n");
	   vert.Append("uniform mat4 projectionMatrix; \n");
	   vert.Append("in vec3 inPosition; \n");
	   vert.Append("in vec3 inNormal; \n");
	   // The texture coordinate arrives as a vec3, but only its xy part is passed on.
	   vert.Append("in vec3 inTexCoord; \n");
      vert.Append("out vec2 vTexCoord; \n");
      vert.Append("out vec3 vNormal; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
	   vert.Append("  gl_Position = projectionMatrix * modelViewMatrix * vec4(inPosition, 1.0); \n");
      vert.Append("  vTexCoord = inTexCoord.xy; \n");
      vert.Append("  vNormal = mat3(modelViewMatrix) * inNormal; \n");
      vert.Append("}");
      VertexShader = vert.ToString();
		
	   vert.Clear();
      vert.Append("#version 330 core \n");
      vert.Append("uniform vec4 inColor; \n");
      vert.Append("uniform sampler2D TexUnitLoc; \n");
      vert.Append("in vec2 vTexCoord; \n");
      vert.Append("in vec3 vNormal; \n");
      vert.Append("out vec4 fragColor; \n");
	   vert.Append("void main(void) \n");
      vert.Append("{ \n");
      vert.Append("  vec4 texColor = texture(TexUnitLoc, vTexCoord); \n");
      vert.Append("  vec3 N = normalize(vNormal); \n");
      // Lighting lies in [0.3, 1.0]. Example: N·z = 0.5 gives 0.5·0.7 + 0.3 = 0.65, and surfaces
      // facing away keep the 0.3 floor.
      vert.Append("  float lighting = max(dot(N, vec3(0,0,1)), 0.0) * 0.7 + 0.3; \n");
      // The output alpha is the product of the texel alpha and inColor.a, so either one can make
      // the surface transparent.
      vert.Append("  fragColor = vec4(texColor.rgb * inColor.rgb * lighting, texColor.a * inColor.a); \n");
      vert.Append("}");

	    FragmentShader = vert.ToString();
   }
}
