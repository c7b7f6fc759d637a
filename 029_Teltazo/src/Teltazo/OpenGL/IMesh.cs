using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
  public abstract class IMesh : System.IDisposable
  {
    /// <summary>
    /// Holds every instance made by AddDrawableInstance. They are disposed and removed when this
    /// mesh is disposed.
    /// </summary>
    public readonly IwTArray<DrawableInstance> m_drawables;
    public abstract void Clear();

    public abstract void SetVertices(IwTArray<IwVector3f> points);
    public abstract void SetVertexColor(int vertexID, System.ValueType color);
    /// <summary>
    /// The base ignores weights; subclasses that support them override this.
    /// </summary>
    public virtual void SetVertexWeight(int vertexID, float weight)
    { // Overloaded in the subclasses. NOOP
    }

    /// <summary>
    /// Get the number of vertices in the Mesh. See derived classes for implementation.
    /// </summary>
    /// <returns>int</returns>	        
    public abstract int GetVertexCount();

    /// <summary>
    /// Gets a copy of the vertices of the mesh.
    /// </summary>
    /// <returns>IwTArray</returns>	        
    public abstract IwTArray<IwVector3f> GetVertices();

    /// <summary>
    /// Enables or disables drawing points as spheres.
    /// <param name="shouldEnable">Whether to draw the points as spheres (or stop drawing as spheres).</param>
    /// </summary>
    public abstract void DrawPointsAsSpheres(bool shouldEnable);

    public abstract void CopyVerticesIntoFrom(IMesh sourceMesh, MeshPrimitiveType meshType, bool flushBuffer);

    public abstract IwVector3f GetVertexPosition(int vertexID);
    public abstract IwVector3f GetVertexNormal(int vertexID);
    public abstract IwTArray<IwVector3f> GetVertexNormals();

    public virtual int GetNumberOfVertexNormals()
    {
      return 0;
    }
    /// <summary>
    /// Method to obtain all the verts AND normals of a triangle instead of just the verts.
    /// </summary>
    /// <param name="faceID">int face ID</param>    
    /// <returns>The vertices and normals; null unless overridden.</returns>
    public virtual IwTArray<IwVector3f> GetVerticesAndNormalsOfTriangle(int faceID)
    {
      // Meshes that do not override this return null, so callers must check for it.
      return null;
    }

    /// <summary>
    /// Gets a copy of the vertices and normals of the mesh.
    /// </summary>
    /// <returns>IwTArray</returns>	        
    public abstract IwTArray<IwVector3f> GetVerticesAndNormals();

    #region IDisposable Pattern Implementation
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // m_drawables is disposed in the finally block, so it is released even if disposing a
        // drawable throws.
        try
        {
          HandleIfInvalid();
        }
        finally
        {
          m_drawables.Dispose();
        }
      }
    }
    #endregion

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    public abstract void DrawEdgesAsCylinders(bool shouldEnable);
    public abstract void DrawEdgesAsArrows(bool shouldEnable, bool pointOnBothEnds);
    public abstract void SetCylinderRadius(double radius);
    public abstract void SetCylinderScaleFactor(double scale);

    /// <summary>
    /// Method to add edges to the default VAO. Edges go by 2 points and these points specify a line segment.
    /// </summary>
    /// <returns>none</returns>
    public abstract void AddEdges(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals);
    /// <summary>
    /// Overloaded(convenience) method to add edges to the default VAO by using the normal position method.
    /// Edges go by 2 points and these points specify a line segment.
    /// </summary>
    /// <returns>none</returns>
    public abstract void AddEdges(IwTArray<IwVector3f> points);
    public abstract int GetEdgeCount(bool divideByVerticesPerEdge);

    public abstract void AddTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals);
    public abstract void AddTriangles(IwTArray<IwVector3f> points);
    public abstract void AddUVTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector2f> uvPoints);
    public abstract void AddColoredTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> colors);
    public abstract int GetFaceCount(bool divideByVerticesPerFace);

    /// <summary>
    /// Public method to add a drawable instance of the appropriate mesh type.
    /// </summary>
    /// <param name="meshType">MeshPrimitiveType.</param>
    /// <returns>Pointer to a drawable instance.</returns>					
    public DrawableInstance AddDrawableInstance(MeshPrimitiveType meshType)
    {
      DrawableInstance newDrawable = new DrawableInstance(meshType);
      // The instance forwards geometry calls to m_owningMesh, so the owner must be set before the
      // instance is used.
      m_drawables.Add(newDrawable);
      newDrawable.m_owningMesh = this;
      return newDrawable;
    }
    void HandleIfInvalid()
    {
      // The factory's context is made current before any drawable is disposed.
      MeshFactory.Instance().SetContext();
      // Null entries are skipped, and the list is cleared afterwards so disposed instances can no
      // longer be reached through it.
      int dsize = m_drawables.Size;
      for (int i = 0; i < dsize; ++i)
      {
        if (m_drawables[i] != null)
          m_drawables[i].Dispose();
      }
      m_drawables.Clear();
      return;
    }
    /// <summary>
    /// Does nothing in the base class.
    /// </summary>
    public virtual void Draw(DrawableInstance inst) { }
  } //eo abstract IMesh
} // eo namespace Teltazo.OpenGL
