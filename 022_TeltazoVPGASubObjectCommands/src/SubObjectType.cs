/*
 * Serializable enum of sub-object kinds; All is its own value, not a flag combination.
 */
using System;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
    public enum SubObjectType
    {
        Vertex,
        Edge,
        Constraint,
        Face,
        All
    }
}
