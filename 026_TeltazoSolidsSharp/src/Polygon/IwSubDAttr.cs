/*
 * Holds three subdivision attributes, one each for faces, vertices and edges, that a polygon
 * vertex or edge can receive through AddAttribute. Each class can be cloned with MakeCopy and
 * saved to or loaded from an IwDatabaseIO in either an ASCII or a binary layout. Each DirectWrite
 * puts the attribute id and behavior before the fields. The matching static DirectRead starts at
 * the first field, so the id and behavior must already have been read from the stream before it is
 * called. The vertex and edge classes can also register callbacks on IwPolyBrep that turn a
 * numeric weight into a crease attribute on the element.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    [Serializable]
    public class FaceSubDAttr : IwAttribute
    {
        /// <summary>
        /// A new face attribute gets a fillet offset of 15, measured as a relative magnitude; Style
        /// and CutOutLevel keep their zero defaults.
        /// </summary>
        public FaceSubDAttr()
            : base((int)IwPolyAttributeIDs.FaceSubD, IwAttributeBehaviorType.Copy)
        {
            FilletOffsetDistance = 15;
            FilletMagnitudeType = IwMagnitudeType.Relative;
        }

        /// <summary>
        /// Besides the base copy, this sets the id and behavior fields directly from the source,
        /// then copies all four face fields, so the clone matches the source in every value
        /// DirectWrite stores.
        /// </summary>
        public FaceSubDAttr(FaceSubDAttr source)
            : base(source)
        {
            m_lAttributeId = source.m_lAttributeId;
            m_eBehavior = source.m_eBehavior;
            Style = source.Style;
            CutOutLevel = source.CutOutLevel;
            FilletOffsetDistance = source.FilletOffsetDistance;
            FilletMagnitudeType = source.FilletMagnitudeType;
        }

        public FaceSubDStyle Style { get; set; }

        public int CutOutLevel { get; set; }

        public IwMagnitudeType FilletMagnitudeType { get; set; }

        public double FilletOffsetDistance { get; set; }

        public override IwAttribute MakeCopy()
        {
            return new FaceSubDAttr(this);
        }

        /// <summary>
        /// Starts from the defaults, then overwrites all four fields in this order: style, cut-out
        /// level, magnitude type, offset. That is the order DirectWrite uses after the id and
        /// behavior.
        /// </summary>
        public static FaceSubDAttr DirectRead(IwDatabaseIO rDB, int id, IwAttributeBehaviorType behavior)
        {
            FaceSubDAttr pAttribute = new FaceSubDAttr();

            if (rDB.FileType == IwFileType.ASCIIFileType)
            {
                // In the ASCII layout each value arrives as a text token. Convert throws a
                // FormatException on a non-numeric token, and the enum casts accept any integer,
                // even one with no named member.
                pAttribute.Style = (FaceSubDStyle)Convert.ToInt32(rDB.ReadNextTextToken());
                pAttribute.CutOutLevel = Convert.ToInt32(rDB.ReadNextTextToken());
                pAttribute.FilletMagnitudeType = (IwMagnitudeType)Convert.ToInt32(rDB.ReadNextTextToken());

                pAttribute.FilletOffsetDistance = Convert.ToDouble(rDB.ReadNextTextToken());
            }
            else
            {
                // The binary reads must stay in this sequence to line up with the three ints and
                // one double that DirectWrite emits.
                rDB.ReadInt(out int style);
                rDB.ReadInt(out int cutOutLevel);
                rDB.ReadInt(out int magType);

                rDB.ReadDouble(out double filletOffsetDistance);

                pAttribute.Style = (FaceSubDStyle)style;
                pAttribute.CutOutLevel = cutOutLevel;
                pAttribute.FilletMagnitudeType = (IwMagnitudeType)magType;
                pAttribute.FilletOffsetDistance = filletOffsetDistance;
            }

            return pAttribute;
        }

        public override bool DirectWrite(IwDatabaseIO database)
        {
            // Enums are cast to int so both layouts store them as plain integers. In ASCII all six
            // values go on one comma-separated line, so a default attribute ends with its cut-out
            // level 0, its magnitude type and 15.
            int localAttributeId = AttributeId;
            int localBehavior = (int)Behavior;
            int localStype = (int)Style;
            int localMagType = (int)FilletMagnitudeType;

            if (database.FileType == IwFileType.ASCIIFileType)
            {
                database.OutStreamPtr.WriteLine("{0}, {1}, {2}, {3}, {4}, {5}", localAttributeId, localBehavior, localStype, CutOutLevel, localMagType, FilletOffsetDistance);
            }
            else
            {
                database.WriteInt(localAttributeId);
                database.WriteInt(localBehavior);
                database.WriteInt(localStype);
                database.WriteInt(CutOutLevel);
                database.WriteInt(localMagType);

                database.WriteDouble(FilletOffsetDistance);
            }

            return true;
        }
    }

    [Serializable]
    public class VertexSubDAttr : IwAttribute
    {
        /// <summary>
        /// A new vertex attribute starts at full crease strength 100, so IsCreaseAnEdge is true
        /// until the strength is lowered.
        /// </summary>
        public VertexSubDAttr()
            : base((int)IwPolyAttributeIDs.VertexSubD, IwAttributeBehaviorType.Copy)
        {
            CreaseStrength = 100;
        }

        public VertexSubDAttr(VertexSubDAttr source)
            : base(source.m_lAttributeId)
        {
            CreaseStrength = source.CreaseStrength;
            m_lAttributeId = source.m_lAttributeId;
        }

        public double CreaseStrength { get; set; }

        /// <summary>
        /// True for a full-strength crease (100), which makes the vertex sharp like an edge;
        /// weaker creases are only partial.
        /// </summary>
        public bool IsCreaseAnEdge
        {
            // Uses >= so that any strength at or above 100 counts, including a value such as 120
            // read back from a file.
            get { return CreaseStrength >= 100.0; }
        }

        public override IwAttribute MakeCopy() { return new VertexSubDAttr(this); }

        /// <summary>
        /// Reads only the crease strength, as a text token or a binary double. The stream must sit
        /// just after the id and behavior that DirectWrite puts first.
        /// </summary>
        public static VertexSubDAttr DirectRead(IwDatabaseIO rDB, int id, IwAttributeBehaviorType behavior)
        {
            VertexSubDAttr pAttribute = new VertexSubDAttr();

            if (rDB.FileType == IwFileType.ASCIIFileType)
            {
                pAttribute.CreaseStrength = Convert.ToDouble(rDB.ReadNextTextToken());
            }
            else
            {
                rDB.ReadDouble(out double creaseStrength);

                pAttribute.CreaseStrength = creaseStrength;
            }

            return pAttribute;
        }

        public override bool DirectWrite(IwDatabaseIO database)
        {
            int localAttributeId = AttributeId;
            int localBehavior = (int)Behavior;

            if (database.FileType == IwFileType.ASCIIFileType)
            {
                database.OutStreamPtr.WriteLine("{0}, {1}, {2}", localAttributeId, localBehavior, CreaseStrength);
            }
            else
            {
                database.WriteInt(localAttributeId);
                database.WriteInt(localBehavior);
                database.WriteDouble(CreaseStrength);
            }

            return true;
        }

        /// <summary>
        /// Registers ApplyVertexWeight only when no callback is set yet, so an existing handler is
        /// kept and repeat calls change nothing.
        /// </summary>
        public static void InitVertexWeightCallback()
        {
            if (IwPolyBrep.ApplyVertexWeightCallback == null)
                IwPolyBrep.ApplyVertexWeightCallback = new IwPolyBrep.ApplyVertexWeight(ApplyVertexWeight);
        }

        public static void ApplyVertexWeight(IwPolyVertex vertex, double weight)
        {
            var va = new VertexSubDAttr();
            // Multiplies the weight by ten and caps the result at 100. A weight of 4 gives
            // strength 40, and any weight of 10 or more gives 100, a full edge-like crease. Only
            // the top end is capped, so a weight of -1 gives -10.
            va.CreaseStrength = Math.Min(100.0, weight * 10.0);

            vertex.AddAttribute(va);
        }
    }

    [Serializable]
    [PersistedContract("psiw.solidsharp.polygon.edgesubdattr", 1)]
    public class EdgeSubDAttr : IwAttribute
    {
        /// <summary>
        /// Defaults to full crease strength 100 and to start and end fillet offsets each set to a
        /// relative distance of 3.
        /// </summary>
        public EdgeSubDAttr()
            : base((int)IwPolyAttributeIDs.EdgeSubD, IwAttributeBehaviorType.Copy)
        {
            CreaseStrength = 100;
            FilletOffsetStartDistance = new Distance(DistanceUnits.Relative, 3);
            FilletOffsetEndDistance = new Distance(DistanceUnits.Relative, 3);
        }

        /// <summary>
        /// The two Distance values are assigned rather than rebuilt. If Distance is a class, the
        /// copy and the source share those objects.
        /// </summary>
        public EdgeSubDAttr(EdgeSubDAttr source)
            : base(source.m_lAttributeId)
        {
            CreaseStrength = source.CreaseStrength;
            m_lAttributeId = source.m_lAttributeId;
            Style = source.Style;
            CutOutLevel = source.CutOutLevel;
            FilletOffsetStartDistance = source.FilletOffsetStartDistance;
            FilletOffsetEndDistance = source.FilletOffsetEndDistance;
        }

        /// <summary>
        /// The field: target attaches each PersistedField number, 1 to 5, to the property's backing
        /// field rather than to the property itself.
        /// </summary>
        [field: PersistedField(1)]
        public EdgeSubDStyle Style { get; set; }

        [field: PersistedField(2)]
        public Distance FilletOffsetStartDistance { get; set; }

        [field: PersistedField(3)]
        public Distance FilletOffsetEndDistance { get; set; }

        [field: PersistedField(4)]
        public int CutOutLevel { get; set; }

        [field: PersistedField(5)]
        public double CreaseStrength { get; set; }

        public override IwAttribute MakeCopy() { return new EdgeSubDAttr(this); }

        public static void InitEdgeWeightCallback()
        {
            if (IwPolyBrep.ApplyEdgeWeightCallback == null)
                IwPolyBrep.ApplyEdgeWeightCallback = new IwPolyBrep.ApplyEdgeWeight(ApplyEdgeWeight);
        }

        public static void ApplyEdgeWeight(IwPolyEdge edge, double weight)
        {
            // By default, set the edge to crease
            var ea = new EdgeSubDAttr();
            ea.Style = EdgeSubDStyle.Crease;
            // Uses the same scale as the vertex callback: a weight of 2.5 gives 25, and a weight
            // of 15 is capped at 100.
            ea.CreaseStrength = Math.Min(100.0, weight * 10.0);

            edge.AddAttribute(ea);
        }

        /// <summary>
        /// Reads the style, the cut-out level and the strength, then the start and end Distances
        /// through Distance.DirectRead, which matches DirectWrite after its id and behavior. The
        /// binary branch assigns the values in a different order, but it reads them in this same
        /// sequence.
        /// </summary>
        public static EdgeSubDAttr DirectRead(IwDatabaseIO rDB, int id, IwAttributeBehaviorType behavior)
        {
            EdgeSubDAttr pAttribute = new EdgeSubDAttr();

            if (rDB.FileType == IwFileType.ASCIIFileType)
            {
                pAttribute.Style = (EdgeSubDStyle)Convert.ToInt32(rDB.ReadNextTextToken());
                pAttribute.CutOutLevel = Convert.ToInt32(rDB.ReadNextTextToken());
                pAttribute.CreaseStrength = Convert.ToDouble(rDB.ReadNextTextToken());
                pAttribute.FilletOffsetStartDistance = Distance.DirectRead(rDB);
                pAttribute.FilletOffsetEndDistance = Distance.DirectRead(rDB);
            }
            else
            {
                rDB.ReadInt(out int style);
                rDB.ReadInt(out int cutOutLevel);
                rDB.ReadDouble(out double creaseStrength);

                pAttribute.CreaseStrength = creaseStrength;
                pAttribute.Style = (EdgeSubDStyle)style;
                pAttribute.CutOutLevel = cutOutLevel;
                pAttribute.FilletOffsetStartDistance = Distance.DirectRead(rDB);
                pAttribute.FilletOffsetEndDistance = Distance.DirectRead(rDB);
            }

            return pAttribute;
        }

        public override bool DirectWrite(IwDatabaseIO database)
        {
            int localAttributeId = AttributeId;
            int localBehavior = (int)Behavior;
            int localStyle = (int)Style;

            if (database.FileType == IwFileType.ASCIIFileType)
            {
                database.OutStreamPtr.WriteLine("{0}, {1}, {2}, {3}, {4}", localAttributeId, localBehavior, localStyle, CutOutLevel, CreaseStrength);
                // After the line of five scalars, each Distance writes itself. The start offset
                // must come before the end offset because DirectRead reads them in that order.
                bool bRetCode = FilletOffsetStartDistance.DirectWrite(database);

                bRetCode = FilletOffsetEndDistance.DirectWrite(database);
            }
            else
            {
                database.WriteInt(localAttributeId);
                database.WriteInt(localBehavior);
                database.WriteInt(localStyle);
                database.WriteInt(CutOutLevel);
                database.WriteDouble(CreaseStrength);

                bool bRetCode = FilletOffsetStartDistance.DirectWrite(database);

                bRetCode = FilletOffsetEndDistance.DirectWrite(database);
            }

            return true;
        }
    }
}
