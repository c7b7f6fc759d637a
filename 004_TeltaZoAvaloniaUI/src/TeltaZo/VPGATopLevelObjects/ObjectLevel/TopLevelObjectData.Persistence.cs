using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

/// <summary>
/// Defines the behavior when a SolidWorks-backed object loses access to its model document.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.objectlevel.solidworksunavailableaction")]
internal enum SolidworksUnavailableAction
{
    /// <summary>Performs no automatic action.</summary>
    DoNothing,

    /// <summary>Hides the object.</summary>
    Hide,

    /// <summary>Deletes the object.</summary>
    Delete
}
