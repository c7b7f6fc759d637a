using System;

using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Polygon
{
  /// <summary>
  /// Brep that stores polygons.
  /// </summary>
  public partial class IwPolyBrep : IwListOwner
  {
    /// <summary>
    /// Perform a boolean by sorting the cutter into parts that are inside and outside the stock.
    /// </summary>
    /// <param name="bStockOutside">Keep the portion of the stock that is outside the cutter.</param>
    /// <param name="bStockInside">Keep the portion of the stock that is inside the cutter.</param>
    /// <param name="bCutterOutside">Keep the portion of the cutter that is outside the stock.</param>
    /// <param name="sBasePolyBreps">List of base poly breps.</param>
    /// <param name="sCutterPolyBreps">List of cutter poly breps.</param>
    /// <param name="bCleanupCoplanarOperands">If true then concatenate the PolyFace fragments of the operands along where they are coplanar and non-overlappng. This can 
    /// often significantly accelerate the computation.</param>
    /// <param name="bCleanupCoplanarResults">If true then concatenate the PolyFace fragments of each result along where they are coplanar and non-overlappng. This can
    /// often significantly accelerate the computation.<para>This argument should not be used in a series of connected boolean operations.</para></param>
    /// <param name="rResults">List that returns resulting poly breps from the bool.</param>
    public static void PolygonalCutter(bool bStockOutside,
                                       bool bStockInside,
                                       bool bCutterOutside,
                                       IwTArray<IwPolyBrep> sBasePolyBreps,
                                       IwTArray<IwPolyBrep> sCutterPolyBreps,
                                       bool bCleanupCoplanarOperands,
                                       bool bCleanupCoplanarResults,
                                       IwTArray<IwPolyBrep> rResults)
    {
      rResults.ReSet();

      var sCutterSubset = new IwTArray<IwPolyBrep>();
      IwTArray<IwPolyFace> sPolyFacesOut = new IwTArray<IwPolyFace>(256);

      // With no stock, or with no portion requested, the cutters pass straight through to the
      // results. The input cutter array is emptied, so each cutter ends up in exactly one list.
      if (sBasePolyBreps.Size == 0 || !(bStockOutside || bCutterOutside || bStockInside))
      {
        rResults.Append(sCutterPolyBreps);
        sCutterPolyBreps.ReSet();
        return;
      }

      // The angle factor is 20 degrees expressed in radians, about 0.349.
      double dDefaultToleranceFactor = 20.0 * (Math.PI / 180.0);

      //Stock Portion - Stock No-Cut:  Select the portions of the stock not modified and put those parts into the output array.
      if (bStockOutside)
      {
        for (int i = 0; i < sBasePolyBreps.Size; ++i)
        {
          IwPolyBrep pStockPolyBrep = sBasePolyBreps[i];

          var ivStockBox = new IwExtent3d();
          pStockPolyBrep.CalculateBoundingBox(ref ivStockBox);

          // When the stock outside the cutters is the only portion kept, the input stock itself
          // becomes the first merge operand. If other portions are also kept, a copy is used so
          // the original stays available for the later cutter passes.
          IwPolyBrep pStockPolyBrepClone = pStockPolyBrep;
          if ((bCutterOutside || bStockInside))
          {
            pStockPolyBrepClone = new IwPolyBrep(pStockPolyBrep, null, false, true);
          }

          for (int j = 0; j < sCutterPolyBreps.Size; ++j)
          {
            IwPolyBrep pCutterPolyBrep = sCutterPolyBreps[j];

            // The coarser of the two tolerances is used for the merge. For example, tolerances of
            // 0.01 and 0.001 give 0.01.
            double dMergeTolerance = Math.Max(pCutterPolyBrep.Tolerance, pStockPolyBrep.Tolerance);

            var ivCutterBox = new IwExtent3d();
            pCutterPolyBrep.CalculateBoundingBox(ref ivCutterBox);

            // Pairs whose bounding boxes do not overlap cannot intersect, so the costly merge is
            // skipped for them.
            if (!ivStockBox.AreDisjoint(ivCutterBox))
            {
              IwPolyBrep pCutterPolyBrepClone = new IwPolyBrep(pCutterPolyBrep, null, false, true);

              var pMerge = new IwPolyMerge(pStockPolyBrepClone, pCutterPolyBrepClone, dMergeTolerance, dDefaultToleranceFactor, false);
              
              if (bCleanupCoplanarOperands)
              {
                pMerge.SetRemoveOnlyInvisibleEdges(true);
                pMerge.CleanupCoPlanarFaces();
              }
              pMerge.SetRemoveCoPlanarEdges(bCleanupCoplanarResults);
              
              IwPolyBrep pPolyBrepResult;
              pMerge.ManifoldBoolean(IwPolyBooleanOperationType.Difference, out pPolyBrepResult);

              pPolyBrepResult.GetPolyFaces(sPolyFacesOut);
              if (sPolyFacesOut.Size > 0)
              {
                // The trimmed result becomes the operand for the next cutter, so each stock is
                // reduced by every overlapping cutter in turn, one after another.
                pStockPolyBrepClone = pPolyBrepResult;
              }
              else
              {
                // An empty difference means the cutters have removed the whole stock. The result
                // is disposed, nothing is added for this stock, and the remaining cutters are
                // skipped.
                pPolyBrepResult.Dispose();
                pStockPolyBrepClone = null;
                break;
              }
            }
          } // cutters

          if (pStockPolyBrepClone != null)
          {
            rResults.Add(pStockPolyBrepClone);
          }
        } // bases

        // With only the outside stock portion requested, the work is done here. Returning now
        // skips the cutter decomposition below, so the caller's cutter array is left as it was
        // passed in.
        if (!bCutterOutside && !bStockInside)
        {
          return;
        }
      } // No-Cut (Stock Portion) handling

      // Decompose the cutter polybreps and use the decomposed pieces as the cutters.
      VolumeDecompose(sCutterPolyBreps, bCleanupCoplanarOperands, bCleanupCoplanarResults, sCutterSubset);

      // The caller's cutter array is replaced by the decomposed pieces. The caller sees this
      // change after the call, and the passes below iterate over the pieces, not the original
      // cutters.
      sCutterPolyBreps.ReSet();
      sCutterPolyBreps.Append(sCutterSubset);

      // Cutter Portion - Cut: Select those parts of the tool that are outside the stock by taking the difference with the original stock.
      if (bCutterOutside)
      {
        // The decomposed pieces have already been copied into sCutterPolyBreps, so this array can
        // be emptied and reused.
        sCutterSubset.ReSet();

        for (int i = 0; i < sCutterPolyBreps.Size; ++i)
        {
          IwPolyBrep pCutterPolyBrep = sCutterPolyBreps[i];

          var ivCutterBox = new IwExtent3d();
          pCutterPolyBrep.CalculateBoundingBox(ref ivCutterBox);

          // One copy per cutter piece is made before the stock loop. Each difference result
          // replaces it, so the piece is reduced by every overlapping stock in turn.
          IwPolyBrep pCutterPolyBrepClone = new IwPolyBrep(pCutterPolyBrep, null, false, true);

          for (int j = 0; j < sBasePolyBreps.Size; ++j)
          {
            IwPolyBrep pStockPolyBrep = sBasePolyBreps[j];

            var ivStockBox = new IwExtent3d();
            pStockPolyBrep.CalculateBoundingBox(ref ivStockBox);

            double dMergeTolerance = Math.Max(pCutterPolyBrep.Tolerance, pStockPolyBrep.Tolerance);

            if (!ivStockBox.AreDisjoint(ivCutterBox))
            {
              IwPolyBrep pStockPolyBrepClone = new IwPolyBrep(pStockPolyBrep, null, false, true);

              var pMerge = new IwPolyMerge(pCutterPolyBrepClone, pStockPolyBrepClone, dMergeTolerance, dDefaultToleranceFactor, false);

              if (bCleanupCoplanarOperands)
              {
                pMerge.SetRemoveOnlyInvisibleEdges(true);
                pMerge.CleanupCoPlanarFaces();
              }
              pMerge.SetRemoveCoPlanarEdges(bCleanupCoplanarResults);

              IwPolyBrep pPolyBrepResult;
              pMerge.ManifoldBoolean(IwPolyBooleanOperationType.Difference, out pPolyBrepResult);

              pPolyBrepResult.GetPolyFaces(sPolyFacesOut);
              if (sPolyFacesOut.Size > 0)
              {
                // The running cutter piece is replaced by what is left after removing this stock.
                pCutterPolyBrepClone = pPolyBrepResult;
              }
              else
              {
                // The piece lies entirely inside the stock, so no outside portion exists. It is
                // dropped and the remaining stocks are skipped.
                pPolyBrepResult.Dispose();
                pCutterPolyBrepClone = null;
                break;
              }
            }
          } //bases

          if (pCutterPolyBrepClone != null)
          {
            rResults.Add(pCutterPolyBrepClone);
          }
        }
      } //Cut, Cutter Outside Portion

      // Cutter Portion - Cut: Select those parts of the tool that are inside the stock and take the intersection with the original stock.
      if (bStockInside)
      {
        for (int i = 0; i < sCutterPolyBreps.Size; ++i)
        {
          IwPolyBrep pCutterPolyBrep = sCutterPolyBreps[i];

          var ivCutterBox = new IwExtent3d();
          pCutterPolyBrep.CalculateBoundingBox(ref ivCutterBox);

          for (int j = 0; j < sBasePolyBreps.Size; ++j)
          {
            IwPolyBrep pStockPolyBrep = sBasePolyBreps[j];

            var ivStockBox = new IwExtent3d();
            pStockPolyBrep.CalculateBoundingBox(ref ivStockBox);

            double dMergeTolerance = Math.Max(pCutterPolyBrep.Tolerance, pStockPolyBrep.Tolerance);

            if (!ivStockBox.AreDisjoint(ivCutterBox))
            {
              // Both operands are fresh copies for each pair, so every intersection starts from
              // the unmodified stock and cutter piece.
              IwPolyBrep pStockPolyBrepClone = new IwPolyBrep(pStockPolyBrep, null, false, true);
              IwPolyBrep pCutterPolyBrepClone = new IwPolyBrep(pCutterPolyBrep, null, false, true);

              var pMerge = new IwPolyMerge(pStockPolyBrepClone, pCutterPolyBrepClone, dMergeTolerance, dDefaultToleranceFactor, false);
              
              if (bCleanupCoplanarOperands)
              {
                pMerge.SetRemoveOnlyInvisibleEdges(true);
                pMerge.CleanupCoPlanarFaces();
              }
              pMerge.SetRemoveCoPlanarEdges(bCleanupCoplanarResults);
              
              IwPolyBrep pPolyBrepResult;
              pMerge.ManifoldBoolean(IwPolyBooleanOperationType.Intersection, out pPolyBrepResult);

              pPolyBrepResult.GetPolyFaces(sPolyFacesOut);
              if (sPolyFacesOut.Size > 0)
              {
                // One result is added for each overlapping pair of stock and cutter piece, so a
                // single cutter piece can yield several results.
                rResults.Add(pPolyBrepResult);
              }
              else
              {
                // An empty intersection gives nothing for this stock; the remaining stocks are
                // still tried with the cutter piece.
                pPolyBrepResult.Dispose();
                continue;
              }
            }
          } // bases
        } // cutters
      } // Cut, Cutter Inside Portion
    }


    /// <summary>
    /// Perform polybrep slicing operation.
    /// </summary>
    /// <param name="bStockOutside">Keep the portion of the stock that is outside the cutter.</param>
    /// <param name="bStockInside">Keep the portion of the stock that is inside the cutter.</param>
    /// <param name="bCutterOutside">Keep the portion of the cutter that is outside the stock.</param>
    /// <param name="sBasePolyBreps">List of base poly breps.</param>
    /// <param name="sCutterPolyBreps">List of cutter poly breps.</param>
    /// <param name="bCleanupCoplanarOperands">If true then concatenate the PolyFace fragments of the operands along where they are coplanar and non-overlappng. This can 
    /// often significantly accelerate the computation.</param>
    /// <param name="bCleanupCoplanarResults">If true then concatenate the PolyFace fragments of each result along where they are coplanar and non-overlappng. This can
    /// often significantly accelerate the computation. This argument should not be used in a series of connected boolean operations.</param>
    /// <param name="rResults">List that returns resulting poly breps from the bool.</param>
    public static void PolygonalSlicer(bool bStockOutside,
                                       bool bStockInside,
                                       bool bCutterOutside,
                                       IwTArray<IwPolyBrep> sBasePolyBreps,
                                       IwTArray<IwPolyBrep> sCutterPolyBreps,
                                       bool bCleanupCoplanarOperands,
                                       bool bCleanupCoplanarResults,
                                       IwTArray<IwPolyBrep> rResults)
    {
      rResults.ReSet();

      if ((sBasePolyBreps.Size == 0) || !(bStockOutside || bCutterOutside || bStockInside))
      {
        rResults.Append(sCutterPolyBreps);
        sCutterPolyBreps.ReSet();
        return;
      }

      var sStockPolyBreps = new IwTArray<IwPolyBrep>();
      sStockPolyBreps.Append(sBasePolyBreps);

      var sResultPolyBreps = new IwTArray<IwPolyBrep>();
      var sPolyFacesOut = new IwTArray<IwPolyFace>();
      double dDefaultToleranceFactor = 20.0 * (Math.PI / 180.0);

      for (int i = 0; i < sCutterPolyBreps.Size; ++i)
      {
        sResultPolyBreps.ReSet();

        IwPolyBrep pCutterPolyBrep = sCutterPolyBreps[i];

        var ivCutterBox = new IwExtent3d();
        pCutterPolyBrep.CalculateBoundingBox(ref ivCutterBox);

        for (int j = 0; j < sStockPolyBreps.Size; ++j)
        {
          IwPolyBrep pStockPolyBrep = sStockPolyBreps[j];

          var ivStockBox = new IwExtent3d();
          pStockPolyBrep.CalculateBoundingBox(ref ivStockBox);

          double dMergeTolerance = Math.Max(pCutterPolyBrep.Tolerance, pStockPolyBrep.Tolerance);

          if (ivStockBox.AreDisjoint(ivCutterBox))
          {
            sResultPolyBreps.Add(pStockPolyBrep);
            // A disjoint stock is moved unchanged into this cutter's results. Its slot is nulled
            // so the dispose loop below does not free an object that is still in use.
            sStockPolyBreps[j] = null; // mitigate cross boundary reuse
          }
          else
          {
            // Both the inside and the outside pieces can be kept from the same stock, and each
            // merge gets its own fresh copies of the operands.
            if (bStockInside)
            {
              IwPolyBrep pCutterPolyBrepClone = new IwPolyBrep(pCutterPolyBrep, null, false, true);
              IwPolyBrep pStockPolyBrepClone = new IwPolyBrep(pStockPolyBrep, null, false, true);


              var pMerge = new IwPolyMerge(pStockPolyBrepClone, pCutterPolyBrepClone, dMergeTolerance, dDefaultToleranceFactor, false);

              if (bCleanupCoplanarOperands)
              {
                pMerge.SetRemoveOnlyInvisibleEdges(true);
                pMerge.CleanupCoPlanarFaces();
              }
              pMerge.SetRemoveCoPlanarEdges(bCleanupCoplanarResults);

              IwPolyBrep pPolyBrepResult;
              pMerge.ManifoldBoolean(IwPolyBooleanOperationType.Intersection, out pPolyBrepResult);

              pPolyBrepResult.GetPolyFaces(sPolyFacesOut);
              if (sPolyFacesOut.Size > 0)
              {
                sResultPolyBreps.Add(pPolyBrepResult);
              }
              else
              {
                pPolyBrepResult.Dispose();
              }
            }

            if (bStockOutside)
            {
              IwPolyBrep pCutterPolyBrepClone = new IwPolyBrep(pCutterPolyBrep, null, false, true);
              IwPolyBrep pStockPolyBrepClone = new IwPolyBrep(pStockPolyBrep, null, false, true);

              var pMerge = new IwPolyMerge(pStockPolyBrepClone, pCutterPolyBrepClone, dMergeTolerance, dDefaultToleranceFactor, false);

              if (bCleanupCoplanarOperands)
              {
                pMerge.SetRemoveOnlyInvisibleEdges(true);
                pMerge.CleanupCoPlanarFaces();
              }
              pMerge.SetRemoveCoPlanarEdges(bCleanupCoplanarResults);
              
              IwPolyBrep pPolyBrepResult;
              pMerge.ManifoldBoolean(IwPolyBooleanOperationType.Difference, out pPolyBrepResult);

              pPolyBrepResult.GetPolyFaces(sPolyFacesOut);
              if (sPolyFacesOut.Size > 0)
              {
                sResultPolyBreps.Add(pPolyBrepResult);
              }
              else
              {
                pPolyBrepResult.Dispose();
              }
            }
          }
        } // bases

        // Stock polybreps that were moved to sResultPolyBreps are nulled. Dispose of the rest.
        for (int j = 0; j < sStockPolyBreps.Size; j++)
        {
          if (sStockPolyBreps[j] != null)
          {
            // Every stock that reaches this loop was split by the cutter, and only its pieces go
            // forward. On the first cutter this includes the caller's own base breps.
            sStockPolyBreps[j].Dispose();
          }
        }

        // The pieces made by this cutter become the stock for the next one, so slicing builds up
        // across the cutter list.
        sStockPolyBreps.ReSet();
        sStockPolyBreps.Append(sResultPolyBreps);
        sResultPolyBreps.ReSet();
      } // cutters

      // Dispose of the input cutters.
      for (int j = 0; j < sCutterPolyBreps.Size; j++)
      {
        // All input cutters are disposed, but the caller's array still holds references to them.
        sCutterPolyBreps[j].Dispose();
      }

      rResults.Append(sStockPolyBreps);
    }


    /// <summary>
    /// Entry point for reading a polygon file into an IwPolyBrep. No poly brep is produced; rpNewPolyBrep is always set to null.
    /// </summary>
    /// <param name="cInputFileName">The name of the input file.</param>
    /// <param name="eType">The type of the input file.</param>
    /// <param name="rpNewPolyBrep">Returns null.</param>
    public static void ReadFromPolygonFile(string cInputFileName,
                                           out IwPolyBrep rpNewPolyBrep,
                                           IwPolygonFileType eType,
                                           bool bReverseOrientation,
                                           int lOptConnectivityType,
                                           double pdOptMinSewAngle,
                                           bool bOptReadSolidMesh)
    {
      // This method always returns null.
      rpNewPolyBrep = null;
    }


    /// <summary>
    /// Collects vertex indices from a face record.
    /// </summary>
    /// <param name="faceString">Face token</param>
    /// <param name="noTextures">Hint whether or not face has texture indices</param>
    /// <param name="noNormals">Hint whether or not face has normal indices</param>
    /// <param name="vertexIndex">Vertex index of face</param>
    /// <param name="textureIndex">Texture index of face</param>
    /// <param name="normalIndex">Normal index of face</param>
    /// <param name="numVerts">Number of loaded vertices</param>
    /// <param name="numNorm">Number of loaded normals</param>
    /// <param name="numUV">Number of loaded uvs</param>
    /// <returns>True on success</returns>
    public static bool ParseVertexIndices(string faceString,
                                                 bool noTextures, bool noNormals,
                                                 out int vertexIndex, out int textureIndex, out int normalIndex,
                                                 int numVerts, int numNorm, int numUV)
    {
      // A value of -1 means no index was found. Every token overwrites the outputs, so the last
      // parsed token wins.
      vertexIndex = textureIndex = normalIndex = -1;

      char[] tSeps = { ' ' };
      char[] sSeps = { '/', '\\' };
      string[] tokens = faceString.Split(tSeps);

      foreach (string each in tokens)
      {
        string[] slashes = each.Split(sSeps);

        // A token may contain at most five slash-separated fields. More than that is rejected and
        // the whole record fails.
        if (slashes.Length == 0 || slashes.Length > 5)
        {
          IwAssert.Fails(); // unsupported use patterns
          return false;
        }

        if (slashes.Length >= 1)
        {
          int i;
          // A token whose first field is not an integer, such as a leading keyword or the empty
          // text between two spaces, is skipped.
          if (!Int32.TryParse(slashes[0], out i)) continue;
          // Negative indices count back from the end of the loaded list. For example, with
          // numVerts 10, -1 becomes 10 and -10 becomes 1.
          if (i < 0) i = numVerts + i + 1;
          // The value is forced to be non-negative, so an index reaching past the start of the
          // list, such as -12 with numVerts 10, comes out as 1.
          vertexIndex = Math.Abs(i);
        }

        if (slashes.Length >= 2 && !noTextures)
        {
          if (slashes[1].Length > 0)
          {
            int i;
            if (Int32.TryParse(slashes[1], out i))
            {
              if (noTextures && !noNormals)
              {
                if (i < 0) i = numNorm + i + 1;
                normalIndex = Math.Abs(i);
              }
              else
              {
                if (i < 0) i = numUV + i + 1;
                textureIndex = Math.Abs(i);
              }
            }
          }
        }
      }
      return true;
    }


    /// <summary>
    /// Collects vertex, texture and normal indices of a face
    /// </summary>
    /// <param name="faceString">Face token</param>
    /// <param name="noTextures">Hint whether or not face has texture indices</param>
    /// <param name="noNormals">Hint whether or not face has normal indices</param>
    /// <param name="vertexIndices">Array of indices of vertices used by the face</param>
    /// <param name="textureIndices">Array of indices of texture used by the face</param>
    /// <param name="normalIndices">Array of indices of normal used by the face</param>
    /// <param name="numVerts">Number of loaded vertices</param>
    /// <param name="numNorm">Number of loaded normals</param>
    /// <param name="numUV">Number of loaded uvs</param>
    /// <returns>True on success</returns>
    public static bool ParseFaceIndices(string faceString,
                                            bool noTextures, bool noNormals,
                                            IwTArray<int> vertexIndices, IwTArray<int> textureIndices, IwTArray<int> normalIndices,
                                             int numVerts, int numNorm, int numUV)
    {
      vertexIndices.ReSet();
      textureIndices.ReSet();
      normalIndices.ReSet();

      char[] tSeps = { ' ' };
      char[] sSeps = { '/', '\\' };
      string[] tokens = faceString.Split(tSeps);

      foreach (string each in tokens)
      {
        string[] slashes = each.Split(sSeps);

        if (slashes.Length == 0 || slashes.Length > 5)
        {
          IwAssert.Fails(); // unsupported use patterns
          return false;
        }

        if (slashes.Length >= 1)
        {
          int i;
          if (!Int32.TryParse(slashes[0], out i)) continue;
          if (i < 0) i = numVerts + i + 1;
          // Indices are appended in token order, so vertexIndices lines up with the face's
          // corners.
          vertexIndices.Add(Math.Abs(i));
        }

        if (slashes.Length >= 2 && !noTextures)
        {
          if (slashes[1].Length > 0)
          {
            int i;
            if (Int32.TryParse(slashes[1], out i))
            {
              if (noTextures && !noNormals)
              {
                if (i < 0) i = numNorm + i + 1;
                normalIndices.Add(Math.Abs(i));
              }
              else
              {
                if (i < 0) i = numUV + i + 1;
                textureIndices.Add(Math.Abs(i));
              }
            }
            else
            {
              // One unparsable texture field clears all texture indices for the face, and the
              // normal field of that token is skipped.
              textureIndices.ReSet();
              continue;
            }
          }
        }

        if (slashes.Length >= 3 && !noNormals)
        {
          if (noNormals)
          {
            IwAssert.Fails(); // unsupported use patterns
            return false;
          }

          int i;
          if (Int32.TryParse(slashes[2], out i))
          {
            if (i < 0) i = numNorm + i + 1;
            normalIndices.Add(Math.Abs(i));
          }
          else
            normalIndices.ReSet();
        }
      }
      return true;
    }

    /// <summary>
    /// Removes initial white spaces.
    /// </summary>
    /// <param name="origString">Original string</param>
    /// <returns>Resulting string</returns>
    public static string RemoveLeadingSpaces(string origString)
    {
      string cleanString = origString;

      // Only space characters are removed. Tabs and other whitespace stay in place.
      while (cleanString.Length > 0 && cleanString[0] == ' ')
        cleanString = cleanString.Remove(0, 1);

      return cleanString;
    }


    /// <summary>
    /// This function reads in a Wavefront .mtl file.
    /// </summary>
    /// <param name="cInputFileName">The name of the input file.</param>
    /// <param name="materialNames">The names of the materials read from the file will be stored here.</param>
    /// <param name="materials">The materials read from the file will be stored here.</param>
    /// <param name="memStream">Stream to read from when no input file name is given.</param>
    public static void ReadDataFromWavefrontMTLFile(string cInputFileName,
                                                        IwTArray<string> materialNames,
                                                        IwTArray<IwMaterialDefinition> materials, System.IO.MemoryStream memStream = null)
    {
      if (cInputFileName == null)
      {
        if (memStream == null)
        {
          IwAssert.Fails();
          return;
        }
      }
      else
      {
        try
        {
          if (!System.IO.File.Exists(cInputFileName))
          {
            return;
          }
        }
        catch
        {
          return;
        }
      }

      // With no file name, texture paths are combined with an empty directory and so stay as
      // written in the stream.
      string dirName = System.IO.Path.GetDirectoryName(cInputFileName) ?? string.Empty;


      materials.ReSet();
      materials.SetSize(materialNames.Size);

      System.IO.FileStream inFile = null;
      System.IO.StreamReader inStream = null;
      if (cInputFileName != null)
      {
        try
        {
          inFile = System.IO.File.OpenRead(cInputFileName);
        }
        catch
        {
          return;
        }
        inStream = new System.IO.StreamReader(inFile);
      }
      else
      {
        inStream = new System.IO.StreamReader(memStream);
      }


      string nextLine = null;
      IwVector3d tColor = new IwVector3d();
      try
      {
        //---------------------
        // Initialize variables
        //---------------------
        IwMaterialDefinition tMatDef = new IwMaterialDefinition((string)null);
        string curMatName = null;

        //---------------------
        // Read in file
        //---------------------
        while (null != (nextLine = inStream.ReadLine()))
        {
          //-----------------------
          // check for blank lines
          //-----------------------
          nextLine = RemoveLeadingSpaces(nextLine);
          if (nextLine.Length == 0)
            continue;

          // comment
          if (nextLine.StartsWith("#"))
          {
            continue;
          }

          // material
          if (nextLine.StartsWith("newmtl"))
          {
            // Removing the keyword length plus one drops the keyword and a single separator. A
            // line holding only the keyword makes Remove throw, which the outer catch handles.
            nextLine = nextLine.Remove(0, "newmtl".Length + 1);

            // A material is stored only when the next one starts or the file ends, so lines before
            // the first newmtl edit a definition that is never kept.
            if (curMatName != null)
            {
              // A name that is already in the list has its definition replaced, so a later
              // duplicate overrides both earlier entries and names passed in by the caller.
              if (!materialNames.DoesContainElement(curMatName))
              {
                materialNames.Add(curMatName);
                materials.Add(tMatDef);
              }
              else
              {
                int index;
                bool bWasFound = materialNames.FindElement(curMatName, out index);
                materials[index] = tMatDef;
              }
            }

            curMatName = RemoveLeadingSpaces(nextLine);
            tMatDef = new IwMaterialDefinition(curMatName);
          }
          // ambient color
          else if (nextLine.StartsWith("Ka"))
          {
            nextLine = nextLine.Remove(0, "Ka".Length + 1);
            nextLine = RemoveLeadingSpaces(nextLine);
            bool bWasParsed = tColor.FromString(nextLine);
            tMatDef.AmbientColor = tColor;
          }
          // diffuse color
          else if (nextLine.StartsWith("Kd"))
          {
            nextLine = nextLine.Remove(0, "Kd".Length + 1);
            nextLine = RemoveLeadingSpaces(nextLine);
            bool bWasParsed = tColor.FromString(nextLine);
            tMatDef.DiffuseColor = tColor;
          }
          // Specular
          else if (nextLine.StartsWith("Ks"))
          {
            nextLine = nextLine.Remove(0, "Ks".Length + 1);
            nextLine = RemoveLeadingSpaces(nextLine);
            bool bWasParsed = tColor.FromString(nextLine);
            tMatDef.SpecularColor = tColor;
          }
          // Emissive
          else if (nextLine.StartsWith("Ke"))
          {
            nextLine = nextLine.Remove(0, "Ke".Length + 1);
            nextLine = RemoveLeadingSpaces(nextLine);
            bool bWasParsed = tColor.FromString(nextLine);
            tMatDef.EmissiveColor = tColor;
          }
          // Transmission Filter
          else if (nextLine.StartsWith("Tf"))
          {
            nextLine = nextLine.Remove(0, "Tf".Length + 1);
            nextLine = RemoveLeadingSpaces(nextLine);
            bool bWasParsed = tColor.FromString(nextLine);
            tMatDef.TransmissionFilter = tColor;
          }
          // Illumination model
          else if (nextLine.StartsWith("illum"))
          {
            nextLine = nextLine.Remove(0, "illum".Length + 1);
            nextLine = RemoveLeadingSpaces(nextLine);
            bool bWasParsed = Int32.TryParse(nextLine, out tMatDef.IlluminationModel);
          }
          // 'd' deprecated transparency factor
          else if (nextLine.StartsWith("d "))
          {
            nextLine = nextLine.Remove(0, "d".Length + 1);
            nextLine = RemoveLeadingSpaces(nextLine);
            double dValue;
            bool bWasParsed = Double.TryParse(nextLine, out dValue);
            // The d value is opacity, so it is turned into transparency. For example, d 0.25 gives
            // 0.75. If parsing fails, dValue is 0 and the factor becomes 1.0.
            tMatDef.TransparencyFactor = 1.0 - dValue;
          }
          // transparency factor
          else if (nextLine.StartsWith("Tr"))
          {
            // Only the keyword is removed here. The following RemoveLeadingSpaces drops the
            // separator.
            nextLine = nextLine.Remove(0, "Tr".Length);
            nextLine = RemoveLeadingSpaces(nextLine);
            double dValue;
            bool bWasParsed = Double.TryParse(nextLine, out dValue);
            tMatDef.TransparencyFactor = dValue;
          }
          // Index of refraction
          else if (nextLine.StartsWith("Ni"))
          {
            nextLine = nextLine.Remove(0, "Ni".Length);
            nextLine = RemoveLeadingSpaces(nextLine);
            double dValue;
            bool bWasParsed = Double.TryParse(nextLine, out dValue);
            tMatDef.IndexOfRefraction = dValue;
          }
          // Specular exponent
          else if (nextLine.StartsWith("Ns"))
          {
            nextLine = nextLine.Remove(0, "Ns".Length);
            nextLine = RemoveLeadingSpaces(nextLine);
            double dValue;
            bool bWasParsed = Double.TryParse(nextLine, out dValue);
            tMatDef.SpecularExponent = dValue;
          }
          // ambient texture
          else if (nextLine.StartsWith("map_Ka"))
          {
            // Texture file names are resolved relative to the folder of the material file.
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "map_Ka".Length + 1)));
            tMatDef.AmbientTexture = new IwTextureMap(textureFilename);
          }
          // Diffuse texture
          else if (nextLine.StartsWith("map_Kd"))
          {
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "map_Kd".Length + 1)));
            tMatDef.DiffuseTexture = new IwTextureMap(textureFilename);
          }
          // Specular texture
          else if (nextLine.StartsWith("map_Ks"))
          {
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "map_Ks".Length + 1)));
            tMatDef.SpecularTexture = new IwTextureMap(textureFilename);
          }
          // Specular exponent texture
          else if (nextLine.StartsWith("map_Ns"))
          {
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "map_Ns".Length + 1)));
            tMatDef.SpecularExponentTexture = new IwTextureMap(textureFilename);
          }
          // Bump texture 1
          else if (nextLine.StartsWith("map_bump"))
          {
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "map_bump".Length + 1)));
            tMatDef.BumpTexture = new IwTextureMap(textureFilename);
          }
          // Bump texture 2
          else if (nextLine.StartsWith("bump"))
          {
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "bump".Length + 1)));
            tMatDef.BumpTexture = new IwTextureMap(textureFilename);
          }
          // Displacement texture
          else if (nextLine.StartsWith("disp"))
          {
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "disp".Length + 1)));
            tMatDef.DisplacementTexture = new IwTextureMap(textureFilename);
          }
          // Stencil Decal texture
          else if (nextLine.StartsWith("decal"))
          {
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "decal".Length + 1)));
            tMatDef.StencilDecalTexture = new IwTextureMap(textureFilename);
          }
          // Alpha texture
          else if (nextLine.StartsWith("map_d"))
          {
            string textureFilename = System.IO.Path.Combine(dirName, RemoveLeadingSpaces(nextLine.Remove(0, "map_d".Length + 1)));
            tMatDef.AlphaTexture = new IwTextureMap(textureFilename);
          }
        }
        //-------------------
        // Put in last material
        //-------------------
        if (curMatName != null)
        {
          if (!materialNames.DoesContainElement(curMatName))
          {
            materialNames.Add(curMatName);
            materials.Add(tMatDef);
          }
          else
          {
            int index;
            bool bWasFound = materialNames.FindElement(curMatName, out index);
            materials[index] = tMatDef;
          }
        }
      }
      catch
      {
        inStream.Close();
      }
      finally
      {
        if (inFile != null)
        {
          inStream.Close();
        }
      }
    }
  }
}
