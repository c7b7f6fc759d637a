/*
 * Serializable enum of topology levels, from Vertices at 0 up to Objects.
 */
using System;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
    public enum TopologyType
    {
        Vertices,
        Edges,
        Constraints,
        Faces,
        Objects
    }
}
