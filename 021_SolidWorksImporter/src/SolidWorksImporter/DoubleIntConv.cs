/*
 * Reinterprets the eight bytes of a double as two 32-bit ints and back, by overlaying fields in
 * one explicit-layout struct, so Unpack followed by Pack returns the same bit pattern.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using VPGA.Graphics;
namespace SolidWorksImporter
{
    /// <summary>
    /// Convert double into two ints for packing through the SW API
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct DoubleIntConv
    {
        [FieldOffset(0)]
        private int m_Int1;
        [FieldOffset(sizeof(int))]
        private int m_Int2;
        /// <summary>
        /// Shares its bytes with both ints, so a write to either view changes the other.
        /// </summary>
        [FieldOffset(0)]
        private double m_Double;

        private DoubleIntConv(double dValue)
        {
            // Every field must be assigned, and the last write wins, so the ints are zeroed before
            // the double overwrites them.
            m_Int1 = 0;
            m_Int2 = 0;
            m_Double = dValue;
        }

        private DoubleIntConv(int iValue1, int iValue2)
        {
            // Zeroed first, because assigning it after the ints would erase them.
            m_Double = 0;
            m_Int1 = iValue1;
            m_Int2 = iValue2;
        }

        public static void Unpack(double dIn, out int iOut1, out int iOut2)
        {
            DoubleIntConv conv = new DoubleIntConv(dIn);
            iOut1 = conv.m_Int1;
            iOut2 = conv.m_Int2;
        }

        public static void Pack(int iIn1, int iIn2, out double dOut)
        {
            DoubleIntConv conv = new DoubleIntConv(iIn1, iIn2);
            dOut = conv.m_Double;
        }
    }
}
