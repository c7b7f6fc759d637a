using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Describes the symmetry settings that apply to a model.
    /// </summary>
    public struct SymmetryDescription
    {
        /// <summary>
        /// Value type: copying the struct copies these fields, but the plane and the dictionary
        /// references are shared between copies.
        /// </summary>
        private IwAxis2Placement m_symmetryPlane;
        private IwSymmetryType m_symmetryType;
        private bool m_symmetryForAllBodies;
        private bool m_allPartsOfSymmetryAreVisible;
        private double m_symmetryRotationalAngle;
        private int m_numberSymmetryRotations;
        private Dictionary<int, int> m_rotationalVertexRelations;

        /// <summary>
        /// Constructor to setup the symmetry with the given type.
        /// </summary>
        /// <param name="symmetryType">The type of symmetry to use.</param>
        public SymmetryDescription(IwSymmetryType symmetryType) : this()
        {
            // Rotation count starts at 1 and angle at 0. Direct use of
            // default(SymmetryDescription) leaves the count at 0 and the plane at its default.
            SymmetryType = symmetryType;
            SymmetryPlane = new IwAxis2Placement(false);
            SymmetryForAllBodies = false;
            AllPartsOfSymmetryAreVisible = false;
            SymmetryRotationalAngle = 0.0;
            NumberSymmetryRotations = 1;
            RotationalVertexRelations = null;
        }
        /// <summary>
        /// The plane of the symmetry.
        /// </summary>
        public IwAxis2Placement SymmetryPlane
        {
            get
            {
                return m_symmetryPlane;
            }
            set
            {
                m_symmetryPlane = value;
            }
        }
        /// <summary>
        /// The type of the symmetry.
        /// </summary>
        public IwSymmetryType SymmetryType
        {
            get
            {
                return m_symmetryType;
            }
            set
            {
                m_symmetryType = value;
            }
        }
        /// <summary>
        /// If set, the symmetry applies to all bodies.
        /// </summary>
        public bool SymmetryForAllBodies
        {
            get
            {
                return m_symmetryForAllBodies;
            }
            set
            {
                m_symmetryForAllBodies = value;
            }
        }
        /// <summary>
        /// If set, all parts of the symmetry are visible.
        /// </summary>
        public bool AllPartsOfSymmetryAreVisible
        {
            get
            {
                return m_allPartsOfSymmetryAreVisible;
            }
            set
            {
                m_allPartsOfSymmetryAreVisible = value;
            }
        }
        /// <summary>
        /// The angle of a rotational symmetry.
        /// </summary>
        public double SymmetryRotationalAngle
        {
            get
            {
                return m_symmetryRotationalAngle;
            }
            set
            {
                m_symmetryRotationalAngle = value;
            }
        }
        /// <summary>
        /// The number of rotations of a rotational symmetry.
        /// </summary>
        public int NumberSymmetryRotations
        {
            get
            {
                return m_numberSymmetryRotations;
            }
            set
            {
                m_numberSymmetryRotations = value;
            }
        }
        /// <summary>
        /// The relations between vertices of a rotational symmetry.
        /// </summary>
        public Dictionary<int, int> RotationalVertexRelations
        {
            get
            {
                return m_rotationalVertexRelations;
            }
            set
            {
                m_rotationalVertexRelations = value;
            }
        }
        /// <summary>
        /// Returns true if any symmetry is in use.
        /// </summary>
        public bool UsingSymmetry
        {
            get
            {
                // Any type other than NoSymmetry counts as in use, whatever the plane or rotation values
                // are.
                if (SymmetryType == IwSymmetryType.NoSymmetry)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The written form's version.
        /// </summary>
        public const int VersionNumber = 1;

        public void WriteToDB(IwDatabaseIO db)
        {
            // The field order must match ReadFromDB exactly; a null relation map is written as
            // count -1.
            db.WriteInt(VersionNumber);
            db.ABWriteAxis2PlacementFull(m_symmetryPlane);
            db.WriteInt((int)m_symmetryType);
            db.WriteBoolean(m_symmetryForAllBodies);
            db.WriteBoolean(m_allPartsOfSymmetryAreVisible);
            db.WriteDouble(m_symmetryRotationalAngle);
            db.WriteInt(m_numberSymmetryRotations);
            db.WriteInt(m_rotationalVertexRelations?.Count ?? -1);
            if (m_rotationalVertexRelations != null)
            {
                foreach (KeyValuePair<int, int> relation in m_rotationalVertexRelations)
                {
                    db.WriteInt(relation.Key);
                    db.WriteInt(relation.Value);
                }
            }
        }

        public void ReadFromDB(IwDatabaseIO db)
        {
            db.ReadInt(out int versionNumber);
            db.ABReadAxis2PlacementFull(out m_symmetryPlane);
            db.ReadInt(out int symmetryType);
            m_symmetryType = (IwSymmetryType)symmetryType;
            db.ReadBoolean(out m_symmetryForAllBodies);
            db.ReadBoolean(out m_allPartsOfSymmetryAreVisible);
            db.ReadDouble(out m_symmetryRotationalAngle);
            db.ReadInt(out m_numberSymmetryRotations);
            db.ReadInt(out int relationCount);
            m_rotationalVertexRelations = relationCount < 0 ? null : new Dictionary<int, int>(relationCount);
            for (int i = 0; i < relationCount; i++)
            {
                db.ReadInt(out int key);
                db.ReadInt(out int value);
                m_rotationalVertexRelations.Add(key, value);
            }
        }
    }
}
