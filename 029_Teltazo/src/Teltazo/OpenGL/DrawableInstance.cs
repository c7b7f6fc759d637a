using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
  public partial class DrawableInstance : IDisposable
  {
    public int handle;

    public IMesh m_owningMesh;
    public uint m_IBO; // Index buffer object handle
    public readonly IwTArray<int>           m_indicesAr;
    public bool                             m_indicesModified;
    public readonly IwTArray<ShaderSubset>  m_subsets;
    public bool  m_usingModelView;
    public readonly IwTArray<ShaderSubset>  m_instanceSubsets;
    public readonly IwTArray<float[]>       m_instanceMatrices;
    public float[]    m_ObjectToWorldTransform;
    public MeshPrimitiveType m_meshType;
    public bool       m_drawLast;
    public bool       m_noZBuffer;
    public bool       m_ccwCull;
    public bool       m_cwCull;
    public bool       m_drawWireOverlay;
    public bool       m_drawAsGizmo;
    public bool       m_drawOverReferenceGeom;
    public bool       m_drawBackEdges;
    public double     m_BackwardOffset;
    public double     m_transparencyAlpha;
    public DrawableInstance m_wireframeOverlay;

    #region IDisposable Pattern Implementation

    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The arrays are released in the finally block, so they are disposed even when
        // HandleIfInvalid throws.
        try
        {
          HandleIfInvalid();
        }
        finally
        {
          m_instanceMatrices.Dispose();
          m_instanceSubsets.Dispose();
          m_subsets.Dispose();
          m_indicesAr.Dispose();
        }
      }
    }
    #endregion

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public void CopyVerticesIntoFrom(DrawableInstance fromMesh, bool flushBuffer)
    {
      // Passes the source instance's primitive type, not this instance's, so the copy follows the
      // kind of geometry it comes from.
      m_owningMesh.CopyVerticesIntoFrom(fromMesh.m_owningMesh, fromMesh.m_meshType, flushBuffer);
    }

    /// <summary>
    /// Method that switches on/off cylinder rendering for this drawable instance. This
    /// method will override all material assignments and force drawing Edges/MeshEdge using
    /// cylinders.
    /// </summary>
    /// <returns>none</returns>
    public void DrawEdgesAsCylinders(bool shouldEnable)
    {
      // Tell the mesh to cylinderize its edges.
      m_owningMesh.DrawEdgesAsCylinders(shouldEnable);

      // Also need to set all of our materials to use the cylinder
      // materials if cylinderizing our edges is being enabled:
      if (shouldEnable)
      {
        // SetAllToMaterial only switches subsets whose effect matches subset 0's, so a subset
        // given a different effect keeps it. Turning this off always returns them to
        // StandardColor, whatever effect they had before.
        SetAllToMaterial(BuiltInEffects.ColorCylinder);
      }
      else {	// set all of our materials back to the standard ones
        SetAllToMaterial(BuiltInEffects.StandardColor);
      }
    }

    /// <summary>
    /// Method that switches on/off arrow rendering for this drawable instance. This
    /// method will override all material assignments and force drawing Edges/MeshEdge using
    /// arrows.
    /// </summary>
    /// <returns>none</returns>
    public void DrawEdgesAsArrows(bool shouldEnable, bool pointOnBothEnds)
    {
      // Tell the mesh to draw its edges as arrows.
      m_owningMesh.DrawEdgesAsArrows(shouldEnable, pointOnBothEnds);

      // Also need to set all of our materials to use the cylinder
      // materials if arrow drawing is being enabled:
      if (shouldEnable)
      {
        // Arrows reuse the cylinder material; there is no separate arrow effect here.
        SetAllToMaterial(BuiltInEffects.ColorCylinder);
      }
      else
      {	// set all of our materials back to the standard ones
        SetAllToMaterial(BuiltInEffects.StandardColor);
      }
    }

    /// <summary>
    /// Method that switches on/off spherical point rendering for this drawable instance.
    /// This method will override all material assignments and force drawing Points using
    /// spheres.
    /// </summary>
    /// <returns>none</returns>
    public void DrawPointsAsSpheres(bool shouldEnable)
    {
      // Tell the mesh to sphereize its points.
      m_owningMesh.DrawPointsAsSpheres(shouldEnable);

      // Also need to set all of our materials to use the sphere
      // materials if sphereizing our points is being enabled:
      if (shouldEnable)
      {
        // As with cylinders, only subsets sharing subset 0's effect are switched.
        SetAllToMaterial(BuiltInEffects.ColorSphere);
      }
      else
      { // set all of our materials back to the standard ones
        SetAllToMaterial(BuiltInEffects.StandardColor);
      }
    }

    /// <summary>
    /// Mutator method for the underlying m_owningMesh's Cylinder Radius
    /// </summary>
    /// <returns>none</returns>
    public void SetCylinderRadius(double radius)
    {
      m_owningMesh.SetCylinderRadius(radius);
    }

    /// <summary>
    /// Mutator method for the underlying m_owningMesh's Cylinder Scale Factor
    /// </summary>
    /// <returns>none</returns>
    public void SetCylinderScaleFactor(double scale)
    {
      m_owningMesh.SetCylinderScaleFactor(scale);
    }
    /// <summary>
    /// Method that switches on/off color override with per-ref color, by
    /// converting the material to be a weighted color vertex shader (or from
    /// one to the other).
    /// </summary>
    /// <param name="attribute">int value that holds the subset index.</param>
    /// <param name="shouldOverride">bool flag that decides how the shader will be set.</param>
    /// <returns>none</returns>
    public void OverrideColor(int attribute, bool shouldOverride)
    {
      // Only point meshes take a colour override. For edge and triangle instances the call does
      // nothing, and the m_overrideColor flag is not set either.
      if (m_meshType == MeshPrimitiveType.MeshPoint)
      {
        if (shouldOverride)
        {
          SetMaterial(attribute, BuiltInEffects.WeightedColor);
        }
        else
        {
          // Switching the override off returns the subset to ColorSphere, not StandardColor.
          SetMaterial(attribute, BuiltInEffects.ColorSphere);
        }
        // SetMaterial has already added subsets up to attribute, so this index exists here.
        m_subsets[attribute].m_overrideColor = shouldOverride;
      }
    }
    /// <summary>
    /// Mutator method that toggles the draw order of this drawable instance between
    /// being drawn both 1st OR after wire-mesh child.
    /// </summary>
    /// <param name="drawLast">bool that decides if we draw before wire-mesh child or not.</param>
    /// <returns>none</returns>
    public void SetDrawLast(bool drawLast)
    {
      m_drawLast = drawLast;
    }
    /// <summary>
    /// Mutator method that toggles flag to ignore depth buffer when drawing
    /// </summary>
    /// <param name="noZBuffer">bool that decides if we ignore Z-buffer when drawing or not.</param>
    /// <returns>none</returns>				
    public void SetNoZBuffer(bool noZBuffer)
    {
      m_noZBuffer = noZBuffer;
    }
    // A subset m_size below zero means no size has been set yet.
    public void ScaleEdgeWidth(int attribute, float scaleBy)
    {
      // A negative size means none was set yet, and 3 is the edge default used then. A size
      // already set is kept, and only the factor changes.
      if (m_subsets[attribute].m_size < 0.0f)
        m_subsets[attribute].m_size = 3.0f;	// default
      m_subsets[attribute].m_scaleFactor = scaleBy;
    }
    //------------------------------------------------------------------------------
    //
    // Method:   SetEdgeWidth
    // Class:    DrawableInstance
    //
    // Purpose:  This method allows the changing of the width of a line segment that composes the Edges of the
    //           given subset.
    //
    // Arguments:  width - The value to set the edge to.
    //
    // Returns:  void
    //------------------------------------------------------------------------------

    public void SetEdgeWidth(int attribute, float width)
    {
      // The subset must already exist. Unlike SetMaterial, this does not add subsets.
      m_subsets[attribute].m_size = width;
    }
    /// <summary>
    /// Method that switches on/off drawing back edges for this drawable instance.
    /// </summary>
    /// <returns>none</returns>
    public void DrawBackEdges(bool shouldEnable)
    {
      m_drawBackEdges = shouldEnable;
    }
    /// <summary>
    /// Accessor method for the drawable's backward offset.
    /// </summary>
    /// <returns>Double</returns>				
    public double GetBackwardOffset()
    {
      return m_BackwardOffset;
    }
    /// <summary>
    /// Mutator method that sets the transparency of this drawable instance.
    /// </summary>
    /// <param name="alpha">double that determines the transparency value of the drawable.</param>
    /// <returns>none</returns>
    public void SetTransparency(double alpha)
    {
      m_transparencyAlpha = alpha;
    }
    /// <summary>
    /// Mutator method that sets a drawable instance to be drawn as a gizmo,
    /// which means that it will not be included in visibility if the full
    /// graph is hidden; handy for floating planes, arrows, etc.
    /// </summary>
    /// <param name="shouldEnable">bool that determines whether the drawable is drawn as a gizmo.</param> 			
    /// <returns>none</returns>
    public void DrawAsGizmo(bool shouldEnable)
    {
      m_drawAsGizmo = shouldEnable;
    }

    /// <summary>
    /// Mutator method that sets a drawable instance to be drawn with reference
    /// geometry, so that it will respond to changes in reference units like
    /// tiles, grid, and units.
    /// </summary>
    /// <param name="shouldEnable">bool that determines whether the drawable is drawn over reference geometry.</param> 			
    /// <returns>none</returns>
    public void DrawOverReferenceGeom(bool shouldEnable)
    {
      m_drawOverReferenceGeom = shouldEnable;
    }

    public void SetBackwardOffset(double offset)
    {
      m_BackwardOffset = offset;
    }

    public void ResetBackwardOffset()
    {
      // After a reset GetBackwardOffset returns -1.0, not zero.
      m_BackwardOffset = -1.0;
    }
    /// <summary>
    /// Mutator method for the m_indicesAr IwTArray that is used for the full instance draw.
    /// </summary>
    /// <param name="size">int that represents the next arraysize after reset.</param>			
    /// <returns>none</returns>
    public void SetIndexSize(int size)
    {
      // Zero requests the default of 16. The array only grows, so a smaller or negative request
      // leaves both it and the modified flag unchanged. Example: DataSize 8 with size 0 grows it
      // to 16, while DataSize 32 with size 20 does nothing.
      size = size != 0 ? size : 16;
      if (m_indicesAr.DataSize < size)
      {
        m_indicesAr.SetDataSize(size);
        m_indicesModified = true;
      }
    }
    public void ClearInstanceMatrices()
    {
      m_instanceMatrices.ReSet();
    }
    /// <summary>
    /// These are the essential wrap functions to change material for specific type of subset.
    /// This one adds a new subset and sets its color and texture.
    /// </summary>
    /// <param name="subset">int that stands for subset id in arraytemplate.</param>
    /// <param name="color">IwVector3f that represents the r,g,b color values.</param>
    /// <param name="textureID">int texture id of the new subset.</param>
    /// <returns>none</returns>
    public void AddMaterial(int subset, IwVector3f color, int textureID)
    {
      // The new subset is always appended last, so it is written through Size - 1. Its colour is
      // opaque, with alpha 1.0.
      AddShaderSubset();
      ColorVector4f buildColor = new ColorVector4f(color, 1.0f);
      // Add a new subset to the array and override it
      m_subsets[m_subsets.Size - 1].m_color = buildColor;
      m_subsets[m_subsets.Size - 1].m_textureID = textureID;
    }
    /// <summary>
    /// Sets the material of a subset, adding subsets as needed.
    /// </summary>
    /// <param name="subset">int representing the subset to be changed</param>
    /// <param name="mat">BuildInEffects; single material from DrawableMaterial class</param>    			
    /// <returns>none</returns>
    public void SetMaterial(int subset, BuiltInEffects mat)
    {
      // Adds subsets one at a time until the index exists. For example, with 2 subsets and subset
      // 4, three are added, and each takes the last effect used for the primitive type.
      if (subset >= m_subsets.Size)
      {
        do
        {
          AddShaderSubset();  // We need this subset, so create anything needed for indexing
        } while (subset >= m_subsets.Size);
      }
      if (subset < m_subsets.Size)
        m_subsets[subset].SetEffect(mat);  // Change the material for the selected subset
    }
    public void SetMaterial(int subset, IwVector3f color, int textureID)
    {
      // Grows the subsets in the same way as the effect overload. The colour is stored opaque,
      // with alpha 1.0.
      if (subset >= m_subsets.Size)
      {
        do
        {
          AddShaderSubset();  // We need this subset, so create anything needed for indexing
        } while (subset >= m_subsets.Size);
      }
      if (subset < m_subsets.Size)
      {
        ColorVector4f buildColor = new ColorVector4f(color, 1.0f);
        m_subsets[subset].m_color = buildColor;
        m_subsets[subset].m_textureID = textureID;
      }
    }
    /// <summary>
    /// Sets every subset that uses the same effect as the first subset
    /// to the given material.
    /// </summary>
    /// <param name="mat">BuildInEffects; single material from DrawableMaterial class</param>
    /// <returns>none</returns>			
    public void SetAllToMaterial(BuiltInEffects mat)
    {
      if (m_subsets.Size > 0)
      {
        // Do our thing for all subsets
        int i;
        // Captured before the loop because subset 0 is itself changed on the first pass. Later
        // subsets are still compared against its old effect.
        int matName = m_subsets[0].GetEffectName();
        for (i = 0; i < m_subsets.Size; i++)
        {
          if (i < m_subsets.Size)
          {
            if (matName == m_subsets[i].GetEffectName())
            {
              m_subsets[i].SetEffect(mat);
            }
          }
        }
      }
    }
    /// <summary>
    /// Add new shader subset to the array, don't care about what kind
    /// of subset and what color and all - that is done in Add/SetMaterial.
    /// </summary>
    /// <returns>none</returns>
    public void AddShaderSubset()
    {
      // New subsets start with the effect last used for their primitive type. Any other mesh type
      // adds no subset.
      switch (m_meshType)
      {
        case MeshPrimitiveType.MeshPoint:
          m_subsets.Add(new ShaderSubset(ShaderPoints.LastEffectUsed));  // default
          break;
        case MeshPrimitiveType.MeshEdge:
          m_subsets.Add(new ShaderSubset(ShaderLines.LastEffectUsed));
          break;
        case MeshPrimitiveType.MeshTriangle:
          m_subsets.Add(new ShaderSubset(ShaderTriangles.LastEffectUsed));
          break;
        default: break;
      }
    }
    /// <summary>
    /// Member function that takes the number of indices and the maximum index
    /// in reference to in the container, updates the begin/end ranges based on that.
    /// </summary>
    /// <param name="subset">int that stands for subset id in arraytemplate.</param>
    /// <param name="numIndices">int number of indexes in the new range.</param>
    /// <param name="maxIndex">int maximum index in the new range in reference to container.</param>
    /// <returns>none</returns>
    public void UpdateSubsetRange(int subset, int numIndices, uint maxIndex)
    {
      // A subset index past the end changes nothing.
      if (subset < m_subsets.Size)
      {
        // The range runs from the subset's stored start for numIndices indices, clamped to
        // maxIndex, in uint arithmetic. Example: start 10, 6 indices and maxIndex 14 give end 14.
        uint end = m_subsets[subset].m_start + (uint)numIndices;
        m_subsets[subset].m_end = end;
        if (m_subsets[subset].m_end > maxIndex)
          m_subsets[subset].m_end = maxIndex;
        // Later subsets are moved to follow this one, so the ranges stay contiguous.
        ShiftSubsetRanges(subset + 1);
      }
    }
    /// <summary>
    /// Public member function that resets the begin/end ranges of all subsets to zero.
    /// </summary>
    /// <returns>none</returns>
    public void ResetSubsets()
    {
      for (int i = 0; i < m_subsets.Size; ++i)
      {
        m_subsets[i].m_start = (uint)0;
        m_subsets[i].m_end = (uint)0;
      }
    }
    /// <summary>
    /// Member function that shifts the subsets which start at any subset id
    /// and move them through the indice array as whole - in sequential order.
    /// </summary>
    /// <param name="startingSubset">int index to subset list where subset is memory.</param>
    /// <returns>none</returns>
    public void ShiftSubsetRanges(int startingSubset)
    {
      // Each subset from startingSubset keeps its length but starts where the previous one ends.
      // startingSubset must be at least 1 because the previous subset is read. Example: with [0,4)
      // and [4,9), if subset 0 now ends at 6, subset 1 becomes [6,11).
      int shift = startingSubset;
      if (startingSubset < m_subsets.Size)
      {
        do
        {
          uint newEnd;
          int subsetsize = (int)(m_subsets[shift].m_end - m_subsets[shift].m_start);
          m_subsets[shift].m_start = m_subsets[shift - 1].m_end;
          newEnd = m_subsets[shift].m_start + (uint)subsetsize;
          m_subsets[shift].m_end = newEnd;
          ++shift;
        } while (shift < m_subsets.Size);
      }
    }
    /// <summary>
    /// Method that takes existing subset and returns copy.
    /// </summary>
    /// <param name="copy">IwTArray<ShaderSubset> type reference</param>
    /// <returns>none</returns>
    public void GetSubsetCopy(IwTArray<ShaderSubset> copy)
    {
      // The target is always emptied. With no indices it stays empty, even when subsets exist.
      copy.ReSet();  // Empty it up
      if (m_indicesAr.Size > 0)
      {
        for (int i = 0; i < m_subsets.Size; ++i)
        {
          copy.Add(new ShaderSubset(m_subsets[i]));
        }
      }
    }
    /// <summary>
    /// Method that takes subsets and doubles every range given to them, then
    /// sets their effect to be wire over lay.
    /// </summary>
    /// <param name="subsets">IwTArray<ShaderSubset> type reference</param>
    /// <returns>none</returns>
    public void GetWireframeOverlaySubsets(IwTArray<ShaderSubset> subsets)
    {
      // With no subsets, the given array is left as it was passed in, not emptied.
      if (m_subsets.Size != 0)  // Getting the subsets of our actual mesh
      {
        GetSubsetCopy(subsets);
        ShaderSubset s;
        for (int i = 0; i < subsets.Size; ++i)
        {
          s = subsets[i];
          s.SetEffect(BuiltInEffects.StandardColor);
          // Ranges are doubled, so for example [3,5) becomes [6,10).
          s.m_start *= (uint)2;
          s.m_end *= (uint)2;
          s.m_scaleFactor = 1.0f;
          s.m_size = 1.0f;	// 1 pixel wide lines
          // The overlay colour is a third of the subset's, so for example red 0.9 becomes 0.3.
          s.m_color.Red /= 3.0f;
          s.m_color.Green /= 3.0f;
          s.m_color.Blue /= 3.0f;
        }
      }
    }
    /// <summary>
    /// Method that sets instance subset as array that users give them.
    /// </summary>
    /// <param name="subsets">IwTArray<ShaderSubset> type reference</param>
    /// <returns>none</returns>
    public void SetSubsets(IwTArray<ShaderSubset> subsets)
    {
      // Replaces all subsets with copies of the given ones. Index data and m_indicesModified are
      // not touched.
      if (m_subsets.Size > 0)
      {
        m_subsets.ReSet();
      }
      for (int i = 0; i < subsets.Size; ++i)
      {
        m_subsets.Add(new ShaderSubset(subsets[i]));
      }
    }
    public void GetIndices(IwTArray<int> indices)
    {
      // The target is emptied first, so it ends up holding exactly this instance's indices.
      indices.ReSet(); // Empty it up
      if (m_indicesAr.Size > 0)
      {
        indices.Append(m_indicesAr);
      }
    }
    /// <summary>
    /// Method that appends given indices to the end of the indexarray,
    /// replacing all of them when subset 0 is given. Calls UpdateSubsetRange at end
    /// to update things.
    /// </summary>
    /// <param name="attribute">Int stands for subset id</param>
    /// <param name="indices">IwTArray<int> that hold indices to add.</param>
    /// <returns>none</returns>
    public void AddIndices(int attribute, IwTArray<int> indices)
    {
      int numIndices = 0;
      if (indices != null)
        numIndices = indices.Size;

      // Subset 0 starts a rebuild, so all indices and every subset range are cleared first, and
      // later subsets are expected to follow in order. This happens even when indices is null or
      // empty.
      if (attribute == 0)
      {
        m_indicesAr.ReSet();
        ResetSubsets();
      }

      // Null counts as empty. The range is measured from the subset's stored start, and the limit
      // is the new total count, so the end never passes the array length. Example: with 10 indices
      // present, appending 4 to a subset starting at 10 gives [10,14).
      if (numIndices > 0)
      {
        int beginningIndex = m_indicesAr.Size;
        m_indicesAr.Append(indices);
        int endIndex = beginningIndex + numIndices;
        UpdateSubsetRange(attribute, indices.Size, (uint)endIndex);
      }
      // Marked modified even when nothing was appended.
      m_indicesModified = true;
    }
    /// <summary>
    /// Method that returns the size of the m_indicesAr which basically
    /// holds indices used in VAO's.
    /// </summary>
    /// <returns>Int value of amount of indices.</returns>
    public int GetIndicesCount()
    {
      return m_indicesAr.Size;
    }
    /// <summary>
    /// Resets indices array.
    /// </summary>
    /// <returns>none</returns>
    public void ResetIndices()
    {
      m_indicesAr.ReSet();
      m_indicesModified = true;
    }
    /// <summary>
    /// Method for seeting sigle drawing atom visible/unvisible
    /// </summary>
    /// <param name="attribute">Int stands for subset id</param>
    /// <param name="visible">Bool</param>
    /// <returns>none</returns>
    public void SetMaterialVisibility(int attribute, bool visible)
    {
      // The subset must already exist; no subsets are added here.
      m_subsets[attribute].m_visible = visible;
    }

    /// <summary>
    /// Mutator method for the size of points in a subset of this object.
    /// </summary>
    /// <param name="attribute">int that stands for the subset id.</param>
    /// <param name="size">float size of the points in this object.</param>			
    /// <returns>none</returns>
    public void SetVertexSize(int attribute, float size)
    {
      // The subset must already exist; no subsets are added here.
      m_subsets[attribute].m_size = size;
    }

    public void ScaleVertexSize(int attribute, float scaleBy)
    {
      // Same rule as for edges, with 6 as the point default.
      if (m_subsets[attribute].m_size < 0.0f)
        m_subsets[attribute].m_size = 6.0f;	// default
      m_subsets[attribute].m_scaleFactor = scaleBy;
    }
  } // eo class DrawableInstance
} // eo namespace Teltazo.OpenGL
