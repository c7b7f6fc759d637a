/*
 * Stores an RGBA color as four mutable floats, built from separate components or from a vector
 * plus alpha.
 */
using Teltazo.SolidsSharp.Core;

public struct ColorVector4f
{
  public float Red;
  public float Green;
  public float Blue;
  public float Alpha;

  public ColorVector4f(float r, float g, float b, float a)
  {
    this.Red = r;
    this.Green = g;
    this.Blue = b;
    this.Alpha = a;
  }

  /// <summary>
  /// The vector's x, y and z become red, green and blue in that order.
  /// </summary>
  public ColorVector4f(IwVector3f vec, float a)
  {
    this.Red = vec.x;
    this.Green = vec.y;
    this.Blue = vec.z;
    this.Alpha = a;
  }

  public ColorVector4f Scale(float scale)
  {
    ColorVector4f colorVector4f;
    // All four channels, alpha included, are multiplied in double and narrowed back to float, so
    // scale 0.5 maps (1, 0.8, 0.2, 1) to (0.5, 0.4, 0.1, 0.5).
    colorVector4f.Red = (float) ((double) this.Red * (double) scale);
    colorVector4f.Green = (float) ((double) this.Green * (double) scale);
    colorVector4f.Blue = (float) ((double) this.Blue * (double) scale);
    colorVector4f.Alpha = (float) ((double) this.Alpha * (double) scale);
    return colorVector4f;
  }
}
