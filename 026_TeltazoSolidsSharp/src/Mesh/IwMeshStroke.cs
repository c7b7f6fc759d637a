/*
 * Declares an empty stroke type with no fields or behavior.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    public class IwMeshStroke
    {
        public IwMeshStroke()
        {
        }
    }
}
