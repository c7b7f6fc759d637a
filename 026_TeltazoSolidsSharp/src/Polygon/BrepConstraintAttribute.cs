using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Ties a polygon vertex, edge or face to an element of a constraint brep: a vertex
    /// (PointVertexID), an edge (CurveEdgeID) or a face (SurfaceFaceID), each the element's
    /// UniqueId, 0 when unused. Only the ids and types are persisted; the brep they refer to is
    /// set again after loading (PrepareBrepConstraints).
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.polygon.brepconstraintattribute", 1)]
    public partial class BrepConstraintAttribute : IwAttribute
    {
        /// <summary>
        /// This attribute's type identifier. Reference behaviour is always used.
        /// </summary>
        public const int BrepConstraintAttributeID = 325;

        /// <summary>
        /// Written after the behavior value and checked on read.
        /// </summary>
        const int DatabaseVersion = 2;

        #region Constructors
        public BrepConstraintAttribute() : base(BrepConstraintAttributeID, IwAttributeBehaviorType.Reference)
        { }

        public BrepConstraintAttribute(ConstraintType eType, OneOffConstraintType eOneOffType)
            : base(BrepConstraintAttributeID, IwAttributeBehaviorType.Reference)
        {
            TypeOfConstraint = eType;
            TypeOfOneOffConstraint = eOneOffType;
        }

        /// <summary>
        /// Takes the id, behaviour, types, ids and target of the source (the target is shared).
        /// </summary>
        public BrepConstraintAttribute(BrepConstraintAttribute source) : base(source)
        {
            TypeOfConstraint = source.TypeOfConstraint;
            TypeOfOneOffConstraint = source.TypeOfOneOffConstraint;
            SurfaceFaceID = source.SurfaceFaceID;
            CurveEdgeID = source.CurveEdgeID;
            PointVertexID = source.PointVertexID;
            ProjectionDirection = source.ProjectionDirection;
            TagString = source.TagString;
            ConstraintTarget = source.ConstraintTarget;
            ConstraintOffset = source.ConstraintOffset;
            TangencyStrength = source.TangencyStrength;
            TangentAngle = source.TangentAngle;
        }
        #endregion

        #region Properties
        [field: PersistedField(1)]
        public ConstraintType TypeOfConstraint { get; set; }

        [field: PersistedField(2)]
        public OneOffConstraintType TypeOfOneOffConstraint { get; set; }

        [field: PersistedField(3)]
        public int SurfaceFaceID { get; set; }

        [field: PersistedField(4)]
        public int CurveEdgeID { get; set; }

        [field: PersistedField(5)]
        public int PointVertexID { get; set; }

        [field: PersistedField(6)]
        public IwVector3d ProjectionDirection { get; set; }

        [field: PersistedField(7)]
        public string TagString { get; set; }

        /// <summary>
        /// The brep whose elements the ids name.
        /// </summary>
        public IwBrep ConstraintTarget
        {
            get { return m_constraintTarget; }
            set { m_constraintTarget = value; }
        }

        [NonSerialized]
        public IwBrep m_constraintTarget;

        public bool IsConstrainedToReference
        {
            get { return TypeOfConstraint == ConstraintType.ReferenceConstraintTo; }
        }

        /// <summary>
        /// The surface of the constraint face, or null.
        /// </summary>
        public IwSurface SurfaceConstraint
        {
            get
            {
                IwFace face = SurfaceFaceID > 0 ? m_constraintTarget?.GetFaceFromID(SurfaceFaceID) : null;
                return face?.Surface;
            }
        }

        /// <summary>
        /// The curve of the constraint edge, or null.
        /// </summary>
        public IwCurve CurveConstraint
        {
            get { return ConstraintEdge?.Curve; }
        }

        /// <summary>
        /// The interval of the constraint edge on its curve.
        /// </summary>
        public IwExtent1d CurveInterval
        {
            get
            {
                IwEdge edge = ConstraintEdge;
                return edge != null ? edge.Interval : new IwExtent1d();
            }
        }

        private IwEdge ConstraintEdge
        {
            get { return CurveEdgeID > 0 ? m_constraintTarget?.GetEdgeFromID(CurveEdgeID) : null; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// True when the target holds every element the ids name (and at least one is named).
        /// With bCheckTarget false only the ids are looked at.
        /// </summary>
        public bool IsValid(bool bCheckTarget)
        {
            if (PointVertexID <= 0 && CurveEdgeID <= 0 && SurfaceFaceID <= 0)
                return false;
            if (!bCheckTarget)
                return true;
            if (m_constraintTarget == null)
                return false;
            if (PointVertexID > 0 && m_constraintTarget.GetVertexFromID(PointVertexID) == null)
                return false;
            if (CurveEdgeID > 0 && m_constraintTarget.GetEdgeFromID(CurveEdgeID) == null)
                return false;
            if (SurfaceFaceID > 0 && m_constraintTarget.GetFaceFromID(SurfaceFaceID) == null)
                return false;
            return true;
        }

        /// <summary>
        /// The point of the constraint vertex, or crPoint when there is none.
        /// </summary>
        public IwVector3d GetPointConstraint(IwVector3d crPoint)
        {
            IwVertex vertex = PointVertexID > 0 ? m_constraintTarget?.GetVertexFromID(PointVertexID) : null;
            return vertex != null ? vertex.Point : crPoint;
        }

        /// <summary>
        /// crPoint moved onto the constraint: the vertex point, else the closest point of the
        /// edge curve, else of the face surface. Unchanged when nothing applies.
        /// </summary>
        public IwVector3d ProjectPoint(IwVector3d crPoint, IwAObject pOwner)
        {
            if (PointVertexID > 0)
                return GetPointConstraint(crPoint);
            if (ProjectToCurve(crPoint, out IwVector3d onCurve, out IwVector3d _))
                return onCurve;
            if (CanProjectPointToGetUV(crPoint, null, out IwVector3d onSurface, out IwSurface _, out IwVector2d _))
                return onSurface;
            return crPoint;
        }

        /// <summary>
        /// crPoint dropped onto the constraint surface, with that surface and the uv; unchanged
        /// (and a null surface) when there is none.
        /// </summary>
        public IwVector3d ProjectPoint(IwVector3d crPoint, out IwSurface rSurface, out IwVector2d rUV)
        {
            if (CanProjectPointToGetUV(crPoint, null, out IwVector3d onSurface, out rSurface, out rUV))
                return onSurface;
            return crPoint;
        }

        /// <summary>
        /// Drops crPoint onto the constraint surface. cpOptDirection is not needed for the drop.
        /// </summary>
        public bool CanProjectPointToGetUV(IwVector3d crPoint, IwVector3d? cpOptDirection, out IwVector3d rPointOnSurface, out IwSurface rSurface, out IwVector2d rUV)
        {
            rPointOnSurface = crPoint;
            rUV = default(IwVector2d);
            rSurface = SurfaceConstraint;
            if (rSurface == null)
                return false;
            rSurface.DropPoint(crPoint, out rUV, out double _);
            rSurface.EvaluatePoint(rUV, out rPointOnSurface);
            return true;
        }

        /// <summary>
        /// crVector at crPoint taken into the constraint: along the edge tangent for an edge
        /// constraint, into the tangent plane for a face; with bKeepLength the result keeps the
        /// length of crVector. Unchanged when there is no constraint geometry.
        /// </summary>
        public IwVector3d ProjectVector(IwAObject pOwner, IwVector3d crPoint, IwVector3d crVector, bool bKeepLength)
        {
            IwVector3d result = crVector;
            if (ProjectToCurve(crPoint, out IwVector3d _, out IwVector3d tangent))
            {
                if (tangent.LengthSquared() > 1e-24)
                {
                    tangent.Unitize();
                    result = crVector.Dot(tangent) * tangent;
                }
            }
            else if (CanProjectPointToGetUV(crPoint, null, out IwVector3d _, out IwSurface surface, out IwVector2d uv))
            {
                surface.EvaluateNormal(uv, true, true, out IwVector3d normal);
                if (normal.LengthSquared() > 1e-24)
                {
                    normal.Unitize();
                    result = crVector - crVector.Dot(normal) * normal;
                }
            }
            if (bKeepLength && result.LengthSquared() > 1e-24)
            {
                result.Unitize();
                result = crVector.Length() * result;
            }
            return result;
        }

        /// <summary>
        /// The vector from a constrained vertex at crPoint toward a one-off vertex, made to
        /// follow TypeOfOneOffConstraint: tangent types keep it in the constraint (same length),
        /// MakePerpendicular turns it along the surface normal (toward crGuide), others leave it.
        /// </summary>
        public IwVector3d ProjectOneOffVector(IwAObject pConstrained, IwAObject pProducer, IwVector3d crPoint, IwVector3d crVector, IwVector3d crGuide)
        {
            switch (TypeOfOneOffConstraint)
            {
                case OneOffConstraintType.MakeTangent:
                case OneOffConstraintType.MakeTangentG2:
                case OneOffConstraintType.MakeTangentG3:
                case OneOffConstraintType.FromSubDEdgeDirection:
                    return ProjectVector(pConstrained, crPoint, crVector, true);
                case OneOffConstraintType.MakePerpendicular:
                    if (CanProjectPointToGetUV(crPoint, null, out IwVector3d _, out IwSurface surface, out IwVector2d uv))
                    {
                        surface.EvaluateNormal(uv, true, true, out IwVector3d normal);
                        if (normal.LengthSquared() > 1e-24)
                        {
                            normal.Unitize();
                            if (normal.Dot(crGuide) < 0.0)
                                normal = -normal;
                            return crVector.Length() * normal;
                        }
                    }
                    return crVector;
                default:
                    return crVector;
            }
        }

        /// <summary>
        /// As ProjectOneOffVector, for the vector at vertex pVertex along pEdge.
        /// </summary>
        public IwVector3d ProjectOneOffVector(int lIndex, IwPolyVertex pVertex, IwPolyEdge pEdge, IwVector3d crPoint, IwVector3d crVector, IwVector3d crGuide)
        {
            return ProjectOneOffVector(pVertex, pEdge, crPoint, crVector, crGuide);
        }

        /// <summary>
        /// Closest point and tangent of the constraint edge curve.
        /// </summary>
        private bool ProjectToCurve(IwVector3d crPoint, out IwVector3d rPoint, out IwVector3d rTangent)
        {
            rPoint = crPoint;
            rTangent = IwVector3d.Zero;
            IwEdge edge = ConstraintEdge;
            if (edge == null)
                return false;
            edge.Curve.DropPoint(edge.Interval, crPoint, null, 1.7976931348623158E+307, null, out bool bFound, out double dParam, out double _);
            if (!bFound)
                return false;
            IwVector3d[] derivs = new IwVector3d[2];
            edge.Curve.Evaluate(dParam, 1, true, derivs);
            rPoint = derivs[0];
            rTangent = derivs[1];
            return true;
        }

        /// <summary>
        /// Sets constraintBrep as the target of every constraint on the polygon vertices, edges
        /// and faces. With bKeepExistingTargets, constraints that have a target keep it.
        /// </summary>
        public static void PrepareBrepConstraints(IwPolyBrep polyBrep, IwBrep constraintBrep, bool bKeepExistingTargets)
        {
            void Prepare(IwAObject owner)
            {
                if (owner.FindAttribute(BrepConstraintAttributeID) is BrepConstraintAttribute attribute &&
                    (!bKeepExistingTargets || attribute.ConstraintTarget == null))
                {
                    attribute.ConstraintTarget = constraintBrep;
                }
            }
            foreach (IwPolyVertex vertex in polyBrep.GetPolyVertices())
                Prepare(vertex);
            foreach (IwPolyEdge edge in polyBrep.GetPolyEdges())
                Prepare(edge);
            foreach (IwPolyFace face in polyBrep.GetPolyFaces())
                Prepare(face);
        }

        /// <summary>
        /// A separate attribute sharing the target.
        /// </summary>
        public override IwAttribute MakeCopy()
        {
            return new BrepConstraintAttribute(this);
        }

        /// <summary>
        /// Reads what DirectWrite wrote after the id and behaviour, which the caller has read.
        /// An unknown version leaves the values at their defaults; version 1 has no offset,
        /// strength and angle.
        /// </summary>
        public static BrepConstraintAttribute DirectRead(IwDatabaseIO rDB, int id, IwAttributeBehaviorType behavior)
        {
            BrepConstraintAttribute at = new BrepConstraintAttribute();
            at.m_eBehavior = behavior;
            at.m_lAttributeId = id;
            int[] values = new int[5];
            double[] doubles = { at.ConstraintOffset, at.TangencyStrength, at.TangentAngle };
            if (rDB.FileType == IwFileType.ASCIIFileType)
            {
                int lVersion = Convert.ToInt32(rDB.ReadNextTextToken());
                if (lVersion < 1 || lVersion > DatabaseVersion)
                    return at;
                for (int i = 0; i < values.Length; i++)
                    values[i] = Convert.ToInt32(rDB.ReadNextTextToken());
                for (int i = 0; lVersion >= 2 && i < doubles.Length; i++)
                    doubles[i] = Convert.ToDouble(rDB.ReadNextTextToken(), System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                rDB.ReadInt(out int lVersion);
                if (lVersion < 1 || lVersion > DatabaseVersion)
                    return at;
                for (int i = 0; i < values.Length; i++)
                    rDB.ReadInt(out values[i]);
                for (int i = 0; lVersion >= 2 && i < doubles.Length; i++)
                    rDB.ReadDouble(out doubles[i]);
            }
            at.ConstraintOffset = doubles[0];
            at.TangencyStrength = doubles[1];
            at.TangentAngle = doubles[2];
            at.TypeOfConstraint = (ConstraintType)values[0];
            at.TypeOfOneOffConstraint = (OneOffConstraintType)values[1];
            at.SurfaceFaceID = values[2];
            at.CurveEdgeID = values[3];
            at.PointVertexID = values[4];
            return at;
        }

        /// <summary>
        /// Writes id, behaviour, version, the two types, the three ids, then offset, strength and
        /// angle.
        /// </summary>
        public override bool DirectWrite(IwDatabaseIO database)
        {
            int[] values = { AttributeId, (int)Behavior, DatabaseVersion, (int)TypeOfConstraint, (int)TypeOfOneOffConstraint, SurfaceFaceID, CurveEdgeID, PointVertexID };
            if (database.FileType == IwFileType.ASCIIFileType)
            {
                database.OutStreamPtr.WriteLine(string.Join(" ", values) + FormattableString.Invariant($" {ConstraintOffset:R} {TangencyStrength:R} {TangentAngle:R}"));
            }
            else
            {
                foreach (int value in values)
                    database.WriteInt(value);
                database.WriteDouble(ConstraintOffset);
                database.WriteDouble(TangencyStrength);
                database.WriteDouble(TangentAngle);
            }
            return true;
        }
        #endregion
    }
}
