/*
 * Attaches a one-off tangency constraint to a B-rep entity as an IwAttribute and saves and loads
 * it in either the ASCII or the binary form of an IwDatabaseIO file. The record holds a constraint
 * type, a rotation angle, a tangency strength and a constraint offset. DirectWrite emits the
 * attribute id, the behavior and the format version, then those four values; DirectRead is given
 * the id and behavior and reads from the version onward. The version decides which fields are
 * present, so version 1 records without an offset still load. MakeCopy goes through the copy
 * constructor, so every field is carried over.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    [Serializable]
    public partial class BrepTangencyOverrideAttribute : IwAttribute
    {
        /// <summary>
        /// Format version written into every record; DirectRead understands 1 (no offset) and 2
        /// (with offset), so a new field needs this raised and a matching branch in both read
        /// paths.
        /// </summary>
        const int  m_nVersion = 2;
        
        #region Constructors and initializer
        /// <summary>
        /// Used by DirectRead, which fills the fields afterwards; until then the doubles are zero
        /// and the constraint type holds the enum's zero value.
        /// </summary>
        public BrepTangencyOverrideAttribute() : base(329, IwAttributeBehaviorType.Reference)
        {
        }
                
        /// <summary>
        /// Uses the same attribute id and Reference behavior as the parameterless constructor, with
        /// the four constraint values set directly.
        /// </summary>
        public BrepTangencyOverrideAttribute(OneOffConstraintType oneOffConstraint,
                                             double rotationAngle,
                                             double tangencyStrength,
                                             double constraintOffset) : base(329, IwAttributeBehaviorType.Reference)
        {
            this.TypeOfOneOffConstraint = oneOffConstraint;
            this.RotationAngle = rotationAngle;
            this.TangencyStrength = tangencyStrength;
            this.ConstraintOffset = constraintOffset;
        }

        /// <summary>
        /// Takes the id and behavior from the source rather than the fixed 329, so a copy keeps
        /// whatever DirectRead assigned; the remaining fields are doubles and an enum, so the copy
        /// shares no state with the source.
        /// </summary>
        public BrepTangencyOverrideAttribute(BrepTangencyOverrideAttribute source) : base(source.m_lAttributeId, source.m_eBehavior)
        {
            this.m_lAttributeId = source.m_lAttributeId;
            this.m_eBehavior = source.m_eBehavior;
            this.TypeOfOneOffConstraint = source.TypeOfOneOffConstraint;
            this.RotationAngle = source.RotationAngle;
            this.TangencyStrength = source.TangencyStrength;
            this.ConstraintOffset = source.ConstraintOffset;
        }
        #endregion

        #region Public properties
        public OneOffConstraintType TypeOfOneOffConstraint { get; set; }
        public double RotationAngle { get; set; }
        public double TangencyStrength { get; set; }
        public double ConstraintOffset { get; set; }
        #endregion

        #region Overriden methods
        public override IwAttribute MakeCopy()
        {
            return new BrepTangencyOverrideAttribute(this);
        }
        #endregion

        #region Writing and reading a version file
        /// <summary>
        /// The stream must be positioned at the version value, because the id and behavior that
        /// DirectWrite puts first arrive here as arguments. For a version below 1 nothing more is
        /// read, and all four values keep their defaults.
        /// </summary>
        public static BrepTangencyOverrideAttribute DirectRead(IwDatabaseIO rDB, int id, IwAttributeBehaviorType behavior)
        {
            BrepTangencyOverrideAttribute cAttribute = new BrepTangencyOverrideAttribute();
            cAttribute.m_eBehavior = behavior;
            cAttribute.m_lAttributeId = id;

            if (rDB.FileType == IwFileType.ASCIIFileType)
            {
                // Tokens are read in the order DirectWrite prints them; for example, a version 1
                // line ending "1 3 0.5 2" gives type 3, angle 0.5, strength 2 and offset 0.0.
                int nVersion = Convert.ToInt32(rDB.ReadNextTextToken());
                if (nVersion >= 1)
                {
                    cAttribute.TypeOfOneOffConstraint = (OneOffConstraintType)Convert.ToInt32(rDB.ReadNextTextToken());
                    cAttribute.RotationAngle = Convert.ToDouble(rDB.ReadNextTextToken());
                    cAttribute.TangencyStrength = Convert.ToDouble(rDB.ReadNextTextToken());
                    cAttribute.ConstraintOffset = 0.0;
                }
                if (nVersion >= 2)
                {
                    // This check sits outside the version 1 block, but it can only be true when
                    // that block has also run.
                    cAttribute.ConstraintOffset = Convert.ToDouble(rDB.ReadNextTextToken());
                }             
            }
            else
            {
                int nVersion;
                rDB.ReadInt(out nVersion);

                if (nVersion >= 1)
                {
                    int nTypeOfOneOffConstraint;
                    rDB.ReadInt(out nTypeOfOneOffConstraint);
                    cAttribute.TypeOfOneOffConstraint = (OneOffConstraintType)nTypeOfOneOffConstraint;
                    double dValue;
                    rDB.ReadDouble(out dValue);
                    cAttribute.RotationAngle = dValue;
                    rDB.ReadDouble(out dValue);
                    cAttribute.TangencyStrength = dValue;
                    cAttribute.ConstraintOffset = 0.0;
                    // The binary path uses the same field order as the ASCII path, and it reads
                    // the offset only for version 2 or later.
                    if (nVersion >= 2)
                    {
                        rDB.ReadDouble(out dValue);
                        cAttribute.ConstraintOffset = dValue;                 
                    }                                   
                }                            
            }
            return cAttribute;            
        }
        public override bool DirectWrite(IwDatabaseIO database)
        {
            int lAttributeId = this.AttributeId;
            int eBehavior = (int)this.Behavior;
            int typeOfOneOffConstraint = (int)this.TypeOfOneOffConstraint;

            // Three leading spaces, then seven space-separated values: id, behavior, version, the
            // constraint type as an integer, angle, strength and offset.
            string asReadWriteFormat = "   {0} {1} {2} {3} {4} {5} {6}";
            if (database.FileType == IwFileType.ASCIIFileType)
            {
                database.OutStreamPtr.WriteLine(asReadWriteFormat,
                                                lAttributeId,
                                                eBehavior,
                                                m_nVersion,
                                                typeOfOneOffConstraint,
                                                this.RotationAngle,
                                                this.TangencyStrength,
                                                this.ConstraintOffset);
            }
            else
            {   
                database.WriteInt(lAttributeId);
                database.WriteInt(eBehavior);
                database.WriteInt(m_nVersion);                
                database.WriteInt(typeOfOneOffConstraint);                
                database.WriteDouble(this.RotationAngle);
                database.WriteDouble(this.TangencyStrength);
                database.WriteDouble(this.ConstraintOffset);
                
            }
            return true;
        }
        #endregion
    }
}
