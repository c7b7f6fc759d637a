/*
 * Builds a GLSL 3.30 program that draws each vertex as a round point sprite in its own per-vertex
 * color. The edge is softened by fading alpha between dist 0.3 and 0.5 from the sprite centre.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
    public class MultiColorSphereShader : EmbeddedShader
    {
        public MultiColorSphereShader()
        {
            VertexAttributes.Add("aPosition");
            // The order matches layout locations 0 and 1 in the vertex shader.
            VertexAttributes.Add("aColor");

            FloatUniforms["Radius"] = new Uniform<float>("Radius", 20.0f);
            // False matches the shader, which declares one combined modelViewProjectionMatrix
            // uniform.
            SeparateModelViewProjection = false;

            string vertexShader = @"
#version 330 core

layout (location = 0) in vec3 aPosition;
layout (location = 1) in vec3 aColor;

uniform mat4 modelViewProjectionMatrix;
uniform float Radius;

out vec3 fragColor;

void main()
{
    gl_Position = modelViewProjectionMatrix * vec4(aPosition, 1.0);
    
    // Use uniform point size
    gl_PointSize = Radius;
    
    fragColor = aColor;
}
";

            // Output alpha comes only from the edge falloff, because the color attribute is a vec3
            // with no alpha.
            string fragmentShader = @"
#version 330 core

in vec3 fragColor;
out vec4 FragColor;

void main()
{
    // Make points circular with smooth edges
    vec2 coord = gl_PointCoord - vec2(0.5);
    float dist = length(coord);
    
    if (dist > 0.5)
        discard;
    
    // Smooth falloff
    float alpha = 1.0 - smoothstep(0.3, 0.5, dist);
    
    FragColor = vec4(fragColor, alpha);
}
";

            VertexShader = vertexShader;
            FragmentShader = fragmentShader;
        }
    }
}
