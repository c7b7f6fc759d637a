/*
 * Builds a named graph node and, while constructing it, registers it as the globally open context
 * container.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.platformcontextcontainer", 1)]
    public class PlatformContextContainer : GraphNode
    {
        public PlatformContextContainer(string name)
        {
            Name = name;
            // Overwrites shared static state, so the most recently constructed container becomes
            // the open one.
            Global.OpenContextContainer = this;
            AddChild(this);
            RemoveChild(this);
        }
    }
}
