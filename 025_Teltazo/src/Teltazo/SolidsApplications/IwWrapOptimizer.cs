/*
 * Runs a coarse-to-fine smoothing of a per-vertex direction field and of per-vertex lattice
 * positions over the mesh levels held in m_res. OptimizeOrientations(int) or
 * OptimizePositions(int) picks the start level and mode, then RunOptimizer does six passes at each
 * level and steps down until level 0 is done; in hierarchical mode each level's result is copied
 * to the next finer level through m_toUpper after its sixth pass. Each pass solves every vertex in
 * parallel ranges into a new array and swaps it into m_Q or m_O. The static compat_* helpers pick,
 * for two neighbouring vertices, the matching directions or lattice corners that the solvers
 * average and that ComputeOrientationSingularities counts. After level 0 the freeze steps may run,
 * and stopAndPropigate clears both mode flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.ApplicationsNew2;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Applications
{
  /// <summary>
  /// Smooths a four-way direction field (m_Q) and a matching lattice of sample positions
  /// (m_O) over every level of m_res. Each pass solves into a fresh array and then
  /// replaces the level's data. Level 0 is the finest, and m_meshes.Size - 1 is the coarsest.
  /// </summary>
  internal class IwWrapOptimizer
  {
    /// <summary>
    /// Holds every level's mesh, adjacency, fields and constraints; all passes read and write
    /// through it, so it must be set before any Optimize call.
    /// </summary>
    public IwMultiResolutionHierarchy m_res = null;
    public bool m_running = true;

    /// <summary>
    /// Level the next pass runs on; -1 until OptimizeOrientations(int) or OptimizePositions(int)
    /// sets it, and RunOptimizer counts it down to -1.
    /// </summary>
    public int m_level = -1;
    /// <summary>
    /// Passed as the symmetry to both OptimizeOrientations and OptimizePositions from RunOptimizer;
    /// only 4 makes a pass do anything, so at the default -1 the loop descends the levels without
    /// changing m_Q or m_O.
    /// </summary>
    public int OrientationSymmetry = -1;
    public int PositionSymmetry = -1;

    public bool m_extrinsic = true;

    public IwTArray<bool> m_attractorStrokesFlag = null;
    public IwTArray<IwTArray<int>> m_attractorStrokesIndices = null;

    public double m_progress = 1.0;
    public bool m_optimizeOrientations = false;
    public bool m_optimizePositions = false;
    /// <summary>
    /// Passes done at the current level; RunOptimizer raises it before each pass and resets it to 0
    /// when moving to a finer level.
    /// </summary>
    public int m_levelIterations = 0;
    /// <summary>
    /// True when the run started at the coarsest level; only then are results copied down to finer
    /// levels.
    /// </summary>
    public bool m_hierarchial = false;

    public bool m_interactive = false;

    public double m_lastUpdate = 0.0;

    /// <summary>
    /// Scratch array for compat_position_extrinsic_4. ThreadStatic gives each worker thread of the
    /// parallel solvers its own copy, so corner points from different vertices never overwrite each
    /// other.
    /// </summary>
    [ThreadStatic]
    private static IwVector3d[] cornerPoints;

    /// <summary>
    /// Only the hierarchy and the interactive flag are set here; the symmetry fields and
    /// m_extrinsic keep their defaults until the caller changes them.
    /// </summary>
    public IwWrapOptimizer(IwMultiResolutionHierarchy res, bool interactive)
    {
      m_res = res;
      m_interactive = interactive;
    }

    /// <summary>
    /// Draws each vertex with its direction. The line is m_quadSize / 15 long for a unit direction;
    /// a m_quadSize of 3 gives lines of 0.2.
    /// </summary>
    public void DrawOrientations(int level)
    {

      IwMesh M = m_res.m_meshes[level];
      double scale = m_res.m_quadSize;
      IwTArray<IwVector3d> Q = m_res.m_Q[level];
      for (int i = 0; i < M.NumberOfVertices; ++i)
      {
        IwVector3d q0 = Q[i];
        IwVector3d p0 = M.VertexPoints[i];

        q0 = q0 * scale / 15.0;
        var v1 = p0;
        var v2 = p0 + q0;

        Gfx.DrawLine(v1, v2);
        Gfx.DrawPoint(p0);
      }
      Gfx.Show(false);
    }
    /// <summary>
    /// Draws, for each vertex, a line from its mesh point to its lattice position in m_O and a
    /// point at that position.
    /// </summary>
    public void DrawPositions(int level)
    {
      IwMesh M = m_res.m_meshes[level];
      double scale = m_res.m_quadSize;
      IwTArray<IwVector3d> O = m_res.m_O[level];
      for (int i = 0; i < M.NumberOfVertices; ++i)
      {
        IwVector3d o0 = O[i];
        Gfx.DrawLine(M.VertexPoints[i], o0);
        Gfx.DrawPoint(o0);
      }

      Gfx.Show(false);
    }

    /// <summary>
    /// Runs until m_level drops below 0. Example: three levels started in hierarchical mode give
    /// six passes at level 2, six at level 1 and six at level 0, eighteen in all, with copies down
    /// after passes six and twelve.
    /// </summary>
    public void RunOptimizer()
    {
      int max_iters = 6;
      for (; ; )
      {
        int currentLevel = m_level;
        m_levelIterations++;

        int numberOfIterations = m_levelIterations;

        // True only on the sixth pass at a level in hierarchical mode, because the counter returns
        // to 0 when the level changes; the copy to the finer level and the iteration counters
        // depend on it.
        bool condition = m_hierarchial && !(m_levelIterations < max_iters);

        if (m_optimizeOrientations)
        {
          OptimizeOrientations(currentLevel, m_extrinsic, OrientationSymmetry);

          if ((currentLevel > 0) & condition)
          {
            // l and nextLevel both start at currentLevel - 1, so this loop body runs exactly once,
            // for the next finer level.
            for (int l = currentLevel - 1, nextLevel = currentLevel - 1; nextLevel >= l; --nextLevel)
            {
              IwVector3d[] Q0 = (m_res.m_Q[nextLevel + 1]).DataArray;
              int sizeOfKr = m_res.m_Q[nextLevel + 1].Size;
              IwIntVector2d[] adjacencyMatrix = (m_res.m_toUpper[nextLevel]).DataArray;
              IwVector3d[] Q1 = (m_res.m_Q[nextLevel]).DataArray;
              IwVector3d[] normalVecs = (m_res.m_meshes[nextLevel].NormalVectors).DataArray;

              // m_toUpper[nextLevel] maps each coarse vertex i to up to two finer vertices. A
              // negative entry means there is no vertex in that slot.
              for (int i = 0; i < sizeOfKr; ++i)
              {
                for (int j = 0; j < 2; ++j)
                {
                  int index1 = adjacencyMatrix[i][j];

                  if (index1 >= 0)
                  {
                    var q0 = Q0[i];
                    var n = normalVecs[index1];
                    // The coarse direction is made tangent at the fine vertex by removing its part
                    // along that vertex's normal n.
                    var q0_proj = q0 - n * (n.Dot(q0));

                    // A coarse direction almost parallel to the fine normal leaves too little
                    // after projection; the fine vertex then keeps its old direction and a message
                    // is raised.
                    if ((q0_proj).Length() < 0.000000000001)
                    {
                      IwAssert.Message("bug1988");
                    }
                    else
                      (Q1)[index1] = q0_proj;
                  }
                }
              }
            }
          }
          // Counts full orientation runs that reach the end of level 0 in hierarchical mode.
          if (currentLevel == 0 & condition)
          {
            m_res.m_iterationsQ++;
          }
        } //orientations

        if (m_optimizePositions)
        {
          // The symmetry passed here is OrientationSymmetry, so positions also run only when that
          // field is 4.
          OptimizePositions(currentLevel, m_extrinsic, OrientationSymmetry);

          if ((currentLevel > 0) & condition)
          {
            int lastLevel = currentLevel - 1;
            for (int nextLevel = currentLevel - 1; nextLevel >= lastLevel; --nextLevel)
            {
              IwVector3d[] O0 = m_res.m_O[nextLevel + 1].DataArray;
              int sizeOfKr = m_res.m_O[nextLevel + 1].Size;
              IwIntVector2d[] adjacencyMatrix = (m_res.m_toUpper[nextLevel]).DataArray;
              IwVector3d[] O1 = (m_res.m_O[nextLevel]).DataArray;
              IwVector3d[] normalVecs = (m_res.m_meshes[nextLevel].NormalVectors).DataArray;
              IwVector3d[] vertexPoints = (m_res.m_meshes[nextLevel].VertexPoints).DataArray;

              for (int i = 0; i < sizeOfKr; ++i)
              {
                for (int j = 0; j < 2; ++j)
                {
                  int index1 = adjacencyMatrix[i][j];

                  if (index1 >= 0)
                  {
                    var o = O0[i];

                    var n = normalVecs[index1];
                    var p = vertexPoints[index1];

                    // Moves the coarse lattice point along the fine normal until it lies on the
                    // fine vertex's tangent plane through p; example with n = (0,0,1), p =
                    // (0,0,2), o = (1,1,5): o becomes (1,1,2).
                    o -= n * (n.Dot(o - p));

                    O1[index1] = o;
                  }
                }
              }
            }

            // lastLevel is 0 only when currentLevel is 1, so copying into level 0 counts as one
            // position iteration.
            if (lastLevel == 0)
            {
              m_res.m_iterationsO = m_res.m_iterationsO + 1;
            }
          }
          if (currentLevel == 0 & condition)
          {
            m_res.m_iterationsO = m_res.m_iterationsO + 1;
          }
        } //positions

        // In both modes the level steps down after six passes. Example: a non-hierarchical start
        // at level 2 still runs levels 2, 1 and 0, just without copying results between them.
        if (m_levelIterations >= max_iters)
        {
          // Orientations are frozen before positions.
          if ((--m_level) < 0)
          {
            // Both freeze methods set m_frozenQ afterwards, so the orientation freeze runs only
            // if nothing has set that flag since it was last cleared.
            if (m_optimizeOrientations && !m_res.m_frozenQ)
            {
              this.freeze_ivars_orientations_impl(0);
            }
            if (m_optimizePositions && !m_res.m_frozenO)
            {
              this.freeze_ivars_positions_impl(0);
            }
            this.stopAndPropigate();
            return;
          }
          // Reset so the next, finer level again gets six passes.
          m_levelIterations = 0;
        }
      }
    }

    /// <summary>
    /// Propagation runs only for orientation runs; clearing both flags makes the next RunOptimizer
    /// pass do no solving until a new Optimize call sets one.
    /// </summary>
    public void stopAndPropigate()
    {
      if (m_optimizeOrientations)
      {
        m_res.PropagateSolution(OrientationSymmetry);
      }
      m_optimizePositions = false;
      m_optimizeOrientations = false;
    }
    /// <summary>
    /// Marks the solve as frozen once the last level is done. The solved samples in m_O are
    /// left as they are.
    /// </summary>
    public void freeze_ivars_positions_impl(int level)
    {
      m_res.m_frozenQ = true;

      return;
    }

    /// <summary>
    /// Projects the direction of every boundary vertex at the given level onto its tangent plane,
    /// then sets m_frozenQ.
    /// </summary>
    public void freeze_ivars_orientations_impl(int level)
    {
      IwVector3d[] Qs = (m_res.m_Q[level]).DataArray;
      IwVector3d[] normalVecs = (m_res.m_meshes[level].NormalVectors).DataArray;
      IwMeshAdjacencyMatrix adjacencyMatrix = (m_res.m_adjs[level]);

      int normalVecSize = m_res.m_meshes[level].NormalVectors.Size;
      int processorCount = System.Environment.ProcessorCount;

      // Math.Max keeps the range end and chunk size at least 1, as Partitioner.Create rejects an
      // empty range or a zero chunk size. Example: 10 vertices on 4 cores gives chunks of 2, so
      // five ranges.
      var partitioner = Partitioner.Create(0, Math.Max(1, normalVecSize), Math.Max(1, normalVecSize / processorCount));

      var range0 = Parallel.ForEach(partitioner, (range) =>
      {
        for (int ai = range.Item1; ai < range.Item2; ++ai)
        {
          if (adjacencyMatrix.IsBoundaryIndex(ai))
          {
            var normal = normalVecs[ai];
            var q = Qs[ai];

            q -= normal * normal.Dot(q);
            Qs[ai] = q;
          }
        }
      });

      m_res.m_frozenQ = true;
      return;
    }
    /// <summary>
    /// Odd amounts replace q with n * q (the product the code uses as the cross axis); amounts
    /// above 2 negate. Traced: 0 gives q, 1 gives n * q, 2 gives q, 3 gives -(n * q).
    /// </summary>
    public static IwVector3d rotate90_by(IwVector3d q, IwVector3d n, int amount)
    {
      IwVector3d tmp;

      if ((amount & 1) != 0)
        tmp = n * q;
      else
        tmp = q;

      if (amount > 2)
        tmp *= -1;

      return tmp;
    }

    /// <summary>
    /// Returns the lattice cell holding p: p - o is measured along q and along n * q, scaled by
    /// inv_scale and floored. Example: inv_scale 0.5, offsets 3.0 and -1.0 give (1, -1).
    /// </summary>
    public static IwIntVector2d position_floor_index_4(IwVector3d o, IwVector3d q, IwVector3d n, IwVector3d p, double unused, double inv_scale)
    {
      IwVector3d cross = n * q;
      IwVector3d diff = p - o;
      return new IwIntVector2d((int)Math.Floor(q.Dot(diff) * inv_scale), (int)Math.Floor(cross.Dot(diff) * inv_scale));
    }

    /// <summary>
    /// Finds, among the four corners of the cell each lattice puts around a shared reference point,
    /// the closest pair; error is their squared distance and first/second are the corners' integer
    /// lattice coordinates.
    /// </summary>
    public static void compat_position_extrinsic_index_4(IwVector3d p0, IwVector3d n0, IwVector3d q0, IwVector3d o0, double qs0,
      IwVector3d p1, IwVector3d n1, IwVector3d q1, IwVector3d o1, double qs1,
      out double error, out IwIntVector2d first, out IwIntVector2d second)
    {
      IwVector3d cross0 = n0 * q0, cross1 = n1 * q1;

      IwVector3d ref_p = middle_point(p0, n0, p1, n1);

      IwIntVector2d shift0 = position_floor_index_4(o0, q0, n0, ref_p, qs0, 1.0 / qs0);
      IwIntVector2d shift1 = position_floor_index_4(o1, q1, n1, ref_p, qs1, 1.0 / qs1);

      // A very large start value, so the first pair with a finite squared distance is always
      // taken; later pairs replace it only when strictly closer.
      double best_distance = 1.7976931348623158e+307;
      int best_i = -1, best_j = -1;

      for (int i = 0; i < 4; ++i)
      {
        // Bit 0 of i steps one cell along q0 and bit 1 one cell along the cross axis, so i = 0..3
        // covers the cell's four corners; j does the same for the second lattice.
        IwVector3d b0 = o0 + (q0 * ((i & 1) + shift0.x) + (cross0 * (((i & 2) >> 1) + shift0.y))) * qs0;

        for (int j = 0; j < 4; ++j)
        {
          IwVector3d m = o1 + (q1 * ((j & 1) + shift1.x) + (cross1 * (((j & 2) >> 1) + shift1.y))) * qs1;
          IwVector3d diff = b0 - m;
          double d = diff.Dot(diff);

          if (d < best_distance)
          {
            best_i = i;
            best_j = j;
            best_distance = d;
          }
        }
      }
      error = best_distance;
      // Corner i = 3 with shift (2, -1) gives coordinates (3, 0).
      first = new IwIntVector2d((best_i & 1) + shift0.x, ((best_i & 2) >> 1) + shift0.y);
      second = new IwIntVector2d((best_j & 1) + shift1.x, ((best_j & 2) >> 1) + shift1.y);
    }

    /// <summary>
    /// Chooses which of q0 or n0 * q0 (best_a 0 or 1) best matches q1 or n1 * q1 (best_b 0 or 1) by
    /// largest absolute dot product; best_b gains 2 when that dot is negative. The cross axes are
    /// not normalized here.
    /// </summary>
    public static void compat_orientation_extrinsic_index_4(IwVector3d q0, IwVector3d n0, IwVector3d q1, IwVector3d n1,
                                        out short best_a, out short best_b)
    {
      IwVector3d cross0 = n0 * q0;
      IwVector3d cross1 = n1 * q1;

      double best_value = -1.7976931348623158e+307;
      double best_dot = 0.0;

      short tmp_best_a = 0, tmp_best_b = 0;
      // Pairs are tried in order (0,0), (0,1), (1,0), (1,1); with a strict comparison a tie keeps
      // the earlier pair.
      for (int i = 0; i < 2; ++i)
        for (int j = 0; j < 2; ++j)
        {
          if (i == 0 && j == 0)
          {
            double tmp_best_dot = (q0.x * q1.x) + (q0.y * q1.y) + (q0.z * q1.z);
            double tmp_best_value = Math.Abs(tmp_best_dot);

            if (tmp_best_value > best_value)
            {
              tmp_best_a = (short)i;
              tmp_best_b = (short)j;
              best_value = tmp_best_value;
              best_dot = tmp_best_dot;
            }
          }
          else if (i == 1 && j == 0)
          {
            double tmp_best_dot = (cross0.x * q1.x) + (cross0.y * q1.y) + (cross0.z * q1.z);
            double tmp_best_value = Math.Abs(tmp_best_dot);

            if (tmp_best_value > best_value)
            {
              tmp_best_a = (short)i;
              tmp_best_b = (short)j;
              best_value = tmp_best_value;
              best_dot = tmp_best_dot;
            }
          }
          else if (i == 0 && j == 1)
          {
            double tmp_best_dot = (q0.x * cross1.x) + (q0.y * cross1.y) + (q0.z * cross1.z);
            double tmp_best_value = Math.Abs(tmp_best_dot);

            if (tmp_best_value > best_value)
            {
              tmp_best_a = (short)i;
              tmp_best_b = (short)j;
              best_value = tmp_best_value;
              best_dot = tmp_best_dot;
            }
          }
          else if (i == 1 && j == 1)
          {
            double tmp_best_dot = (cross0.x * cross1.x) + (cross0.y * cross1.y) + (cross0.z * cross1.z);
            double tmp_best_value = Math.Abs(tmp_best_dot);

            if (tmp_best_value > best_value)
            {
              tmp_best_a = (short)i;
              tmp_best_b = (short)j;
              best_value = tmp_best_value;
              best_dot = tmp_best_dot;
            }
          }
        }

      // Example: q1 = -q0 gives best dot -1 at (0,0), so best_a = 0 and best_b = 2, a half turn.
      if (best_dot < 0.0)
        tmp_best_b = (short)(tmp_best_b + 2);

      best_a = tmp_best_a;
      best_b = tmp_best_b;
    }

    /// <summary>
    /// Returns unit representatives of the two directions that line up best: out1 is q0 or its
    /// normalized cross axis, out2 is q1 or its cross axis, flipped so its dot with out1 is not
    /// negative.
    /// </summary>
    public static void compat_orientation_extrinsic_4(IwVector3d q0, IwVector3d n0, IwVector3d q1, IwVector3d n1,
                                           out IwVector3d out1, out IwVector3d out2)
    {
      IwVector3d cross0 = n0 * q0;
      double len_sq = cross0.x * cross0.x + cross0.y * cross0.y + cross0.z * cross0.z;

      // Cross axes shorter than 1e-12 are left unscaled rather than divided by a near-zero length.
      if (len_sq > 1e-24)
      {
        double len = Math.Sqrt(len_sq);
        cross0.x /= len;
        cross0.y /= len;
        cross0.z /= len;
      }

      IwVector3d cross1 = n1 * q1;
      double len_sq2 = cross1.x * cross1.x + cross1.y * cross1.y + cross1.z * cross1.z;

      if (len_sq2 > 1e-24)
      {
        double len2 = Math.Sqrt(len_sq2);
        cross1.x /= len2;
        cross1.y /= len2;
        cross1.z /= len2;
      }

      IwVector3d q0_0 = q0, n0_0 = cross0,
                q1_0 = q1, n1_0 = cross1;

      double best_value = -1.7976931348623158e+307;
      double dot_val = 0.0;
      IwVector3d bva = IwVector3d.Zero;
      IwVector3d bvb = IwVector3d.Zero;

      IwVector3d va, vb;
      for (int i = 0; i < 2; ++i)
      {
        if (i == 0) va = q0_0;
        else va = n0_0;

        for (int j = 0; j < 2; ++j)
        {
          if (j == 0) vb = q1_0;
          else vb = n1_0;

          double dot = va.x * vb.x + va.y * vb.y + va.z * vb.z;
          double this_dot = dot;
          dot = Math.Abs(dot);

          if (dot > best_value)
          {
            bva = va;
            bvb = vb;
            best_value = dot;
            dot_val = this_dot;
          }
        }
      }

      var sign = dot_val;

      // A dot within 1e-12 of zero is treated as positive, so Math.Sign gives 1 and never 0;
      // example: -1e-13 becomes +1e-12 and out2 is not flipped.
      if (Math.Abs(sign) < 0.000000000001)
        sign = 0.000000000001;

      out1 = bva;
      out2 = bvb * Math.Sign(sign);

      // A degenerate out1 or out2 falls back to UnitX or UnitY, so the result is always a unit
      // vector.
      if (out1.LengthSquared() > 1e-24)
      {
        out1.Unitize();
      }
      else
      {
        out1 = IwVector3d.UnitX;
      }
      if (out2.LengthSquared() > 1e-24)
      {
        out2.Unitize();
      }
      else
      {
        out2 = IwVector3d.UnitY;
      }
    }

    /// <summary>
    /// Returns a point between p0 and p1 pulled toward where the two tangent planes meet. Example:
    /// n0 = (0,0,1), p0 = 0, n1 = (1,0,0), p1 = (1,0,1) give about (0.99995, 0, 0.00005), near the
    /// line x = 1, z = 0.
    /// </summary>
    public static IwVector3d middle_point(IwVector3d p0, IwVector3d n0, IwVector3d p1, IwVector3d n1)
    {
      double n0p0 = n0.Dot(p0), n0p1 = n0.Dot(p1),
              n1p0 = n1.Dot(p0), n1p1 = n1.Dot(p1),
             n0n1 = n0.Dot(n1);

      // The 0.0001 keeps the divisor positive when the normals are parallel; with n0 = n1, n0 * k0
      // + n1 * k1 cancels and the result is the midpoint, e.g. p0 = 0, p1 = (2,0,1) gives
      // (1,0,0.5).
      double det = 1.0 / (1.0 - n0n1 * n0n1 + 0.0001);
      double k0 = 2 * (n0p1 - n0p0 - n0n1 * (n1p0 - n1p1)) * det,
          k1 = 2 * (n1p0 - n1p1 - n0n1 * (n0p1 - n0p0)) * det;

      return (0.5 * (p0 + p1)) - (0.25 * (n0 * k0 + n1 * k1));
    }

    /// <summary>
    /// World-space form of position_floor_index_4: the lattice corner at or below p along both
    /// axes, steps of scale.
    /// </summary>
    public static IwVector3d position_floor_4(IwVector3d o, IwVector3d q, IwVector3d n, IwVector3d p, double scale, double inv_scale)
    {
      IwVector3d cross = n * q;
      IwVector3d diff = p - o;
      return o + (q * (Math.Floor(q.Dot(diff) * inv_scale) * scale)) + (cross * (Math.Floor(cross.Dot(diff) * inv_scale) * scale));
    }

    /// <summary>
    /// Same nearest-corner search as compat_position_extrinsic_index_4, but returns the two
    /// matching corner points in world space instead of their lattice coordinates.
    /// </summary>
    public static void compat_position_extrinsic_4(IwVector3d p0, IwVector3d n0, IwVector3d q0, IwVector3d o0, double qs0,
      IwVector3d p1, IwVector3d n1, IwVector3d q1, IwVector3d o1, double qs1,
      out IwVector3d outVec1, out IwVector3d outVec2)
    {
      // ThreadStatic fields start null on every thread, so each thread allocates its buffer on
      // first use.
      if (cornerPoints == null)
      {
        cornerPoints = new IwVector3d[4];
      }

      IwVector3d cross0 = n0 * q0, cross1 = n1 * q1;

      IwVector3d ref_p = middle_point(p0, n0, p1, n1);

      IwVector3d base0 = position_floor_4(o0, q0, n0, ref_p, qs0, 1.0 / qs0);
      IwVector3d baseAdj = position_floor_4(o1, q1, n1, ref_p, qs1, 1.0 / qs1);

      double best_distance = 1.7976931348623158e+307;
      IwVector3d best_i = IwVector3d.Zero;
      IwVector3d best_j = IwVector3d.Zero;

      // The second cell's corners follow the same bit order as cornerPoints: base, +q1, +cross1,
      // +both, each step qs1 long.
      IwVector3d adj0 = baseAdj;
      IwVector3d adj1 = baseAdj + q1 * qs1;
      IwVector3d adj2 = baseAdj + cross1 * qs1;
      IwVector3d adj3 = baseAdj + (q1 + cross1) * qs1;

      cornerPoints[0] = base0;
      cornerPoints[1] = base0 + q0 * qs0;
      cornerPoints[2] = base0 + cross0 * qs0;
      cornerPoints[3] = base0 + (q0 + cross0) * qs0;

      for (int i = 0; i < 4; ++i)
      {
        IwVector3d b0 = cornerPoints[i];

        for (int j = 0; j < 4; ++j)
        {
          IwVector3d m = (j == 0) ? adj0 : (j == 1) ? adj1 : (j == 2) ? adj2 : adj3;
          IwVector3d diff = b0 - m;
          double d = diff.x * diff.x + diff.y * diff.y + diff.z * diff.z;

          // Strict comparison keeps the first closest pair on ties.
          if (d < best_distance)
          {
            best_i = b0;
            best_j = m;
            best_distance = d;
          }
        }
      }
      outVec1 = best_i;
      outVec2 = best_j;
    }

    /// <summary>
    /// Collects, at level 0, the singular faces of the direction field: each singular face with
    /// its index (1 or 3 quarter turns).
    /// </summary>
    public void ComputeOrientationSingularities(Dictionary<int, int> sing)
    {
      // Cleared first, so the dictionary ends up holding only this run's singular faces, keyed by
      // face index.
      sing.Clear();
      int numBranches = 4;
      IwMesh mesh = m_res.m_meshes[0];

      IwVector3d[] normalVecs = mesh.NormalVectors.DataArray;
      IwVector3d[] Q = m_res.m_Q[0].DataArray;

      int numFaces = mesh.NumberOfFaces;
      int processorCount = System.Environment.ProcessorCount;
      var partitioner = Partitioner.Create(0, Math.Max(1, numFaces), Math.Max(1, numFaces / processorCount));
      // Called once before the parallel loop, outside the worker threads.
      mesh.SetupFaceVertexStarts();
      var parallelResult = Parallel.ForEach(partitioner, (range) =>
      {
        // Each range gets its own index list, so threads never share it.
        IwTArray<int> faceIndices = new IwTArray<int>();
        for (int f = range.Item1; f < range.Item2; ++f)
        {
          mesh.GetVertexIndicesOfFaceIndex(f, faceIndices);
          // Only a face's first three vertices are used.
          IwIntVector3d faceVertices = new IwIntVector3d(faceIndices[0], faceIndices[1], faceIndices[2]);
          // The quarter turns that match each edge's directions add up around the face; a sum of
          // 1 or 3 modulo 4 marks the face singular.
          int index = 0;
          for (int i = 0; i < 3; ++i)
          {
            int fi = faceVertices[i];
            int fj = faceVertices[(i == 2) ? 0 : i + 1];
            compat_orientation_extrinsic_index_4(Q[fi], normalVecs[fi], Q[fj], normalVecs[fj], out short best_a, out short best_b);
            index += best_b - best_a;
          }
          // C# % keeps the sign of the left side, so the extra + 4 maps negative sums into 0..3;
          // example: -1 gives -1, then 3, so the face is stored with index 3.
          index = ((index % numBranches) + numBranches) % numBranches;
          if (index == 1 || index == numBranches - 1)
          {
            // Dictionary writes are not thread-safe, so the ranges take turns adding faces.
            lock (sing)
            {
              sing[f] = index;
            }
          }
        }
      });
    }


    /// <summary>
    /// Fills new_Q with the new orientation vectors to write back
    /// </summary>
    public void SolveNormalOrientations(IwTArray<int> vertices, int level,
      OptimizationType compat, RotationType rotate, IwTArray<IwVector3d> new_Q)
    {
      // ai indexes vertices directly; the callers fill vertices with 0..n-1, so position and
      // vertex index match.
      IwMeshAdjacencyMatrix adj = m_res.m_adjs[level];
      IwMesh mesh = m_res.m_meshes[level];
      IwVector3d[] normalVecs = mesh.NormalVectors.DataArray;
      // Despite its name, vertexPoints holds the orientation field from m_res.m_Q, not the
      // mesh positions.
      IwVector3d[] vertexPoints = m_res.m_Q[level].DataArray;
      // scale holds m_CQ, the constrained direction per vertex; projAmount holds its weight from
      // m_CQW and exists only when m_CQW has entries.
      IwVector3d[] scale = m_res.m_CQ[level].DataArray;
      bool hasCrossFields = m_res.m_CQW[level].Size > 0;
      double[] projAmount = null;
      if (hasCrossFields)
      {
        projAmount = m_res.m_CQW[level].DataArray;
      }
      int numVertices = vertices.Size;
      int[] verticesData = vertices.DataArray;

      int processorCount = System.Environment.ProcessorCount;

      var partitioner = Partitioner.Create(0, Math.Max(1, numVertices), Math.Max(1, numVertices / processorCount));

      var parallelResult = Parallel.ForEach(partitioner, (range) =>
      {
        for (int ai = range.Item1; ai < range.Item2; ai++)
        {
          IwVector3d n = normalVecs[ai];
          IwVector3d qi = vertexPoints[ai].Unitized();
          double weightSum = 0.0;

          // Every linked neighbour is folded into a running weighted mean: its compatible
          // representative is taken against the mean so far, then the mean is put back into the
          // tangent plane and unitized.
          int valency = adj.GetValencyForIndex(ai);
          for (int k = 0; k < valency; k++)
          {
            LinkVV link = adj.AdjVertLinks[adj.StartAdjVerts[ai] + k];
            int neighborIndex = link.vertId;
            // Self-links and zero-weight links are skipped, so they never count in weightSum.
            if (neighborIndex == ai || link.weight == 0)
              continue;

            IwVector3d outa, outb;
            compat_orientation_extrinsic_4(qi, n, vertexPoints[neighborIndex].Unitized(), normalVecs[neighborIndex], out outa, out outb);
            // With weightSum 0 the first neighbour's representative replaces qi outright. Example:
            // weights 1 then 3 give qi = outa * 1 + outb * 3 on the second step, then unitized.
            qi = outa * weightSum + outb * link.weight;
            qi -= n * n.Dot(qi);
            weightSum += link.weight;
            qi.UnitizeIfNonZero();
          }

          // A constrained direction pulls the mean toward it by its weight.
          if (hasCrossFields && projAmount[ai] != 0)
          {
            IwVector3d outa, outb;
            compat_orientation_extrinsic_4(qi, n, scale[ai], n, out outa, out outb);
            qi = outa * (1 - projAmount[ai]) + outb * projAmount[ai];
            qi -= n * n.Dot(qi);
            qi.UnitizeIfNonZero();
          }

          // A vertex with no contributing neighbour keeps its stored direction unchanged.
          new_Q[ai] = weightSum > 0 ? qi : vertexPoints[ai];
        }
      });
    }

    /// <summary>
    /// Fills new_Q with the new orientation vectors to write back
    /// </summary>
    public void SolveFrozenOrientations(IwTArray<int> verts, int level,
      OptimizationType compat, RotationType rotate, IwTArray<IwVector3d> new_Q)
    {
      // For each non-boundary vertex, matches the directions of its two neighbours, writes a
      // rotated direction into each neighbour's slot, and stores its own matched direction with
      // its old sign.
      IwMeshAdjacencyMatrix adj = m_res.m_adjs[level];
      IwMesh mesh = m_res.m_meshes[level];
      IwVector3d[] normalVecs = mesh.NormalVectors.DataArray;
      IwVector3d[] vertexPoints = m_res.m_Q[level].DataArray;

      int numFrozenVertices = verts.Size;
      int[] frozenVertices = verts.DataArray;

      int processorCount = System.Environment.ProcessorCount;

      var partitioner = Partitioner.Create(0, Math.Max(1, numFrozenVertices), Math.Max(1, numFrozenVertices / processorCount));

      var parallelResult = Parallel.ForEach(partitioner, (range) =>
      {
        for (int fi = range.Item1; fi < range.Item2; ++fi)
        {
          if (adj.IsBoundaryIndex(fi))
          {
            continue;
          }

          // GetNeighborsOfIndex gives two neighbour slots; int.MinValue marks an empty one.
          IwIntVector2d neighborIndices = adj.GetNeighborsOfIndex(fi);
          IwVector3d q = vertexPoints[fi].Unitized();

          for (int k = 0; k < 2; ++k)
          {
            int j = neighborIndices[k];

            if (j == -2147483648)
              continue;

            IwVector3d n1 = normalVecs[fi].Unitized();

            IwVector3d q1 = vertexPoints[j].Unitized();
            // The neighbour in slot k is turned k quarter turns about this vertex's normal before
            // matching.
            q1 = rotate90_by(q1, n1, k);

            IwVector3d tmp;
            compat_orientation_extrinsic_4(q, normalVecs[fi], q1, n1, out tmp, out q1);
            q = tmp;
            // Three quarter turns, a tangent projection and Rotate90 set the neighbour's new
            // direction; the projection after Rotate90 keeps it tangent.
            q1 = rotate90_by(q1, normalVecs[fi], 3);
            q1 -= normalVecs[fi] * normalVecs[fi].Dot(q1);
            q1 = Utilities.Rotate90(q1, normalVecs[fi]);

            double r1 = normalVecs[fi].Dot(q1);
            q1 = q1 - (normalVecs[fi] * normalVecs[fi].Dot(q1));
            new_Q[j] = q1;
          }

          var unmodified_q = vertexPoints[fi].Unitized();
          // Flips q when it points against the vertex's previous direction, keeping the sign of
          // the old field.
          if (q.Dot(unmodified_q) < 0)
          {
            q = new IwVector3d(-q.x, -q.y, -q.z);
          }
          new_Q[fi] = q;
        }
      });
    }

    /// <summary>
    /// Snaps p to the nearest lattice point around o. Math.Round uses round-half-to-even, so
    /// offsets of 2.5 and 3.5 cells give 2 and 4.
    /// </summary>
    public IwVector3d position_round_4(IwVector3d o, IwVector3d q, IwVector3d n, IwVector3d p, double scale, double inv_scale)
    {
      IwVector3d cross = n * q;
      IwVector3d diff = p - o;
      return o + q * Math.Round(q.Dot(diff) * inv_scale) * scale
        + cross * Math.Round(cross.Dot(diff) * inv_scale) * scale;
    }

    /// <summary>
    /// Fills new_O with the new positions to write back
    /// </summary>
    public void SolveNormalPositions(IwTArray<int> vertices, int level,
      OptimizationType compat, RotationType rotate, IwTArray<IwVector3d> new_O)
    {
      // Each vertex folds its neighbours' lattice corners into a running mean, pulls it toward any
      // constrained point, and snaps it to the lattice near p.
      IwMeshAdjacencyMatrix adj = m_res.m_adjs[level];
      IwMesh mesh = m_res.m_meshes[level];
      IwVector3d[] normalVecs = mesh.NormalVectors.DataArray;
      IwVector3d[] vertexPoints = mesh.VertexPoints.DataArray;
      IwVector3d[] Qs = m_res.m_Q[level].DataArray;
      IwVector3d[] Os = m_res.m_O[level].DataArray;
      IwVector3d[] scale = m_res.m_CQ[level].DataArray;
      IwVector3d[] constrainedPoints = m_res.m_CO[level].DataArray;
      // areas holds each vertex's quad size, used as the lattice step for that vertex and its
      // neighbours.
      double[] areas = m_res.m_quadSizes[level].DataArray;
      bool hasCrossFields = m_res.m_COW[level].Size > 0;
      double[] projAmount = null;

      double s = m_res.m_quadSize;
      double inv_scale = 1.0 / s;

      if (hasCrossFields)
      {
        projAmount = m_res.m_COW[level].DataArray;
      }

      int numVertices = vertices.Size;
      int[] verticesData = vertices.DataArray;

      int processorCount = System.Environment.ProcessorCount;

      var partitioner = Partitioner.Create(0, Math.Max(1, numVertices), Math.Max(1, numVertices / processorCount));

      var parallelResult = Parallel.ForEach(partitioner, (range) =>
      {
        for (int ai = range.Item1; ai < range.Item2; ai++)
        {
          double area = areas[ai];

          IwVector3d normal = normalVecs[ai];
          IwVector3d q = Qs[ai].Unitized();
          IwVector3d p = vertexPoints[ai];

          double weight = 0.0;
          IwVector3d average = Os[ai];

          // Every linked neighbour is folded into a running weighted mean of compatible lattice
          // points (areas holds each vertex's quad size), kept on the tangent plane through p.
          int valency = adj.GetValencyForIndex(ai);
          for (int k = 0; k < valency; k++)
          {
            LinkVV link = adj.AdjVertLinks[adj.StartAdjVerts[ai] + k];
            int neighborIndex = link.vertId;
            if (neighborIndex == ai || link.weight == 0)
              continue;

            IwVector3d puv, quv;
            compat_position_extrinsic_4(p, normal, q, average, area, vertexPoints[neighborIndex], normalVecs[neighborIndex],
              Qs[neighborIndex].Unitized(), Os[neighborIndex], areas[neighborIndex], out puv, out quv);
            // With weight 0 the first neighbour's corner quv becomes the mean. Example: two links
            // of weight 1 give (puv2 + quv2) / 2 at the second step, midway between the matched
            // corners.
            average = puv * weight + quv * link.weight;
            weight += link.weight;
            average /= weight;
            // Keeps the mean on the tangent plane through p, so drift along the normal does not
            // build up.
            average -= normal * normal.Dot(average - p);
          }

          // A constrained position pulls the mean toward it, across its constrained direction.
          if (hasCrossFields && projAmount[ai] != 0)
          {
            IwVector3d d = constrainedPoints[ai] - average;
            d -= scale[ai] * scale[ai].Dot(d);
            average += d * projAmount[ai];
            average -= normal * normal.Dot(average - p);
          }

          // The mean is rounded to the lattice point nearest p.
          new_O[ai] = weight > 0.0 ? position_round_4(average, q, normal, p, area, 1.0 / area) : Os[ai];
        }
      });
    }

    /// <summary>
    /// For each non-boundary vertex, matches lattices placed half a quad size behind each vertex
    /// along its direction and averages the matched corners; boundary vertices are skipped.
    /// </summary>
    public void SolveFrozenPositions(IwTArray<int> vertices, int level,
      OptimizationType compat, RotationType rotate, IwTArray<IwVector3d> new_O)
    {
      IwMeshAdjacencyMatrix adj = m_res.m_adjs[level];
      IwMesh mesh = m_res.m_meshes[level];
      IwVector3d[] normalVecs = mesh.NormalVectors.DataArray;
      IwVector3d[] vertexPoints = mesh.VertexPoints.DataArray;
      IwVector3d[] Qs = m_res.m_Q[level].DataArray;
      IwVector3d[] Os = m_res.m_O[level].DataArray;
      double[] istruct = m_res.m_quadSizes[level].DataArray;

      double s = m_res.m_quadSize;

      int numVertices = vertices.Size;
      int[] verticesData = vertices.DataArray;

      int processorCount = System.Environment.ProcessorCount;

      var partitioner = Partitioner.Create(0, Math.Max(1, numVertices), Math.Max(1, numVertices / processorCount));

      var parallelResult = Parallel.ForEach(partitioner, (range) =>
      {
        for (int ai = range.Item1; ai < range.Item2; ai++)
        {
          if (adj.IsBoundaryIndex(ai))
          {
            continue;
          }

          IwVector3d normal = normalVecs[ai];
          IwVector3d q = Qs[ai].Unitized();
          IwVector3d p = vertexPoints[ai];

          double weight = 0.0;
          IwVector3d average = IwVector3d.Zero;

          IwIntVector2d neighborIndices = adj.GetNeighborsOfIndex(ai);
          for (int k = 0; k < 2; k++)
          {
            int neighborIndex = neighborIndices[k];

            if (neighborIndex == -2147483648)
              continue;

            IwVector3d O1 = Os[neighborIndex];
            IwVector3d p1 = vertexPoints[neighborIndex];
            IwVector3d n1 = normalVecs[neighborIndex];
            IwVector3d q1 = Qs[neighborIndex].Unitized();

            IwVector3d puv, quv;
            IwVector3d test = O1;
            // Both lattices use m_quadSize as their step, not the per-vertex sizes in m_quadSizes.
            compat_position_extrinsic_4(p, normal, q, p - q * (s * 0.5), s, p1, n1, q1, p1 - q1 * (s * 0.5), s, out puv, out quv);

            double weight0 = 1.0;

            weight += weight0;
            // Each found neighbour adds weight 1 and q + puv + quv.
            average += q * weight0 + puv + quv;
          }

          if (weight > 0.0)
          {
            // Example: one neighbour gives (q + puv + quv) / 4; two give the sum of both terms
            // over 8.
            new_O[ai] = average * (1.0 / weight) * 0.25;
          }
          else
          {
            new_O[ai] = p;
          }
        }
      });
    }

    /// <summary>
    /// Runs one orientation pass over all vertices of a level.
    /// </summary>
    public void OptimizeOrientationsImpl(
      int level,
      OptimizationType compat,
      RotationType rotate)
    {
      // Solving into a separate array means every vertex in this pass reads the previous pass's
      // field. Writing straight into m_Q would make the results depend on thread order.
      IwTArray<IwVector3d> new_Q = new IwTArray<IwVector3d>();
      // The solvers write new_Q by vertex index, so m_Q[level] needs one entry per mesh vertex.
      new_Q.SetSize(m_res.m_Q[level].Size);

      int numVertices;
      IwTArray<int> vertices = new IwTArray<int>();
      {
        numVertices = m_res.m_meshes[level].NumberOfVertices;
        for (int i = 0; i < numVertices; ++i)
        {
          vertices.Add(i);
        }
      }

      // When m_frozenO is set, the frozen solver is used instead of the normal one.
      if (m_res.m_frozenO)
      {
        SolveFrozenOrientations(vertices, level, compat, rotate, new_Q);
      }
      else
      {
        SolveNormalOrientations(vertices, level, compat, rotate, new_Q);
      }

      // ReSet then Append puts the solved field in place of the old contents for the next pass.
      m_res.m_Q[level].ReSet();
      int index = m_res.m_Q[level].Append(new_Q);
    }

    public void OptimizeOrientations(int level, bool extrinsic, int rosy)
    {
      // Only a symmetry of 4 runs a pass; any other value returns with m_Q unchanged.
      if (rosy == 4)
      {
        if (extrinsic)
        {
          OptimizeOrientationsImpl(
            level,
            OptimizationType.CompatOrientationExtrinsic4,
            RotationType.Rotate90By);
        }
        else
        {
          OptimizeOrientationsImpl(
              level,
              OptimizationType.CompatOrientationIntrinsic4,
              RotationType.Rotate90By);
        }
      }
    }

    /// <summary>
    /// Runs one position pass over all vertices of a level, choosing the frozen or normal solver by
    /// m_frozenO.
    /// </summary>
    public void OptimizePositionsImpl(int level,
        OptimizationType compat,
        RotationType rotate)
    {
      IwTArray<int> vertices = new IwTArray<int>();
      int numVertices;
      {
        numVertices = m_res.m_meshes[level].NumberOfVertices;
        for (int i = 0; i < numVertices; ++i)
        {
          vertices.Add(i);
        }
      }

      IwTArray<IwVector3d> new_O = new IwTArray<IwVector3d>();
      // Sized from m_O[level]; the solvers index it by mesh vertex, so the two sizes must agree.
      new_O.SetSize(m_res.m_O[level].Size);


      if (m_res.m_frozenO)
      {
        SolveFrozenPositions(vertices, level, compat, rotate, new_O);
      }
      else
      {
        SolveNormalPositions(vertices, level, compat, rotate, new_O);
      }

      // The new lattice positions replace the old ones only after every range has finished.
      m_res.m_O[level].ReSet();
      int index = m_res.m_O[level].Append(new_O);
    }

    /// <summary>
    /// Only a symmetry of 4 runs a position pass; otherwise m_O is left as it is.
    /// </summary>
    public void OptimizePositions(int level, bool extrinsic, int rosy)
    {
      if (rosy == 4)
      {
        if (extrinsic)
        {
          OptimizePositionsImpl(
            level,
            OptimizationType.CompatOrientationExtrinsic4,
            RotationType.Rotate90By);
        }
        else
        {
          OptimizePositionsImpl(
            level,
            OptimizationType.CompatOrientationIntrinsic4,
            RotationType.Rotate90By);
        }
      }
    }

    public void OptimizeOrientations(int level)
    {
      // A level of 0 or more starts there without copying between levels; a negative level starts
      // at the coarsest level in hierarchical mode. Example: four levels and -1 give m_level 3 and
      // 24 passes.
      if (level >= 0)
      {
        m_level = level;
        m_hierarchial = false;
      }
      else
      {
        m_level = m_res.m_meshes.Size - 1;
        m_hierarchial = true;
      }
      // Level 0 keeps the current m_frozenQ value; any other level clears it before running.
      if (level != 0)
      {
        m_res.m_frozenQ = false;
      }

      // RunOptimizer counts from this value, so a leftover count would end the first level early.
      m_levelIterations = 0;
      m_optimizePositions = false;
      m_optimizeOrientations = true;

      // Runs all levels to completion before returning.
      RunOptimizer();
    }

    /// <summary>
    /// Same setup as OptimizeOrientations(int), but for the lattice positions in m_O.
    /// </summary>
    public void OptimizePositions(int level)
    {
      if (level >= 0)
      {
        m_level = level;
        m_hierarchial = false;
      }
      else
      {
        m_level = m_res.m_meshes.Size - 1;
        m_hierarchial = true;
      }

      // Level 0 keeps the current m_frozenO value; any other level clears it before running.
      if (level != 0)
      {
        m_res.m_frozenO = false;
      }

      m_levelIterations = 0;
      m_optimizePositions = true;
      m_optimizeOrientations = false;

      // Returns only after level 0 is done and both mode flags are cleared.
      RunOptimizer();
    }
  }
}
