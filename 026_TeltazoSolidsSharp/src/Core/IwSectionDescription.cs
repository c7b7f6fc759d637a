/*
 * Holds the settings for showing a model in section. These are whether sectioning is on, the
 * section count, a bounding box, a placement giving the section's position and orientation,
 * curvature display with its scale, cutaway, cap and X-ray flags, and three axis flags. WriteToDB
 * stores them after a version number. ReadFromDB reads the same order back and takes
 * SectionShowCap only from records of version 2 or later.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [PersistedValueContract("psiw.solidsharp.core.iwsectiondescription", 1)]
    public struct IwSectionDescription
    {
        /// <summary>
        /// Written at the head of every record; ReadFromDB compares the stored number with 2 to
        /// decide whether a cap flag follows.
        /// </summary>
        public const int VersionNumber = 2;
        public bool SectioningActive;
        public int NumberOfSections;
        public IwExtent3d SectionBoundingBox;
        public IwAxis2Placement SectionTransformation; //The section transformation, includes position and orientation.
        public bool ShowSectionCurvature;
        public double CurvatureSizeScale;
        public bool SectionShowCutaway;
        public bool SectionShowCap;
        public bool SectionFlipCutaway;
        public bool SectionXRayMode;
        public bool SectionZAxis;
        public bool SectionXAxis;
        public bool SectionYAxis;
        /// <summary>
        /// The parameter only selects this constructor: new IwSectionDescription() with no argument
        /// gives the all-zero value instead, with NumberOfSections 0, CurvatureSizeScale 0 and
        /// SectionShowCap false.
        /// </summary>
        public IwSectionDescription(bool notUsed = false)
        {
            SectionBoundingBox = default(IwExtent3d);
            SectionTransformation = new IwAxis2Placement(false);
            SectioningActive = false;
            NumberOfSections = 1;
            ShowSectionCurvature = false;
            CurvatureSizeScale = 1.0;
            SectionShowCutaway = true;
            SectionShowCap = true;
            SectionFlipCutaway = false;
            SectionXRayMode = false;
            SectionZAxis = false;
            // X is the only axis flag set by default.
            SectionXAxis = true;
            SectionYAxis = false;
        }
        public void WriteToDB(IwDatabaseIO db)
        {
            db.WriteInt(VersionNumber);
            db.WriteBoolean(SectioningActive);
            db.WriteInt(NumberOfSections);
            db.ABWriteExtent3d(SectionBoundingBox);
            db.ABWriteAxis2PlacementFull(SectionTransformation);
            db.WriteBoolean(ShowSectionCurvature);
            db.WriteDouble(CurvatureSizeScale);
            db.WriteBoolean(SectionShowCutaway);
            db.WriteBoolean(SectionFlipCutaway);
            db.WriteBoolean(SectionXRayMode);
            db.WriteBoolean(SectionZAxis);
            db.WriteBoolean(SectionXAxis);
            db.WriteBoolean(SectionYAxis);
            // SectionShowCap is written last, after the axis flags and out of declaration order,
            // so a record without it simply ends at SectionYAxis.
            db.WriteBoolean(SectionShowCap);
        }
     
        public void ReadFromDB(IwDatabaseIO db)
        {
            db.ReadInt(out int versionNumber);
            db.ReadBoolean(out bool readSectioningActive);
            SectioningActive = readSectioningActive;
            db.ReadInt(out int readNumberOfSections);
            NumberOfSections = readNumberOfSections;
            db.ABReadExtent3d(out IwExtent3d readSectionBoundingBox);
            SectionBoundingBox = readSectionBoundingBox;
            db.ABReadAxis2PlacementFull(out IwAxis2Placement readSectionTransformation);
            SectionTransformation = readSectionTransformation;
            db.ReadBoolean(out bool readShowSectionCurvature);
            ShowSectionCurvature = readShowSectionCurvature;
            db.ReadDouble(out double readCurvatureSizeScale);
            CurvatureSizeScale = readCurvatureSizeScale;
            db.ReadBoolean(out bool readSectionShowCutaway);
            SectionShowCutaway = readSectionShowCutaway;
            db.ReadBoolean(out bool readSectionFlipCutaway);
            SectionFlipCutaway = readSectionFlipCutaway;
            db.ReadBoolean(out bool readSectionXRayMode);
            SectionXRayMode = readSectionXRayMode;
            db.ReadBoolean(out bool readSectionZAxis);
            SectionZAxis = readSectionZAxis;
            db.ReadBoolean(out bool readSectionXAxis);
            SectionXAxis = readSectionXAxis;
            db.ReadBoolean(out bool readSectionYAxis);
            SectionYAxis = readSectionYAxis;
            // A record older than version 2 carries no cap flag, so true is used, the same as the
            // constructor's default.
            SectionShowCap = true;
            if (versionNumber >= 2)
            {
                db.ReadBoolean(out bool readSectionShowCap);
                SectionShowCap = readSectionShowCap;
            }
        }
    }
}
