/*
 * Scores each subdivision-surface vertex as a peak or valley and then smooths the scores. A
 * parallel pass over index ranges stores the raw GetPeaksAndValleys value and merges each range's
 * bounding box into a total under a lock. maxSize is then taken as a percentage of that box. A
 * sequential pass turns the values within plus or minus maxSize into signed fractions, zeroes
 * larger ones and writes them to each vertex's Sharpness. A last pass replaces each output with an
 * edge-weighted average of neighboring Sharpness values.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects
{
    public partial class HSLColor
    {
        public static void CalculatePeaksAndValleysForSSVertices(IwTArray<IwSSVertex> vertArr, IwSSBrep pMeshData, double percentOfSize, out double maxSize, IwTArray<double> peakOrValleyNumber)
        {
            int count = vertArr.Size;
            peakOrValleyNumber.SetSize(count);

            int threadCount = Environment.ProcessorCount;
            var partitioner = Partitioner.Create(0, count, Math.Max(1, count / threadCount));

            var totalBBox = new IwExtent3d();

            Parallel.ForEach(partitioner, (range, loopState) =>
            {
                int start = range.Item1;
                int end = range.Item2;
                var localBBox = new IwExtent3d();

                for (int i = start; i < end; i++)
                {
                    var vert = vertArr[i];
                    localBBox.AddPoint3d(vert.m_point);
                    // The slot is reset first, so a zero from GetPeaksAndValleys leaves 0.
                    peakOrValleyNumber[i] = 0;

                    double val = vert.GetPeaksAndValleys(pMeshData);
                    if (val != 0)
                        peakOrValleyNumber[i] = val;
                }

                // The lock on pMeshData only guards merging this range's box into the shared
                // totalBBox.
                lock (pMeshData)
                {
                    totalBBox.AddExtent3d(localBBox);
                }
            });

            // For example, percentOfSize 5 with a largest diagonal component of 200 gives maxSize
            // 10.
            maxSize = percentOfSize * totalBBox.DiagonalVector.MaxDimension / 100.0;

            // Normalize values
            for (int i = 0; i < count; i++)
            {
                var vert = vertArr[i];
                double val = peakOrValleyNumber[i];

                // With maxSize 10, the value 12 becomes 0, 2 becomes 0.8 and -2 becomes -0.8, so
                // smaller magnitudes score nearer to plus or minus 1.
                if (Math.Abs(val) > maxSize)
                    peakOrValleyNumber[i] = 0;
                if (val < maxSize && val > 0)
                    peakOrValleyNumber[i] = (maxSize - val) / maxSize;
                if (val < 0 && val > -maxSize)
                    peakOrValleyNumber[i] = -(maxSize - Math.Abs(val)) / maxSize;

                vert.Sharpness = peakOrValleyNumber[i];
            }

            // Smooth sharpness values using incident edges
            var sharpEdges = new IwTArray<IwSSEdge>();

            for (int i = 0; i < count; i++)
            {
                var vert = vertArr[i];
                vert.GetEdgesStartingHere(sharpEdges);
                double newSharpness = 0;

                foreach (var edge in sharpEdges)
                {
                    // Each edge contributes the vertex itself with weight 1, its end vertex with
                    // weight 1 and the CCWE end vertex with weight 0.5, which is where the 2.5
                    // divisor per edge comes from.
                    newSharpness += vert.Sharpness;
                    newSharpness += edge.EndVertex.Sharpness + 0.5 * edge.CCWE.EndVertex.Sharpness;
                }
                
                double newSharpnessAve = newSharpness / (2.5 * sharpEdges.Size);
                // Only the output array is overwritten, and Sharpness keeps the normalized values,
                // so every vertex is smoothed from unsmoothed neighbors whatever the loop order.
                peakOrValleyNumber[i] = newSharpnessAve;
            }
        }
    }
}
