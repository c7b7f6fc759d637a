/*
 * Reinterprets the eight bytes of a double as two ints and back by overlaying the fields at shared
 * offsets, so Pack and Unpack copy bits rather than convert numeric values.
 */
using System.Runtime.InteropServices;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel
{
   [StructLayout(LayoutKind.Explicit)]
   public struct DoubleIntConv
   {
      [FieldOffset(0)]
      private int m_Int1;
      [FieldOffset(4)]
      private int m_Int2;
      [FieldOffset(0)]
      private double m_Double;

      private DoubleIntConv(double dValue)
      {
         m_Int1 = 0;
         m_Int2 = 0;
         // The struct constructor must assign every field to compile; the double is written last
         // so its bytes replace the zeroed ints.
         m_Double = dValue;
      }

      private DoubleIntConv(int iValue1, int iValue2)
      {
         // The double is zeroed first so the ints written after it keep their values; the reverse
         // order would erase them.
         m_Double = 0;
         m_Int1 = iValue1;
         m_Int2 = iValue2;
      }

      public static void Unpack(double dIn, out int iOut1, out int iOut2)
      {
         DoubleIntConv data = new DoubleIntConv(dIn);
         iOut1 = data.m_Int1;
         iOut2 = data.m_Int2;
      }

      public static void Pack(int iIn1, int iIn2, out double dOut)
      {
         DoubleIntConv data = new DoubleIntConv(iIn1, iIn2);
         dOut = data.m_Double;
      }
   }
}
