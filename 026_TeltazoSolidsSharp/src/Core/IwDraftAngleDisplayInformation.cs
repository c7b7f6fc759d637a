/*
 * Stores the settings for a draft angle display: its display type, a plane given by a point and a
 * normal, a flip flag and a minimum angle. WriteToDB writes them as a versioned record, a version
 * int followed by each field in a fixed order, and ReadFromDB reads that order back.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [PersistedValueContract("psiw.solidsharp.core.iwdraftangledisplayinformation", 1)]
    public struct IwDraftAngleDisplayInformation
    {
        public const int VersionNumber = 1;
        public DraftAngleDisplayType DraftAngleDisplayType { get; set; }
        public IwVector3d DraftAnglePlanePoint { get; set; }
        public IwVector3d DraftAnglePlaneNormal { get; set; }
        public bool DraftAngleFlipDirection { get; set; }
        public double DraftAngleMinimum { get; set; }

        public void WriteToDB(IwDatabaseIO db)
        {
            // The version goes first; ReadFromDB reads it back before the fields but does not
            // branch on it.
            db.WriteInt(VersionNumber);
            db.WriteInt((int)DraftAngleDisplayType);
            db.WriteIwVector3d(DraftAnglePlanePoint);
            db.WriteIwVector3d(DraftAnglePlaneNormal);
            db.WriteBoolean(DraftAngleFlipDirection);
            db.WriteDouble(DraftAngleMinimum);
        }
        /// <summary>
        /// This assigns into the struct itself, so call it on a variable or field; called on a
        /// copy, such as one returned by a property, the values read are lost.
        /// </summary>
        public void ReadFromDB(IwDatabaseIO db)
        {
            db.ReadInt(out int versionNumber);
            db.ReadInt(out int readDraftAngleDisplayType);
            DraftAngleDisplayType = (DraftAngleDisplayType)readDraftAngleDisplayType;
            db.ReadIwVector3d(out IwVector3d readDraftAnglePlanePoint);
            DraftAnglePlanePoint = readDraftAnglePlanePoint;
            db.ReadIwVector3d(out IwVector3d readDraftAnglePlaneNormal);
            DraftAnglePlaneNormal = readDraftAnglePlaneNormal;
            db.ReadBoolean(out bool readDraftAngleFlipDirection);
            DraftAngleFlipDirection = readDraftAngleFlipDirection;
            db.ReadDouble(out double readDraftAngleMinimum);
            DraftAngleMinimum = readDraftAngleMinimum;
        }
    }
}
