/*
 * Builds a GLSL 3.30 program with a geometry stage that turns each line segment into a band of
 * fixed pixel width with semicircular caps. The vertex shader projects each endpoint to clip
 * space. The geometry shader divides by w, maps to pixels with ViewportSize, and offsets the
 * points by Radius pixels perpendicular to the segment. It then maps the points back to clip space
 * with each endpoint's own z and w so depth is kept.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
    public class RoundedEdgeLineShader : EmbeddedShader
    {
        public RoundedEdgeLineShader()
        {
            HasGeometryShader = true;
            SeparateModelViewProjection = true;
            // No EyePos uniform is declared by these shaders.
            NeedsEyePos = false;

            VertexAttributes.Add("inPosition");
            Vec4Uniforms["inColor"] = new Uniform<ColorVector4f>("inColor", new ColorVector4f(0, 0, 0, 1));
            // Radius is a half-width in pixels, so the default 2 gives lines about 4 pixels wide.
            FloatUniforms["Radius"] = new Uniform<float>("Radius", 2.0f);
            // Vec2Uniforms is declared on this class with no initializer, so it starts null and
            // must be created before the first entry is added.
            Vec2Uniforms ??= new Dictionary<string, Uniform<IwVector2f>>();
            // This should match the real viewport, because Radius is measured in these units. With
            // the 800x600 default on a 1600-pixel-wide window, a Radius of 2 spans about 4 real
            // pixels horizontally. Positions themselves round-trip unchanged, since the same size
            // is used in both directions.
            Vec2Uniforms["ViewportSize"] = new Uniform<IwVector2f>("ViewportSize", new IwVector2f(800, 600));

            string vertexShader = @"
#version 330 core

layout(location = 0) in vec3 inPosition;

// Pass clip-space position to geometry shader; MVP applied here.
uniform mat4 modelViewMatrix;
uniform mat4 projectionMatrix;

out VS_OUT {
    vec4 clipPos;
} vs_out;

void main()
{
    vec4 viewPos = modelViewMatrix * vec4(inPosition, 1.0);
    vec4 clip = projectionMatrix * viewPos;
    gl_Position = clip;
    vs_out.clipPos = clip;
}
";

            // Each segment emits 4 body vertices plus 8 triangles of 3 vertices per cap: 4 + 24 +
            // 24 = 52, within max_vertices 64. More than 10 segments would exceed that limit.
            // Segments with a near-zero endpoint w, or whose direction fails the finiteness check,
            // emit nothing. Each cap wedge spans π/8 and sweeps from n2d through the outward
            // tangent to -n2d.
            string geometryShader = @"
#version 330 core

layout(lines) in;
layout(triangle_strip, max_vertices = 64) out;

in VS_OUT {
    vec4 clipPos;
} gs_in[];

out vec3 fragNormal;
out vec4 fragColor;

uniform mat4 modelViewMatrix;
uniform mat4 projectionMatrix;
uniform vec4 inColor;
uniform float Radius;          // half-width in pixels
uniform vec2 ViewportSize;     // (width, height) in pixels

// Convert clip-space position to normalized device coordinates
vec2 ClipToNDC(vec4 clip)
{
    return clip.xy / clip.w;
}

// Convert NDC (-1..1) to screen space in pixels
vec2 NDCToScreen(vec2 ndc)
{
    return (ndc * 0.5 + 0.5) * ViewportSize;
}

// Convert screen space (pixels) back to clip space, preserving original depth/w
vec4 ScreenToClip(vec2 screen, float w, float z)
{
    vec2 ndc = (screen / ViewportSize) * 2.0 - 1.0;
    return vec4(ndc * w, z, w);
}

void EmitVertexAt(vec2 screenPos, float w, float z, vec3 normal)
{
    fragNormal = normal;
    fragColor  = inColor;
    gl_Position = ScreenToClip(screenPos, w, z);
    EmitVertex();
}

void main()
{
    // Original clip positions of the line endpoints
    vec4 c0 = gs_in[0].clipPos;
    vec4 c1 = gs_in[1].clipPos;

    // Early-out if w is degenerate
    if (abs(c0.w) < 1e-5 || abs(c1.w) < 1e-5)
        return;

    // Convert to NDC, then to screen space
    vec2 ndc0 = ClipToNDC(c0);
    vec2 ndc1 = ClipToNDC(c1);
    vec2 s0   = NDCToScreen(ndc0);
    vec2 s1   = NDCToScreen(ndc1);

    vec2 dir  = normalize(s1 - s0);
    if (!all(isfinite(dir)))
        return;

    // Perpendicular in screen space
    vec2 n2d = vec2(-dir.y, dir.x);

    float r = Radius; // half-width in pixels

    // Rectangle body corners in screen space
    vec2 s0L = s0 - n2d * r;
    vec2 s0R = s0 + n2d * r;
    vec2 s1L = s1 - n2d * r;
    vec2 s1R = s1 + n2d * r;

    // Use a constant normal facing the viewer for simple lighting
    vec3 N = vec3(0.0, 0.0, 1.0);

    // Emit rectangle body as two triangles (triangle strip)
    // Order: s0L, s0R, s1L, s1R
    EmitVertexAt(s0L, c0.w, c0.z, N);
    EmitVertexAt(s0R, c0.w, c0.z, N);
    EmitVertexAt(s1L, c1.w, c1.z, N);
    EmitVertexAt(s1R, c1.w, c1.z, N);
    EndPrimitive();

    // Rounded caps: approximate each end with a triangle fan.
    int segments = 8;

    // Start cap at s0
    vec2 tangent0 = -dir; // pointing outward from segment
    for (int i = 0; i < segments; ++i)
    {
        float a0 = 3.14159265 * float(i) / float(segments);
        float a1 = 3.14159265 * float(i + 1) / float(segments);

        vec2 offset0 =  cos(a0) * n2d + sin(a0) * tangent0;
        vec2 offset1 =  cos(a1) * n2d + sin(a1) * tangent0;

        EmitVertexAt(s0,             c0.w, c0.z, N);
        EmitVertexAt(s0 + offset0*r, c0.w, c0.z, N);
        EmitVertexAt(s0 + offset1*r, c0.w, c0.z, N);
        EndPrimitive();
    }

    // EndIndex cap at s1
    vec2 tangent1 = dir; // pointing outward from segment end
    for (int i = 0; i < segments; ++i)
    {
        float a0 = 3.14159265 * float(i) / float(segments);
        float a1 = 3.14159265 * float(i + 1) / float(segments);

        vec2 offset0 =  cos(a0) * n2d + sin(a0) * tangent1;
        vec2 offset1 =  cos(a1) * n2d + sin(a1) * tangent1;

        EmitVertexAt(s1,             c1.w, c1.z, N);
        EmitVertexAt(s1 + offset0*r, c1.w, c1.z, N);
        EmitVertexAt(s1 + offset1*r, c1.w, c1.z, N);
        EndPrimitive();
    }
}
";

            // The geometry stage always passes the normal (0,0,1), so lighting is constant. L
            // normalizes to a z of about 0.619, giving 0.3 + 0.7 × 0.619 ≈ 0.733 times the line
            // color, with alpha unchanged.
            string fragmentShader = @"
#version 330 core

in vec3 fragNormal;
in vec4 fragColor;

out vec4 FragColor;

void main()
{
    vec3 N = normalize(fragNormal);
    vec3 L = normalize(vec3(0.3, 0.7, 0.6));
    float diffuse = max(dot(N, L), 0.0);
    float ambient = 0.3;
    float lighting = ambient + 0.7 * diffuse;
    FragColor = vec4(fragColor.rgb * lighting, fragColor.a);
}
";

            VertexShader = vertexShader;
            GeometryShader = geometryShader;
            FragmentShader = fragmentShader;
        }

        public Dictionary<string, Uniform<IwVector2f>> Vec2Uniforms { get; set; }
    }
}
