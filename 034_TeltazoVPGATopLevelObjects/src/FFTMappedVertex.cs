/*
 * Serializable record of a vertex position with an optional name and an optional FBX file index.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    public class FFTMappedVertex
    {
        public IwVector3d PositionOfVertex { get; set; }

        public int OptionalFBXFileIndexOfVertex { get; set; }

        public string OptionalNameOfVertex { get; set; }

        /// <summary>
        /// The index defaults to -1 and the name to null when not given.
        /// </summary>
        public FFTMappedVertex(IwVector3d position, string name = null, int fbxIndex = -1)
        {
            this.PositionOfVertex = position;
            OptionalFBXFileIndexOfVertex = fbxIndex;
            OptionalNameOfVertex = name;
         }
    }
}
