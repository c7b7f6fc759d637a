/*
 * Expression parser token kinds as single-bit long flags, with Units and Functions masks so a
 * token's class can be tested with one bitwise AND.
 */
#nullable enable
namespace Teltazo.ExpressionParser {
  using Teltazo.SolidsSharp.Core.Persistence;

  [PersistedEnum("psiw.expressionparser.token")]
  [System.Flags]
  public enum Token : long {
    /// <summary>
    /// Number is 0 and has no bit, so HasFlag(Number) is always true and a mask AND never finds it;
    /// compare for equality instead.
    /// </summary>
    Number = 0L,
    LeftParen = 1L,
    RightParen = (1L << 1),
    Plus = (1L << 2),
    Minus = (1L << 3),
    Divide = (1L << 4),
    Multiply = (1L << 5),
    Angstrom = (1L << 6),
    Centimeter = (1L << 7),
    Feet = (1L << 8),
    Inches = (1L << 9),
    Meter = (1L << 10),
    Uin = (1L << 11),
    Micron = (1L << 12),
    Mils = (1L << 13),
    Millimeter = (1L << 14),
    Nanometer = (1L << 15),
    End = (1L << 16),
    Error = (1L << 17),
    Unknown = (1L << 18),
    Sin = (1L << 19),
    Cos = (1L << 20),
    Tan = (1L << 21),
    Sec = (1L << 22),
    CoSec = (1L << 23),
    CoTan = (1L << 24),
    ArcSin = (1L << 25),
    ArcCos = (1L << 26),
    Atn = (1L << 27),
    ArcSec = (1L << 28),
    ArcCoTan = (1L << 29),
    Abs = (1L << 30),
    Exp = (1L << 31),
    Log = (1L << 32),
    Sqr = (1L << 33),
    Int = (1L << 34),
    Sgn = (1L << 35),
    Angle = (1L << 36),
    Percent = (1L << 37),
    /// <summary>
    /// Units groups the ten length units plus Angle and Percent; for example Meter &amp; Units is
    /// nonzero while Sin &amp; Units is zero.
    /// </summary>
    Units = Angstrom | Centimeter | Feet | Inches | Meter | Uin | Micron | Mils | Millimeter | Nanometer | Angle | Percent,
    /// <summary>
    /// Functions covers the seventeen contiguous function bits from Sin (bit 19) through Sgn (bit
    /// 35).
    /// </summary>
    Functions = Sin | Cos | Tan | Sec | CoSec | CoTan | ArcSin | ArcCos | Atn | ArcSec | ArcCoTan | Abs | Exp | Log | Sqr | Int | Sgn
  }
}
