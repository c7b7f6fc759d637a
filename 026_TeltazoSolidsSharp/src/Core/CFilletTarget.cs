/*
 * Holds one fillet target: the kind of object picked, edge or face and vertex IDs, edge
 * orientation, pick point, a start and end law value and an optional tag attribute, all as
 * persisted fields. Display-only arrays sit beside them and are not serialized. Each display array
 * is created on first read through its property, so callers should go through the properties,
 * since the fields can be null, for instance after deserialization.
 */
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Fillet;
using System;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.cfillettarget", 1)]
    public class CFilletTarget : IwAObject
    {
        [PersistedField(1)] private IwAttribute m_tagAttr;
        [PersistedField(2)] public FilletObjectType m_objectType;
        [PersistedField(3)] public int m_edgeOrFaceID;
        [PersistedField(4)] public IwOrientationType m_eEdgeOrientationInString;
        [PersistedField(5)] public int m_vertexID;
        [PersistedField(6)] public IwVector3d m_selectionPoint;
        /// <summary>
        /// The constructor sets the start law to 0.0 and the end law to 1.0.
        /// </summary>
        [PersistedField(7)] public double m_startLaw;
        [PersistedField(8)] public double m_endLaw;
        /// <summary>Index of the edge the user picked, set with the target; not persisted.</summary>
        [NonSerialized] public int m_lEdgeSelected;
        [NonSerialized] public IwTArray<IwCircle> m_displayCurves;
        [NonSerialized] public IwTArray<bool> m_hasGizmo;
        [NonSerialized] public IwTArray<IwVector3d> m_colors;
        [NonSerialized] public IwTArray<int> m_variableRadiusIndex;

        /// <summary>
        /// An empty array is created on first access and the same instance is returned afterwards.
        /// </summary>
        public IwTArray<IwCircle> DisplayCurves
        {
            get
            {
                if (null == m_displayCurves)
                {
                    m_displayCurves = new IwTArray<IwCircle>();
                }

                return m_displayCurves;
            }
        }

        public IwTArray<bool> HasGizmo
        {
            get
            {
                if (null == m_hasGizmo)
                {
                    m_hasGizmo = new IwTArray<bool>();
                }

                return m_hasGizmo;
            }
        }

        public IwTArray<IwVector3d> Colors
        {
            get
            {
                if (null == m_colors)
                {
                    m_colors = new IwTArray<IwVector3d>();
                }

                return m_colors;
            }
        }

        public IwTArray<int> VariableRadiusIndex
        {
            get
            {
                if (null == m_variableRadiusIndex)
                {
                    m_variableRadiusIndex = new IwTArray<int>();
                }

                return m_variableRadiusIndex;
            }
        }

        /// <summary>
        /// A new target defaults to a vertex at the origin with the same orientation and zero IDs.
        /// </summary>
        public CFilletTarget()
        {
            m_objectType = FilletObjectType.Vertex;
            m_selectionPoint = new IwVector3d(0.0, 0.0, 0.0);
            m_edgeOrFaceID = 0;
            m_vertexID = 0;
            m_startLaw = 0.0;
            m_endLaw = 1.0;
            m_eEdgeOrientationInString = IwOrientationType.SameOrientation;
        }

        /// <summary>
        /// Copies every persisted value, but leaves the selected edge and display arrays at their
        /// defaults, so display data must be rebuilt on the copy.
        /// </summary>
        public CFilletTarget(CFilletTarget orig)
        {
            m_objectType = orig.m_objectType;
            m_selectionPoint = orig.m_selectionPoint;
            m_edgeOrFaceID = orig.m_edgeOrFaceID;
            m_eEdgeOrientationInString = orig.m_eEdgeOrientationInString;
            m_vertexID = orig.m_vertexID;
            m_startLaw = orig.m_startLaw;
            m_endLaw = orig.m_endLaw;
            m_tagAttr = null;

            // If the source has no tag, the copy keeps null; otherwise it takes the result of
            // MakeCopy rather than the source's reference.
            if (null != orig.m_tagAttr)
            {
                m_tagAttr = orig.m_tagAttr.MakeCopy();
            }
        }

        public IwAttribute GetTagAttribute()
        {
            return m_tagAttr;
        }

        /// <summary>
        /// Stores the given reference without copying it; passing null clears the tag.
        /// </summary>
        public void SetTagAttribute(IwAttribute pAttr)
        {
            m_tagAttr = pAttr;
        }

    }
}
