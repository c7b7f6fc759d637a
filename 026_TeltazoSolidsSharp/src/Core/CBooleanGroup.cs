/*
 * Holds the persisted settings of one boolean group: the Guids of its operator objects, the
 * boolean operation and mode, and the fillet radius, blend scale, cross section, shape and four
 * flags choosing which edges get filleted. Each field carries a numbered PersistedField tag under
 * a versioned contract. The copy constructor carries over every field and gives the copy its own
 * ID array, and Dispose releases that array.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Fillet;

namespace Teltazo.SolidsSharp.Core
{


    /// <summary>
    /// Describes a boolean operation group.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.cbooleangroup", 1)]
    public class CBooleanGroup : IwAObject
    {
        [PersistedField(1)] public IwTArray<Guid> m_operatorsUniqueIDs = new IwTArray<Guid>();

        [PersistedField(2)] public IwBooleanOperationType m_booleanOperation;

        [PersistedField(3)] public BooleanModeType m_booleanMode;

        [PersistedField(4)] public double m_filletRadius;

        [PersistedField(5)] public double m_filletBlendScale;

        [PersistedField(6)] public FilletCrossSectionType m_filletCrossSection;

        [PersistedField(7)] public FilletShapeType m_filletType;

        [PersistedField(8)] public bool m_filletAllEdges;

        [PersistedField(9)] public bool m_filletCurrentObject;

        [PersistedField(10)] public bool m_filletOperators;

        [PersistedField(11)] public bool m_filletIntersections;

        //---------------------------------------------------------------
        public CBooleanGroup()
        {
        }

        public CBooleanGroup(CBooleanGroup orig)
        {
            // Appends into this instance's own array, created by the field initializer, rather
            // than taking orig's reference, so disposing one group never disposes the other's
            // array.
            m_operatorsUniqueIDs.Append(orig.m_operatorsUniqueIDs);
            m_booleanOperation = orig.m_booleanOperation;
            m_booleanMode = orig.m_booleanMode;
            m_filletRadius = orig.m_filletRadius;
            m_filletBlendScale = orig.m_filletBlendScale;
            m_filletCrossSection = orig.m_filletCrossSection;
            m_filletType = orig.m_filletType;
            m_filletAllEdges = orig.m_filletAllEdges;
            m_filletCurrentObject = orig.m_filletCurrentObject;
            m_filletOperators = orig.m_filletOperators;
            m_filletIntersections = orig.m_filletIntersections;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // The array is released only when disposing is true, not on the finalizer path,
                // and the null check covers the public field having been cleared.
                if (disposing && m_operatorsUniqueIDs != null)
                {
                    m_operatorsUniqueIDs.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
