/*
 * Subtracts one from every entry in place; for example, face IDs {1, 5} become {0, 4}.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes;

[Serializable]
public class MeshComandHelpers
{
    public static void ConvertFaceIDToIndex(IwTArray<int> faceIds)
    {
        for (int i = 0; i < faceIds.Size; i++)
            faceIds[i] = faceIds[i] - 1;
    }
}
