/*
 * Holds an RGBA colour as four floats, built from an Avalonia colour, an IwColor, a
 * three-component vector plus alpha, or four raw floats. Only the Avalonia constructor converts R,
 * G and B from 8-bit sRGB-style values to linear; its alpha is divided by 255 with no curve. X, Y,
 * Z and W are aliases of R, G, B and A, and equality compares all four channels exactly.
 */
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
public struct ColorVector4f : IEquatable<ColorVector4f>
{
public ColorVector4f(Color color)
{
// Viewport colours are authored sRGB-like 8-bit values. 0.5 must become
// linear 0.21404, not 0.5.
float Linear(byte channel)
{
float srgb = channel / 255f;
// Below the 0.04045 knee the sRGB curve is a straight line: channel 10 gives 10/255 ≈ 0.0392,
// which divides by 12.92 to about 0.00304.
return srgb <= 0.04045f
? srgb / 12.92f
: MathF.Pow((srgb + 0.055f) / 1.055f, 2.4f);
}
R = Linear(color.R);
G = Linear(color.G);
B = Linear(color.B);
A = color.A / 255f;
}

public ColorVector4f(IwColor color)
{
R = color.RF;
G = color.GF;
B = color.BF;
A = color.AF;
}

public ColorVector4f(IwVector3f vec, float a)
{
R = vec.x;
G = vec.y;
B = vec.z;
A = a;
}

public ColorVector4f(IwVector3d vec, double a)
{
// Each double component is narrowed to float.
R = (float)vec.x;
G = (float)vec.y;
B = (float)vec.z;
A = (float)a;
}

public ColorVector4f(float r, float g, float b, float a)
{
R = r;
G = g;
B = b;
A = a;

if (A != 1.0f)
{
IwAssert.Fails();
}
}

/// <summary>
/// Scales the colour; alpha is coverage, not a colour, so it is kept and an opaque colour stays
/// opaque.
/// </summary>
public ColorVector4f Scale(float scale)
{
return new ColorVector4f(
R * scale,
G * scale,
B * scale,
A);
}

public float R;
public float G;
public float B;
public float A;

public float X
{
get => R;
set => R = value;
}

public float Y
{
get => G;
set => G = value;
}

public float Z
{
get => B;
set => B = value;
}

public float W
{
get => A;
set => A = value;
}

/// <summary>
/// This is exact float comparison, so values that differ only by rounding are unequal; GetHashCode
/// combines the same four fields to stay consistent with it.
/// </summary>
public bool Equals(ColorVector4f other) =>
R == other.R &&
G == other.G &&
B == other.B &&
A == other.A;

public override bool Equals(object? obj) =>
obj is ColorVector4f v && Equals(v);

public override int GetHashCode() =>
HashCode.Combine(R, G, B, A);

public override string ToString()
{
return $"({R}, {G}, {B} {A})";
}

public static bool operator ==(ColorVector4f left, ColorVector4f right) =>
left.Equals(right);

public static bool operator !=(ColorVector4f left, ColorVector4f right) =>
!left.Equals(right);
}
}
