/*
 * Writes polygons as ASCII text in a facet/outerloop/vertex layout, grouped into blocks opened by
 * a "solid data__NNNNNN" line and closed by "endsolid". The constructor opens the first block,
 * OutputPolygon may close the current block and open a new colored one depending on the mode, and
 * CompletedPolygonOutput closes the last one. Called in that order, each opened block gets one
 * closing line. Triangles, fans and strips become triangular facets through OutputTriangle, which
 * drops degenerate ones, while quads are written directly as four-vertex facets.
 */
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    internal class IwPolygonSLPOutput : IwFileBasedPolyOutput
    {
        /// <summary>
        /// A mode of 1 starts a new block whenever the surface changes, and 2 starts one for every
        /// polygon. Other values keep everything in the first block.
        /// </summary>
        private int m_mode;
        /// <summary>
        /// Compared by reference only, to detect a change of surface in mode 1.
        /// </summary>
        private IwSurface m_lastSurface;
        /// <summary>
        /// Number of the block currently open, written six digits wide.
        /// </summary>
        private int m_solidCounter;
        /// <summary>
        /// Counts block switches; its remainder by six picks the block color.
        /// </summary>
        private int lCount;
        public IwPolygonSLPOutput(
            string outputFileName,
            IwPolygonOutputType eOutputType,
            int lMode,
            out bool rbFailure
            )
          : base(outputFileName, IwFileType.ASCIIFileType, true, out rbFailure)
        {
            this.m_mode = lMode;
            this.m_solidCounter = 1;
            this.m_lastSurface = null;
            this.m_eOutputType = eOutputType;
            StringBuilder stringBuilder = new StringBuilder();
            // Counter 1 is formatted as data__000001. This first header carries no color.
            stringBuilder.AppendFormat("solid data__{0:000000}", m_solidCounter);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
        }
        public override void OutputPolygon(
            int lPolygonType,
            int numberOfPoints,
            IwVector3d[] aPolygonPoints,
            IwVector3d[] aPolygonNormals,
            IwVector2d[] aPolygonUVPoints,
            IwSurface surface)
        {
            // Because && binds tighter than ||, this reads as mode 2, or mode 1 with a different
            // surface object. In mode 1 the last surface starts as null, so the first polygon with
            // a surface closes the constructor's block with no facets in it.
            if (this.m_mode == 2 || this.m_mode == 1 && !object.ReferenceEquals(surface, m_lastSurface))
            {
                StringBuilder stringBuilder1 = new StringBuilder();
                stringBuilder1.AppendFormat("endsolid data__{0:000000}", m_solidCounter);
                this.m_dataBase.ABWriteStringNatural(stringBuilder1.ToString());
                this.m_solidCounter++;
                // The first switch makes lCount 1, and the gray default is overwritten by
                // whichever remainder branch matches.
                ++this.lCount;
                IwVector3d iwVector3d = new IwVector3d(0.8, 0.8, 0.8);
                if (this.lCount % 6 == 0)
                    iwVector3d.Set(1.0, 0.3, 0.3);
                if (this.lCount % 6 == 1)
                    iwVector3d.Set(0.3, 0.3, 1.0);
                if (this.lCount % 6 == 2)
                    iwVector3d.Set(0.3, 1.0, 1.0);
                if (this.lCount % 6 == 3)
                    iwVector3d.Set(1.0, 0.3, 0.3);
                if (this.lCount % 6 == 4)
                    iwVector3d.Set(0.3, 1.0, 0.3);
                if (this.lCount % 6 == 5)
                    iwVector3d.Set(1.0, 1.0, 0.3);
                stringBuilder1.Clear();
                StringBuilder stringBuilder2 = stringBuilder1;
                // F20 writes each component with twenty digits after the decimal point.
                stringBuilder2.AppendFormat("solid data__{0:000000}  color {1:F20} {2:F20} {3:F20}", m_solidCounter, iwVector3d.x, iwVector3d.y, iwVector3d.z);
                this.m_dataBase.ABWriteStringNatural(stringBuilder1.ToString());
            }
            // Updated for every polygon, so mode 1 compares against the surface of the immediately
            // preceding call.
            this.m_lastSurface = surface;
            // Type 0 is a single triangle with one normal per vertex.
            if (lPolygonType == 0)
            {
                if (numberOfPoints != 3)
                    IwAssert.Fails();
                // If the product of the first two edges, dotted with the first normal, is below
                // -1e-6, a message is raised, but the triangle is still written.
                if (((aPolygonPoints[1] - aPolygonPoints[0]) * (aPolygonPoints[2] - aPolygonPoints[1])).Dot(aPolygonNormals[0]) < -1.0 / 1000000.0)
                    IwAssert.Message("Bad normal in OutputPolygon");
                this.OutputTriangle(aPolygonPoints[0], aPolygonPoints[1], aPolygonPoints[2], aPolygonNormals[0], aPolygonNormals[1], aPolygonNormals[2]);
            }
            else
            {
                // Type 1 is a quad written as one facet with four normals and four vertices,
                // bypassing OutputTriangle and its degenerate-edge check.
                if (lPolygonType == 1)
                {
                    if (numberOfPoints != 4)
                        IwAssert.Fails();
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Clear();
                    stringBuilder.AppendFormat("  facet", new object[0]);
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    for (int lIndex = 0; lIndex < 4; ++lIndex)
                    {
                        stringBuilder.Clear();
                        stringBuilder.AppendFormat("      normal {0:F20} {1:F20} {2:F20}", aPolygonNormals[lIndex].x, aPolygonNormals[lIndex].y, aPolygonNormals[lIndex].z);
                        this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    }
                    stringBuilder.Clear();
                    stringBuilder.AppendFormat("    outerloop", new object[0]);
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    for (int lIndex = 0; lIndex < 4; ++lIndex)
                    {
                        stringBuilder.Clear();
                        stringBuilder.AppendFormat("      vertex {0:F20} {1:F20} {2:F20}", aPolygonPoints[lIndex].x, aPolygonPoints[lIndex].y, aPolygonPoints[lIndex].z);
                        this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    }
                    stringBuilder.Clear();
                    stringBuilder.AppendFormat("    endloop", new object[0]);
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    stringBuilder.Clear();
                    stringBuilder.AppendFormat("  endfacet", new object[0]);
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
                if (lPolygonType == 2)
                    IwAssert.Fails();
                // Type 3 is a fan from point 0, so five points give (0,1,2), (0,2,3) and (0,3,4).
                if (lPolygonType == 3)
                {
                    for (int index = 2; index < numberOfPoints; ++index)
                        this.OutputTriangle(aPolygonPoints[0], aPolygonPoints[index - 1], aPolygonPoints[index], aPolygonNormals[0], aPolygonNormals[index - 1], aPolygonNormals[index]);
                }
                // Types other than 4 end here, including types 1 and 3 after their output.
                if (lPolygonType != 4)
                    return;
                // Type 4 is a strip in which odd steps swap the last two points, so four points
                // give (0,1,2) then (1,3,2) and the triangles share one winding.
                for (int i = 2; i < numberOfPoints; ++i)
                {
                    if (i % 2 == 0)
                        this.OutputTriangle(aPolygonPoints[i - 2], aPolygonPoints[i - 1], aPolygonPoints[i], aPolygonNormals[i - 2], aPolygonNormals[i - 1], aPolygonNormals[i]);
                    else
                        this.OutputTriangle(aPolygonPoints[i - 2], aPolygonPoints[i], aPolygonPoints[i - 1], aPolygonNormals[i - 2], aPolygonNormals[i], aPolygonNormals[i - 1]);
                }
            }
        }
        public override void CompletedPolygonOutput()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Closes the block left open by the constructor or the last switch, before the base
            // completion runs.
            stringBuilder.AppendFormat("endsolid data__{0:000000}", m_solidCounter);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            base.CompletedPolygonOutput();
        }
        public void OutputTriangle(
            IwVector3d p0,
            IwVector3d p1,
            IwVector3d p2,
            IwVector3d n0,
            IwVector3d n1,
            IwVector3d n2)
        {
            IwVector3d edge01 = p1 - p0;
            IwVector3d edge02 = p2 - p0;
            IwVector3d edge12 = p2 - p1;
            // Edges shorter than this count as zero. For p0.MaxDimension 999 the limit is 1e-24 *
            // 1000 / 1000 = 1e-24, and a triangle with any such edge is skipped without output.
            double minEdgeLength = 1e-24 * (1.0 + p0.MaxDimension) / 1000.0;
            if (edge01.Length() < minEdgeLength || edge02.Length() < minEdgeLength || edge12.Length() < minEdgeLength)
                return;
            // Each facet lists three normals, one per vertex, before its loop of three vertices.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Clear();
            stringBuilder.AppendFormat("  facet", new object[0]);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("      normal {0:F20} {1:F20} {2:F20}", n0.x, n0.y, n0.z);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("      normal {0:F20} {1:F20} {2:F20}", n1.x, n1.y, n1.z);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("      normal {0:F20} {1:F20} {2:F20}", n2.x, n2.y, n2.z);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("    outerloop", new object[0]);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("      vertex {0:F20} {1:F20} {2:F20}", p0.x, p0.y, p0.z);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("      vertex {0:F20} {1:F20} {2:F20}", p1.x, p1.y, p1.z);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("      vertex {0:F20} {1:F20} {2:F20}", p2.x, p2.y, p2.z);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("    endloop", new object[0]);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            stringBuilder.Clear();
            stringBuilder.AppendFormat("  endfacet", new object[0]);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
        }
    }
}
