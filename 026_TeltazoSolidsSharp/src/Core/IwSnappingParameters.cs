/*
 * Holds the snapping constraint type and writes it as two ints, a version number and the
 * constraint value. ReadFromDB reads the version only to move past it, then casts the stored int
 * back to the enum.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [PersistedValueContract("psiw.solidsharp.core.iwsnappingparameters", 1)]
    public struct IwSnappingParameters
    {
        public const int VersionNumber = 1;
        public IwSnappingConstraintType SnappingConstraint { get; set; }
        public IwSnappingParameters(IwSnappingConstraintType snappingConstraint)
        {
            SnappingConstraint = snappingConstraint;
        }
        public void WriteToDB(IwDatabaseIO db)
        {
            db.WriteInt(VersionNumber);
            db.WriteInt((int)SnappingConstraint);
        }
        /// <summary>
        /// This assigns into the struct itself, so call it on a variable, not on a copy.
        /// </summary>
        public void ReadFromDB(IwDatabaseIO db)
        {
            db.ReadInt(out int versionNumber);
            db.ReadInt(out int readSnappingConstraint);
            SnappingConstraint = (IwSnappingConstraintType)readSnappingConstraint;
        }

    }
}
