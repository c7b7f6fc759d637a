/*
 * Holds the source text of a vertex, geometry and fragment shader with its attribute names, typed
 * uniform lists and flags for the matrices and eye position it needs. Disposal releases those
 * lists through the standard dispose pattern.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

public class EmbeddedShader : IDisposable
{
  public string VertexShader;
  public string GeometryShader;
  public string FragmentShader;
  public readonly IwTArray<StringHolder> VertexAttributes;
  public readonly IwTArray<DoubleUniform> DoubleUniforms;
  public readonly IwTArray<FloatUniform> FloatUniforms;
  public readonly IwTArray<IntUniform> IntUniforms;
  public readonly IwTArray<Vec3Uniform> Vec3Uniforms;
  public readonly IwTArray<Vec4Uniform> Vec4Uniforms;
  public bool SeparateModelViewProjection;
  public bool NeedsNormalMatrix;
  public bool NeedsViewMatrix;
  public bool NeedsEyePos;
  public bool HasGeometryShader;

  public void NoOp()
  {
  }

  [HandleProcessCorruptedStateExceptions]
  protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
  {
    // With disposing false nothing is released.
    if (!disposing)
      return;
    // The lists are released in reverse declaration order, Vec4Uniforms first and VertexAttributes
    // last. The nested finally blocks still dispose each later list when an earlier Dispose
    // throws.
    try
    {
      ((IDisposable) this.Vec4Uniforms).Dispose();
    }
    finally
    {
      try
      {
        ((IDisposable) this.Vec3Uniforms).Dispose();
      }
      finally
      {
        try
        {
          ((IDisposable) this.IntUniforms).Dispose();
        }
        finally
        {
          try
          {
            ((IDisposable) this.FloatUniforms).Dispose();
          }
          finally
          {
            try
            {
              ((IDisposable) this.DoubleUniforms).Dispose();
            }
            finally
            {
              ((IDisposable) this.VertexAttributes).Dispose();
            }
          }
        }
      }
    }
  }

  public void Dispose()
  {
    this.Dispose(true);
    // Finalization is suppressed only after the explicit release has run.
    GC.SuppressFinalize((object) this);
  }
}
