/*
 * Stores a path of points across a mesh, with one face index per segment, and measures its shape
 * once in the constructor. The measures are per-segment and total length, summed turning angle,
 * the largest offset from the straight chord between the end points, whether any point projects
 * past that chord's ends, and a unit normal to the plane the path bends in. Nothing recomputes
 * these fields if the arrays change later.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SolidsSharp.Mesh
{

    public class IwMeshPath : IwAObject
    {

        public IwTArray<IwVector3d> m_points = new IwTArray<IwVector3d>();
        public IwTArray<int> m_faces = new IwTArray<int>();
        public IwMesh m_mesh;
        public IwVector3d m_normalToPath;
        public IwTArray<double> m_lengths = new IwTArray<double>();
        public double m_pathLength; // cumulative length of wandering path
        public double m_pathAngle; // cumulative angle of wandering path
        public double m_chordHeight; // max distance of points from line from first point to last point
        public bool m_pathOutsideEnds; // is a point outside the line from first to last
        public IwExtent3d m_bbox;
        public IwPolyEdge m_edge;

        public IwMeshPath(IwMesh mesh, IwTArray<IwVector3d> points, IwTArray<int> faces, IwVector3d? cutPlane)
        {
            // Each segment needs one face, so n points carry n-1 faces; an empty point list fails
            // this check before points[0] is read.
            IwAssert.IsTrue(points.Size - 1 == faces.Size);

            this.m_points.Append(points);
            this.m_faces.Append(faces);

            if (cutPlane != null)
            {
                this.m_normalToPath = (IwVector3d)cutPlane;
            }

            IwVector3d maxChordVector = IwVector3d.Zero;
            IwVector3d chordVec = points[0];
            IwVector3d chord = points.LastElement - chordVec;
            double maxChord = 0;

            this.m_pathOutsideEnds = false;
            double pathAngle = 0;
            double pathLength = 0;
            for (int i = 1; i < points.Size; ++i)
            {
                IwVector3d lineClosest = IwGeometryUtilities.LineClosestPoint(chordVec, chord, points[i]);
                double unused;
                IwGeometryUtilities.LineClosestPoint(chordVec, chord, points[i], out unused);
                // The out value is the projection's parameter along the chord, so anything outside
                // 0..1, with 1e-6 slack, falls before the first point or past the last.
                if (unused < -1e-6 || unused > 1 + 1e-6)
                {
                    this.m_pathOutsideEnds = true;
                }

                IwVector3d v = points[i] - lineClosest;
                double vLength = v.Length();
                if (vLength > maxChord)
                {
                    maxChord = vLength;
                    maxChordVector = v;
                }

                double chunkDist = points[i - 1].DistanceBetween(points[i]);
                this.m_lengths.Add(chunkDist);
                pathLength += chunkDist;

                // Turning needs two segments, so angles start at the third point; with a cut plane
                // they are measured counterclockwise about its normal.
                if (i > 1)
                {
                    IwVector3d v1 = points[i - 1] - points[i - 2];
                    IwVector3d v2 = points[i] - points[i - 1];

                    if (cutPlane != null)
                    {
                        double a = this.m_normalToPath.CCWAngleBetweenInDegrees(v1, v2);
                        pathAngle += a;
                    }
                    else
                    {
                        double ang = v1.AngleBetweenInDegrees(v2);
                        pathAngle += ang;
                    }
                }

            }
            this.m_chordHeight = maxChord;
            this.m_pathLength = pathLength;
            this.m_pathAngle = Math.Abs(pathAngle);

            // This product replaces the cut-plane normal only when its squared length exceeds
            // 1e-24, so a straight or one-point path keeps the cut plane. The loop above has
            // already used the cut plane, so m_pathAngle is unaffected.
            IwVector3d normToPath = maxChordVector * chord;
            if (normToPath.LengthSquared() > 1e-24)
            {
                normToPath.Unitize();
                this.m_normalToPath = normToPath;
            }

        }

        public void Draw()
        {
            Gfx.DrawPolyLine(this.m_points);
        }
    }


}
