/*
 * Serializable enum of sub-object selection modes, where None is 0.
 */
using System;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
    public enum SubObjectOptions
    {
        None,
        SelectRing,
        SelectLoop,
        SelectCluster
    }
}
