/*
 * Event-type flags, enumeration direction and speed codes for the Sorting namespace, each tagged
 * with PersistedEnum.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sorting
{
    [PersistedEnum("psiw.solidsharp.sorting.eventtypeenum")]
    [Flags]
    public enum EventTypeEnum
    {
        None = 0,
        Changed = 1,
        Cleared = 2,
        Added = 4,
        Removed = 8,
        /// <summary>
        /// 1|2|4|8 = 15 covers the four base events, and All below adds Inserted and RemovedAt for
        /// 63.
        /// </summary>
        Basic = Changed | Cleared | Added | Removed,
        Inserted = 16,
        RemovedAt = 32,
        All = Basic | Inserted | RemovedAt
    }

    [PersistedEnum("psiw.solidsharp.sorting.enumerationdirection")]
    public enum EnumerationDirection
    {
        Forwards,
        Backwards
    }

    [PersistedEnum("psiw.solidsharp.sorting.speed")]
    public enum Speed : short
    {
        PotentiallyInfinite = 1,
        Linear = 2,
        Log = 3,
        Constant = 4
    }
}
