/*
 * Defines GLSL 3.30 shader programs as C# objects that carry their source text plus a description
 * of the inputs a renderer must bind. EmbeddedShader holds the vertex, optional geometry and
 * fragment source strings, the vertex attribute names, typed dictionaries of uniforms keyed by
 * their GLSL names, and flags for which matrices and camera data the program expects. Each
 * subclass fills these in its constructor. The subclasses are a flat-color shader, a shader that
 * colors points by a weight, a geometry shader that turns line segments into tubes with optional
 * arrowheads, and two geometry shaders that turn points into camera-facing lit discs. Uniform<T>
 * pairs a name and default value with a program location to be resolved later.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;
using System.Collections.Generic;


namespace Teltazo.OpenGL
{
    /// <summary>
    /// Holds one uniform's GLSL name, the value to upload and its program location; the name must
    /// match the identifier declared in the shader source for a lookup by name to find it.
    /// </summary>
    public class Uniform<T>
    {
        public T Value { get; set; }

        public int Location { get; set; }

        public string Name { get; set; }

        public Uniform(string name, T value)
        {
            this.Name = name;
            this.Value = value;
            // -1 is the OpenGL value for "no location", so the uniform reads as unresolved until a
            // real location is assigned.
            this.Location = -1;
        }
    }

    /// <summary>
    /// Used for passing shaders between from a class library to the solution. Do not use us in any other way.
    /// </summary>  
    
    public class EmbeddedShader
    {
        /// <summary>
        /// Stays null unless a subclass sets it, which the subclasses here do together with
        /// HasGeometryShader.
        /// </summary>
        public string VertexShader { get; set; }
        public string GeometryShader { get; set; }
        public string FragmentShader { get; set; }
        /// <summary>
        /// Attribute names in the order they are added; the point shaders' GLSL pins aPosition to
        /// location 0 and aColor to location 1, the same order in which they are added.
        /// </summary>
        public IwTArray<string> VertexAttributes { get; set; }
        /// <summary>
        /// One dictionary per uniform type; subclasses use the same string for the dictionary key
        /// and for Uniform.Name, and it matches the GLSL uniform declaration.
        /// </summary>
        public Dictionary<string, Uniform<double>> DoubleUniforms { get; set; }
        public Dictionary<string, Uniform<float>> FloatUniforms { get; set; }
        public Dictionary<string, Uniform<int>> IntUniforms { get; set; }
        public Dictionary<string, Uniform<IwVector3f>> Vec3Uniforms { get; set; }
        public Dictionary<string, Uniform<ColorVector4f>> Vec4Uniforms { get; set; }
        /// <summary>
        /// True when the vertex shader declares separate modelViewMatrix and projectionMatrix
        /// uniforms, as ColorShader does; the other shaders here declare a single
        /// modelViewProjectionMatrix instead.
        /// </summary>
        public bool SeparateModelViewProjection { get; set; }
        public bool NeedsNormalMatrix { get; set; }
        public bool NeedsViewMatrix { get; set; }
        public bool NeedsEyePos { get; set; }

        public bool HasGeometryShader { get; set; }

        /// <summary>
        /// Every collection starts empty rather than null so subclass constructors can add to them
        /// directly, and every flag starts false so a subclass sets only what its GLSL needs.
        /// </summary>
        public EmbeddedShader()
        {
            VertexAttributes = new IwTArray<string>();
            DoubleUniforms = new Dictionary<string, Uniform<double>>();
            FloatUniforms = new Dictionary<string, Uniform<float>>();
            IntUniforms = new Dictionary<string, Uniform<int>>();
            Vec3Uniforms = new Dictionary<string, Uniform<IwVector3f>>();
            Vec4Uniforms = new Dictionary<string, Uniform<ColorVector4f>>();
            SeparateModelViewProjection = false;
            NeedsNormalMatrix = false;
            NeedsViewMatrix = false;
            NeedsEyePos = false;
            HasGeometryShader = false;
        }
    }

    /// <summary>
    /// A class for a basic solid color shader.
    /// </summary>
    public class ColorShader : EmbeddedShader
    {
        /// <summary>
        /// Draws every vertex in the single color held by the inColor uniform, which defaults to
        /// opaque black.
        /// </summary>
        public ColorShader() : base()
        {
			this.VertexAttributes.Add("inPosition");
			this.Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0, 0, 0, 1));
            this.Vec4Uniforms["inColorBack"] = new Uniform<ColorVector4f>("inColorBack", new ColorVector4f(0, 0, 0, 1));
			// Needed because this vertex shader multiplies by projectionMatrix and modelViewMatrix
			// as two separate uniforms.
			this.SeparateModelViewProjection = true;

			StringBuilder builder = new StringBuilder();

            builder.Append("#version 330 core \n");
            builder.Append("uniform mat4 modelViewMatrix; \n");
            builder.Append("uniform mat4 projectionMatrix; \n");
            builder.Append("in vec3 inPosition; \n");	
		
			builder.Append("void main(void) \n");
            builder.Append("{ \n");
			// Gives points a fixed size of 6 pixels when the geometry is drawn as points.
			builder.Append("  gl_PointSize = 6.0f; \n");
            builder.Append("  gl_Position = projectionMatrix * modelViewMatrix * vec4(inPosition, 1.0); \n");
            builder.Append("}");

            this.VertexShader = builder.ToString();
            // The same builder is cleared and reused for the fragment stage, so the vertex source
            // must be copied out first.
            builder.Clear();

            builder.Append("#version 330 core \n");
            builder.Append("out vec4 fragColor; \n");
            builder.Append("uniform vec4  inColor; \n");
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  fragColor = inColor; \n");
            builder.Append("}");

            this.FragmentShader = builder.ToString();
        }
    }

    /// <summary>
    /// A shader that colors each vertex by its weight.
    /// </summary>
    public class WeightedColorShader : EmbeddedShader
    {
        /// <summary>
        /// Maps each vertex's inWeight through a hue ramp, with saturation and value fixed at 1:
        /// weight 1 gives hue 0 (red) and weight 0 gives hue 200, a cyan-blue.
        /// </summary>
        public WeightedColorShader() : base()
        {
			this.VertexAttributes.Add("inPosition");
			this.VertexAttributes.Add("inWeight");
            // Radius defaults to 60 and is written to gl_PointSize, so points are 60 pixels wide
            // unless the value is changed.
            this.FloatUniforms["Radius"] = new Uniform<float>("Radius", 60f);
			StringBuilder builder = new StringBuilder();

            builder.Append("#version 330 core \n");
            // Only the combined matrix is declared, which matches SeparateModelViewProjection
            // staying false.
            builder.Append("uniform mat4 modelViewProjectionMatrix; \n");
            builder.Append("uniform float Radius; \n");
            builder.Append("in vec3  inPosition; \n");
            builder.Append("in float inWeight; \n");
            builder.Append("out vec4 vertColor; \n");
            // Sector-based HSV to RGB: the hue in degrees is split into 60-degree sectors, with
            // sector number i and a fraction f within the sector; because s is 1, p is always 0.
            builder.Append("vec3 HSVtoRGB(float h){ \n");
            // Weights above 1 give negative hues, which the clamp pins to 0 (red); weights below 0
            // give hues above 200, capped at 360.
            builder.Append("  h = clamp(h, 0, 360);     \n");
            builder.Append("  float s = 1;     \n");
            builder.Append("  float v = 1;    \n");
            builder.Append("  int i;    \n");
            builder.Append("  float f, p, q, t;    \n");
            builder.Append("  h /= 60.0f;     \n");
            builder.Append("  i = int(floor(h));    \n");
            builder.Append("  f = h - i;     \n");
            builder.Append("  p = 0;     \n");
            builder.Append("  q = v * (1 - s * f);    \n");
            builder.Append("  t = v * (1 - s * (1 - f));    \n");
            builder.Append("  if (i == 0)      return vec3(v, t, p);\t\t    \n");
            builder.Append("  else if (i == 1) return vec3(q, v, p);\t\t    \n");
            builder.Append("  else if (i == 2) return vec3(p, v, t);\t\t   \n");
            builder.Append("  else if (i == 3) return vec3(p, q, v);\t\t    \n");
            builder.Append("  else if (i == 4) return vec3(t, p, v);    \n");
            builder.Append("  else return vec3(v, p, q);\t\t        \n");
            builder.Append("}    \n");
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  gl_PointSize = Radius; \n");
            builder.Append("  gl_Position = modelViewProjectionMatrix * vec4(inPosition, 1.0); \n");
            // Example: inWeight 0.5 gives h = 100, and h/60 = 1.667, so i = 1, f = 0.667 and q =
            // 0.333, and the result is (0.333, 1, 0), a yellow-green.
            builder.Append("  vec3 color = HSVtoRGB((1.0f - inWeight) * 200.0f);    \n");
            builder.Append("  vertColor = vec4(color, 1.0f); \n");
            builder.Append("}");

            this.VertexShader = builder.ToString();
            builder.Clear();

            builder.Append("#version 330 core \n");           
            builder.Append("in vec4 vertColor; \n");
            builder.Append("out vec4 fragColor; \n");          
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  fragColor = vertColor; \n");
            builder.Append("}");

            this.FragmentShader = builder.ToString();
        }
    }

    /// <summary>
    /// Expands each line segment into an 8-sided tube of radius Radius * Scale in a geometry
    /// shader. It can turn the last segment into an arrowhead cone, and the first one as well when
    /// Arrows is 2.
    /// </summary>
    public class ColorCylinderShader : EmbeddedShader
    {
        public ColorCylinderShader() : base()
        {
            this.HasGeometryShader = true;
			this.VertexAttributes.Add("inPosition");
            this.Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0, 0, 0, 1));

            // Radius defaults to 0, which collapses every tube to zero width until a caller sets
            // it; Scale multiplies it.
            this.FloatUniforms["Radius"] = new Uniform<float>("Radius", 0f);
            this.FloatUniforms["Scale"] = new Uniform<float>("Scale", 1f);

            this.IntUniforms["Arrows"] = new Uniform<int>("Arrows", 0);
            // NumPrimitives must equal the number of line segments in the draw, so that
            // gl_PrimitiveIDIn == NumPrimitives - 1 picks out the last segment for the arrowhead.
            this.IntUniforms["NumPrimitives"] = new Uniform<int>("NumPrimitives", 0);

			StringBuilder builder = new StringBuilder();

            builder.Append("#version 330 core \n");
            builder.Append("uniform vec4 inColor; \n");
            builder.Append("in vec3 inPosition; \n");
            builder.Append("out vec4 vertColor; \n");
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  gl_PointSize = 6.0f; \n");
            // Positions pass through untransformed; the geometry shader offsets them in model
            // space and only then applies modelViewProjectionMatrix, so the tube radius is in
            // model units.
            builder.Append("  gl_Position = vec4(inPosition, 1.0); \n");
            builder.Append("  vertColor = inColor; \n");
            builder.Append("}");

            this.VertexShader = builder.ToString();
            builder.Clear();
            
            builder.Append("#version 330 core \n");
            builder.Append("#extension GL_EXT_gpu_shader4 : enable \n");
            builder.Append("uniform mat4 modelViewProjectionMatrix; \n");
            builder.Append("uniform float Radius; \n");
            builder.Append("uniform float Scale; \n");
            builder.Append("uniform int Arrows; \n");
            builder.Append("uniform int NumPrimitives; \n");
            builder.Append("in vec4 vertColor[]; \n");
            builder.Append("out vec4 geoColor; \n");
            builder.Append("layout(lines) in;        \n");
            // Each input is one line with two vertices; the loop below runs 10 times and emits 2
            // vertices each time, which is exactly the 20-vertex limit declared here.
            builder.Append("layout(triangle_strip, max_vertices = 20) out;     \n");
            builder.Append("  const float PI = 3.14159265359f;    \n");
            builder.Append("  const float tol = 0.001;    \n");

            // Builds a rotation by angle radians about the axis (x, y, z) in axis-angle
            // (Rodrigues) form; the axis is normalized first, so it must not be the zero vector.
            builder.Append(" mat4 GetRotationMatrix(float angle, float x, float y, float z) {     \n");
            builder.Append("      vec3 n = normalize(vec3(x, y, z)); \n");
            builder.Append("      float c = cos(angle); \n");
            builder.Append("      float s = sin(angle); \n");
            builder.Append("      mat3 R; \n");
            builder.Append("      R[0] = n.xyz * n.x * (1.0 - c) + vec3(c, n.z * s, -n.y * s); \n");
            builder.Append("      R[1] = n.xyz * n.y * (1.0 - c) + vec3(-n.z * s, c, n.x * s); \n");
            builder.Append("      R[2] = n.xyz * n.z * (1.0 - c) + vec3(n.y * s, -n.x * s, c); \n");
            // The 3x3 rotation fills the upper-left block with no translation and a w row of 0, so
            // it only turns direction vectors.
            builder.Append("      return mat4(R[0], 0.0, R[1], 0.0, R[2], 0.0, 0.0, 0.0, 0.0, 1.0);");
            builder.Append("} \n");

            builder.Append("void main()        \n");
            builder.Append("{\t      \n");
            builder.Append("  vec4 start = gl_in[0].gl_Position;   \n");
            builder.Append("  vec4 end = gl_in[1].gl_Position;   \n");
            builder.Append("  vec4 edgeVec = end - start;     \n");
            builder.Append("  float size = Radius * Scale;   \n");
            builder.Append("  float length = length(edgeVec); \n");
            builder.Append("  float vx = edgeVec.x;\n");
            builder.Append("  float vy = edgeVec.y;\n");
            builder.Append("  float vz = edgeVec.z;\n");
            builder.Append("  float ax = 0;\n");
            builder.Append("  float rx = 0;\n");
            builder.Append("  float ry = 0;\n");
            builder.Append("  float rz = 0;\n");
            builder.Append("  mat4 rotateY = mat4( \n");
            builder.Append("                  1, 0, 0, 0, \n");
            builder.Append("                  0, 1, 0, 0, \n");
            builder.Append("                  0, 0, 1, 0, \n");
            builder.Append("                  0, 0, 0, 1 \n");
            builder.Append("  );      \n");
            // The edge lies almost in the xy plane (less than 0.001 of its length along z).
            // Rotating by ax about x and then a quarter turn about y carries local z to (cos ax,
            // -sin ax, 0), the direction of (vx, vy). PI is added when vx is negative because atan
            // covers only half the circle.
            builder.Append("  if (abs(vz/length) < tol){      \n");
            builder.Append("      rotateY = GetRotationMatrix(PI / 2, 0, 1, 0);    \n");
            builder.Append("      ax = -atan(vy / vx);      \n");
            builder.Append("      if (vx < 0){      \n");
            builder.Append("          ax += PI;      \n");
            builder.Append("      }      \n");
            builder.Append("      rx = 1; ry = 0; rz = 0;      \n");
            builder.Append("  }      \n");
            // The edge points almost straight along -z, so a half turn about y flips local z onto
            // it; the test at 259 is false here, so no second rotation is added.
            builder.Append("  else if (abs(vx/length) < tol && abs(vy/length) < tol && vz < 0) {      \n");
            builder.Append("      rotateY = GetRotationMatrix(PI, 0, 1, 0);     \n");
            builder.Append("  }      \n");
            builder.Append("  else {      \n");
            // General case: (-vy*vz, vx*vz, 0) is cross(z, edge) scaled by vz. Rotating by the
            // angle between z and the edge maps z onto the edge. When vz is negative the axis is
            // reversed, so ax is negated to compensate.
            builder.Append("      ax = acos(vz / length);      \n");
            builder.Append("      if (vz < 0){      \n");
            builder.Append("          ax = -ax;      \n");
            builder.Append("      }      \n");
            builder.Append("      rx = -vy * vz;      \n");
            builder.Append("      ry = vx * vz;      \n");
            builder.Append("      rz = 0;      \n");
            builder.Append("  }      \n");
            builder.Append("  mat4 rotateAlign = rotateY;      \n");
            // Skipped when the edge is almost parallel to z; there the general-case axis would be
            // near zero and could not be normalized, and no extra turn is needed.
            builder.Append("  if (abs(vy/length) > tol || abs(vx/length) > tol){      \n");
            builder.Append("      rotateAlign = rotateAlign * GetRotationMatrix(ax, rx, ry, rz);      \n");
            builder.Append("  }      \n");
            builder.Append("  float a = 0.0f;       \n");
            // step is 45 degrees, so 8 steps go round once; 10 iterations reach 405 degrees,
            // passing the starting angle again so the last side of the strip joins the first.
            builder.Append("  float step = PI * 2 / 8.0f;        \n");
            builder.Append("  for (int i = 0; i < 10; ++i){    \n");
            builder.Append("      float x = cos(a) * size;  \n");
            builder.Append("      float y = sin(a) * size;  \n");
            
            // Arrowhead on the last segment: the ring at the start is doubled in radius and the
            // ring at the end collapses to the axis (x = y = 0 at 281), giving a cone whose tip is
            // at the segment's end.
            builder.Append("      if (gl_PrimitiveIDIn == NumPrimitives - 1 && Arrows > 0){        \n");
            builder.Append("          x *= 2.0f;  \n");
            builder.Append("          y *= 2.0f;  \n");
            builder.Append("      }       \n");
            // With Arrows == 2 the first segment gets the reversed cone: zero radius at its start
            // and doubled radius at its end (285-286), so its tip sits at the line's start.
            builder.Append("      if (gl_PrimitiveIDIn == 0 && Arrows == 2){        \n");
            builder.Append("          x *= 0.0f;  \n");
            builder.Append("          y *= 0.0f;  \n");
            builder.Append("      }       \n");
            // Ring point at the start: the offset (x, y, 0) in the tube's local frame is rotated
            // onto the edge and added to start; w is 0, so the offset stays a direction.
            builder.Append("      gl_Position = modelViewProjectionMatrix * (start + rotateAlign * vec4(x, y, 0, 0.0));     \n");
            builder.Append("      geoColor = vertColor[0];       \n");
            builder.Append("      EmitVertex();    \n");
            
            builder.Append("      if (gl_PrimitiveIDIn == NumPrimitives - 1 && Arrows > 0){        \n");
            builder.Append("          x = 0;  \n");
            builder.Append("          y = 0;  \n");
            builder.Append("      }       \n");
            builder.Append("      if (gl_PrimitiveIDIn == 0 && Arrows == 2){        \n");
            builder.Append("			x = cos(a) * size * 2;  \n");
            builder.Append("			y = sin(a) * size * 2;  \n");
            builder.Append("      }       \n");
            
            // The matching point one edge length along local z, which the alignment rotation maps
            // onto end.
            builder.Append("      gl_Position = modelViewProjectionMatrix * (start + rotateAlign * vec4(x, y, length, 0.0));     \n");
            builder.Append("      geoColor = vertColor[0];      \n");
            builder.Append("      EmitVertex();   \n");

            builder.Append("      a += step;\n");
            builder.Append("  }\n");
            builder.Append("  EndPrimitive();\n");
            builder.Append("}  \n");

            this.GeometryShader = builder.ToString();
            builder.Clear();

            builder.Append("#version 330 core \n");
            builder.Append("in vec4 geoColor; \n");
            builder.Append("out vec4 fragColor; \n");
            builder.Append("void main(void) \n");
            builder.Append("{ \n");
            builder.Append("  fragColor = geoColor; \n");
            builder.Append("}");

            this.FragmentShader = builder.ToString();
        }
    }

    /// <summary>
    /// A shader for rendering flat-shaded billboard points that always face the camera.
    /// Uses a geometry shader to generate camera-facing discs from point primitives.
    /// </summary>
    public class FlatPointShader : EmbeddedShader
    {
        /// <summary>
        /// Turns each point into an 8-triangle disc of radius Radius that faces EyePos and is lit
        /// by a fixed directional light, all in the single color of inColor.
        /// </summary>
        public FlatPointShader() : base()
        {
            this.HasGeometryShader = true;
            // The geometry shader builds each disc in world space and then applies the combined
            // modelViewProjectionMatrix, so separate matrices are not declared.
            this.SeparateModelViewProjection = false;
            // Set because each disc is oriented toward the EyePos uniform, so the discs face the
            // camera only while EyePos holds the camera position.
            this.NeedsEyePos = true;

            // Point billboard attributes - world space positions (like ColoredFlatPointShader)
            this.VertexAttributes.Add("aPosition");
            
            // Uniforms
            this.FloatUniforms["Radius"] = new Uniform<float>("Radius", 0f);
            // EyePos defaults to (0, 0, 1); Radius above defaults to 0, which gives zero-size
            // discs until it is set.
            this.Vec3Uniforms["EyePos"] = new Uniform<IwVector3f>("EyePos", new IwVector3f(0, 0, 1));
            // Only the rgb part of inColor reaches the fragment stage; the output alpha is always
            // 1.
            this.Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0, 0, 0, 1));

            // ============================================================
            // Vertex Shader - Pass through points (already in world space)
            // ============================================================
            var vertexShader = @"
#version 330 core

layout (location = 0) in vec3 aPosition;

uniform vec4 inColor;

out VS_OUT {
    vec3 position;
    vec3 color;
} vs_out;

void main()
{
    gl_Position = vec4(aPosition, 1.0);
    vs_out.position = gl_Position.xyz;
    vs_out.color = inColor.rgb;
}
";

            // ============================================================
            // Geometry Shader - Generate camera-facing billboard discs
            // ============================================================
            var geometryShader = @"
#version 330 core

layout (points) in;
layout (triangle_strip, max_vertices = 24) out;

in VS_OUT {
    vec3 position;
    vec3 color;
} gs_in[];

out vec3 fragColor;
out vec3 fragNormal;

uniform float Radius;
uniform vec3 EyePos;

uniform mat4 modelViewProjectionMatrix;

void main()
{
    vec4 cent = gl_in[0].gl_Position;
    vec3 center = cent.xyz;
    vec3 color = gs_in[0].color;
    float size = Radius;
    
    vec3 uCameraPos = EyePos;
    
    // Direction from billboard center to camera
    vec3 camDir = normalize(uCameraPos - center);
    
    // Create orthonormal basis perpendicular to camera direction
    vec3 worldUp = vec3(0, 1, 0);
    vec3 right = normalize(cross(worldUp, camDir));
    // Handle case when camDir is parallel to worldUp
    if (length(right) < 0.001) {
        right = vec3(1, 0, 0);
    }
    vec3 up = cross(camDir, right);
    
    // Create circular billboard by emitting individual triangles
    const int segments = 8;
    
    for (int i = 0; i < segments; ++i)
    {
        float angle1 = float(i) * 2.0 * 3.14159 / float(segments);
        float angle2 = float(i + 1) * 2.0 * 3.14159 / float(segments);
        
        vec3 offset1 = right * cos(angle1) + up * sin(angle1);
        vec3 offset2 = right * cos(angle2) + up * sin(angle2);
        
        vec3 pos1 = center + offset1 * size;
        vec3 pos2 = center + offset2 * size;
        
        // Emit triangle with sphere-like normals
        // Center vertex: normal points directly at camera
        fragColor = color;
        fragNormal = camDir;
        gl_Position = modelViewProjectionMatrix * vec4(center, 1.0);
        EmitVertex();
        
        // Edge vertex 1: normal points outward from center (perpendicular to camera)
        fragColor = color;
        fragNormal = normalize(camDir + offset1);
        gl_Position = modelViewProjectionMatrix * vec4(pos1, 1.0);
        EmitVertex();
        
        // Edge vertex 2: normal points outward from center (perpendicular to camera)
        fragColor = color;
        fragNormal = normalize(camDir + offset2);
        gl_Position = modelViewProjectionMatrix * vec4(pos2, 1.0);
        EmitVertex();
        
        EndPrimitive();
    }
}
";

            // ============================================================
            // Fragment Shader - Flat shading with simple lighting
            // ============================================================
            var fragmentShader = @"
#version 330 core

in vec3 fragColor;
in vec3 fragNormal;

out vec4 FragColor;

void main()
{
    // Simple directional lighting
    vec3 lightDir = normalize(vec3(0.5, 1.0, 0.3));
    vec3 normal = normalize(fragNormal);
    
    // Ambient
    float ambient = 0.3;
    
    // Diffuse
    float diffuse = max(dot(normal, lightDir), 0.0) * 0.7;
    
    // Combine
    float lighting = ambient + diffuse;
    vec3 finalColor = fragColor * lighting;
    
    FragColor = vec4(finalColor, 1.0);
}
";

            // The geometry stage emits 8 separate triangles of 3 vertices, each closed by
            // EndPrimitive, which is exactly its max_vertices of 24. The fragment stage multiplies
            // the color by 0.3 ambient plus at most 0.7 diffuse, so the lit color never exceeds
            // the input.
            this.VertexShader = vertexShader;
            this.GeometryShader = geometryShader;
            // In the geometry stage, right is unit length and perpendicular to the unit camDir, so
            // up = cross(camDir, right) is also unit length and every disc edge lies exactly
            // Radius from the center.
            this.FragmentShader = fragmentShader;
        }
    }

    /// <summary>
    /// A shader for rendering colored, flat-shaded billboard points that always face the camera.
    /// Uses a geometry shader to generate camera-facing discs from point primitives with per-vertex colors.
    /// </summary>
    public class ColoredFlatPointShader : EmbeddedShader
    {
        /// <summary>
        /// Same disc geometry and lighting as FlatPointShader, but each point's color comes from
        /// its own aColor attribute, so no inColor uniform is registered.
        /// </summary>
        public ColoredFlatPointShader() : base()
        {
            // A geometry stage is required because the point primitives are expanded into discs
            // there.
            this.HasGeometryShader = true;
            this.SeparateModelViewProjection = false;
            this.NeedsEyePos = true;

            // Point billboard attributes
            this.VertexAttributes.Add("aPosition");
            // Added second, which matches layout location 1 for aColor in the vertex shader.
            this.VertexAttributes.Add("aColor");
            
            // Uniforms
            this.FloatUniforms["Radius"] = new Uniform<float>("Radius", 0f);
            // Defaults match FlatPointShader: EyePos (0, 0, 1) and Radius 0.
            this.Vec3Uniforms["EyePos"] = new Uniform<IwVector3f>("EyePos", new IwVector3f(0, 0, 1));

            // ============================================================
            // Vertex Shader - Pass through points (already in world space)
            // ============================================================
            var vertexShader = @"
#version 330 core

layout (location = 0) in vec3 aPosition;
layout (location = 1) in vec3 aColor;


out VS_OUT {
    vec3 position;
    vec3 color;
} vs_out;

void main()
{
    gl_Position = vec4(aPosition, 1.0);
    vs_out.position = gl_Position.xyz;
    vs_out.color = aColor;
}
";

            // ============================================================
            // Geometry Shader - Generate camera-facing billboard discs with color
            // ============================================================
            var geometryShader = @"
#version 330 core

layout (points) in;
layout (triangle_strip, max_vertices = 24) out;

in VS_OUT {
    vec3 position;
    vec3 color;
} gs_in[];

out vec3 fragColor;
out vec3 fragNormal;

uniform float Radius;
uniform vec3 EyePos;

uniform mat4 modelViewProjectionMatrix;

void main()
{
    vec4 cent = gl_in[0].gl_Position;
    vec3 center = cent.xyz;
    vec3 color = gs_in[0].color;
    float size = Radius;
    
    vec3 uCameraPos = EyePos;
    
    // Direction from billboard center to camera
    vec3 camDir = normalize(uCameraPos - center);
    
    // Create orthonormal basis perpendicular to camera direction
    vec3 worldUp = vec3(0, 1, 0);
    vec3 right = normalize(cross(worldUp, camDir));
    // Handle case when camDir is parallel to worldUp
    if (length(right) < 0.001) {
        right = vec3(1, 0, 0);
    }
    vec3 up = cross(camDir, right);
    
    // Create circular billboard by emitting individual triangles
    const int segments = 8;
    
    for (int i = 0; i < segments; ++i)
    {
        float angle1 = float(i) * 2.0 * 3.14159 / float(segments);
        float angle2 = float(i + 1) * 2.0 * 3.14159 / float(segments);
        
        vec3 offset1 = right * cos(angle1) + up * sin(angle1);
        vec3 offset2 = right * cos(angle2) + up * sin(angle2);
        
        vec3 pos1 = center + offset1 * size;
        vec3 pos2 = center + offset2 * size;
        
        // Emit triangle with sphere-like normals
        // Center vertex: normal points directly at camera
        fragColor = color;
        fragNormal = camDir;
        gl_Position = modelViewProjectionMatrix * vec4(center, 1.0);
        EmitVertex();
        
        // Edge vertex 1: normal points outward from center (perpendicular to camera)
        fragColor = color;
        fragNormal = normalize(camDir + offset1);
        gl_Position = modelViewProjectionMatrix * vec4(pos1, 1.0);
        EmitVertex();
        
        // Edge vertex 2: normal points outward from center (perpendicular to camera)
        fragColor = color;
        fragNormal = normalize(camDir + offset2);
        gl_Position = modelViewProjectionMatrix * vec4(pos2, 1.0);
        EmitVertex();
        
        EndPrimitive();
    }
}
";

            // ============================================================
            // Fragment Shader - Flat shading with simple lighting
            // ============================================================
            var fragmentShader = @"
#version 330 core

in vec3 fragColor;
in vec3 fragNormal;

out vec4 FragColor;

void main()
{
    // Simple directional lighting
    vec3 lightDir = normalize(vec3(0.5, 1.0, 0.3));
    vec3 normal = normalize(fragNormal);
    
    // Ambient
    float ambient = 0.3;
    
    // Diffuse
    float diffuse = max(dot(normal, lightDir), 0.0) * 0.7;
    
    // Combine
    float lighting = ambient + diffuse;
    vec3 finalColor = fragColor * lighting;
    
    FragColor = vec4(finalColor, 1.0);
}
";

            // aColor is a vec3, so per-point colors carry no alpha and the fragment output alpha
            // is always 1.
            this.VertexShader = vertexShader;
            this.GeometryShader = geometryShader;
            this.FragmentShader = fragmentShader;
        }
    }
}
