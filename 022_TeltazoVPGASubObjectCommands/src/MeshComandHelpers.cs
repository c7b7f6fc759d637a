/*
 * Subtracts one from every face id in the given array, in place, so ids counted from one become
 * indices counted from zero.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class MeshComandHelpers
    {
        
        public static void ConvertFaceIDToIndex( IwTArray<int> faceIds)
        {

            for(int i =0; i < faceIds.Size; i++)
            {
                faceIds[i] = faceIds[i] - 1;
            }
        }
    }
}
