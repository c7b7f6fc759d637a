/*
 * Holds the state shared by every face-group creation operation: the selected face indices, the
 * group's Guid, a snap angle and a fixed-surface flag, all persisted.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes {
    [Serializable]
    [PersistedContract("psiw.commandmodes.abscreatefacegroupmo", 1)]
    public abstract class AbsCreateFaceGroupMO : IwMeshOperation {

        #region Fields
        [PersistedField(1)] public IwTArray<int> Faces = null;
        /// <summary>
        /// A new Guid is drawn per instance; subclasses look their group up by it, so re-execution
        /// finds the same group.
        /// </summary>
        [PersistedField(2)] public Guid ResultingFaceGroupGuid = Guid.NewGuid();
        [PersistedField(3)] public double SnapAngle = 5;
        [PersistedField(4)] public bool SurfaceIsFixed = false;
        #endregion Fields
    }
}
