/*
 * Declares a COM interop view of Excel's workbook collection that lets managed code close all
 * workbooks or open one by file name. Calls are sent to Excel through the dispatch IDs on each
 * method. The Guid and TypeIdentifier attributes let this local copy count as the same type as the
 * interface in the full interop assembly.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System.Runtime.InteropServices;
    using System;
    using System.Runtime.CompilerServices;
    using System.Reflection;
    using System.Runtime.InteropServices.ComTypes;
    using Microsoft.Win32;

    /// <summary>
    /// The Guid has to equal Excel's interface ID, or casts of Excel's collection object to this
    /// interface will fail.
    /// </summary>
    [ComImport, DefaultMember("_Default"), Guid("000208DB-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface Workbooks : System.Collections.IEnumerable
    {
        /// <summary>
        /// LCIDConversion(0) makes the runtime pass a locale ID as the only unmanaged argument,
        /// since Close has no managed parameters.
        /// </summary>
        [DispId(0x115), MethodImpl(MethodImplOptions.InternalCall), LCIDConversion(0)]
        void Close();

        /// <summary>
        /// Each optional object is passed as a VARIANT. When a caller leaves one out, C# passes
        /// Type.Missing, so Excel uses its own default. LCIDConversion(15) puts the locale ID after
        /// the fifteen managed arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), LCIDConversion(15), DispId(0x783)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Microsoft.Office.Interop.Excel.Workbook Open([In, MarshalAs(UnmanagedType.BStr)] string Filename, [In, MarshalAs(UnmanagedType.Struct), Optional] object UpdateLinks, [In, MarshalAs(UnmanagedType.Struct), Optional] object ReadOnly, [In, MarshalAs(UnmanagedType.Struct), Optional] object Format, [In, MarshalAs(UnmanagedType.Struct), Optional] object Password, [In, MarshalAs(UnmanagedType.Struct), Optional] object WriteResPassword, [In, MarshalAs(UnmanagedType.Struct), Optional] object IgnoreReadOnlyRecommended, [In, MarshalAs(UnmanagedType.Struct), Optional] object Origin, [In, MarshalAs(UnmanagedType.Struct), Optional] object Delimiter, [In, MarshalAs(UnmanagedType.Struct), Optional] object Editable, [In, MarshalAs(UnmanagedType.Struct), Optional] object Notify, [In, MarshalAs(UnmanagedType.Struct), Optional] object Converter, [In, MarshalAs(UnmanagedType.Struct), Optional] object AddToMru, [In, MarshalAs(UnmanagedType.Struct), Optional] object Local, [In, MarshalAs(UnmanagedType.Struct), Optional] object CorruptLoad);
    }
}
