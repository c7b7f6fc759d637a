/*
 * Builds a GLSL 3.30 program that colors surfaces by their normal for debugging. Positions go
 * through separate model-view and projection matrices. The raw inNormal attribute is passed to the
 * fragment stage without any transform, so the colors show the normals as supplied.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.OpenGL
{
    public class NormalDebugShader : EmbeddedShader
    {
        public NormalDebugShader()
        {
            VertexAttributes.Add("inPosition");
            // The vertex shader has no layout qualifiers, so the location each attribute gets
            // depends on how the program is linked.
            VertexAttributes.Add("inNormal");
            SeparateModelViewProjection = true;

            StringBuilder vertexShader = new StringBuilder();
            vertexShader.Append("#version 330 core \n");
            vertexShader.Append("uniform mat4 modelViewMatrix; \n");
            vertexShader.Append("uniform mat4 projectionMatrix; \n");
            vertexShader.Append("in vec3 inPosition; \n");
            vertexShader.Append("in vec3 inNormal; \n");
            vertexShader.Append("out vec3 vNormal; \n");
            vertexShader.Append("void main(void) \n");
            vertexShader.Append("{ \n");
            vertexShader.Append("  gl_Position = projectionMatrix * modelViewMatrix * vec4(inPosition, 1.0); \n");
            vertexShader.Append("  vNormal = inNormal; \n");
            vertexShader.Append("}");

            VertexShader = vertexShader.ToString();

            vertexShader.Clear();

            vertexShader.Append("#version 330 core \n");
            vertexShader.Append("in vec3 vNormal; \n");
            vertexShader.Append("out vec4 fragColor; \n");
            vertexShader.Append("void main(void) \n");
            vertexShader.Append("{ \n");
            vertexShader.Append("  vec3 n = normalize(vNormal); \n");
            // Each normal component is mapped from [-1,1] to [0,1]. For example, (0,0,1) becomes
            // (0.5, 0.5, 1.0), a light blue. Normalizing first restores unit length after
            // interpolation.
            vertexShader.Append("  fragColor = vec4(n * 0.5 + 0.5, 1.0); \n");
            vertexShader.Append("}");

            FragmentShader = vertexShader.ToString();
        }
    }
}
