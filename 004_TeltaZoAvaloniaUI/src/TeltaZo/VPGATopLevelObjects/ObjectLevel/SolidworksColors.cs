/*
 * Converts SolidWorks material property values into an IwColor for models, components and bodies,
 * and finds a running SolidWorks instance through COM. Each reader hands a lambda to Read, which
 * runs it and passes the result to FromMaterialProperties. A COMException adds a warning to the
 * caller's list and yields null. Malformed or out-of-range data also yields null, but without a
 * warning. TryGetRunningSolidWorks resolves the program ID to a class ID, then fetches the active
 * object registered under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel
{
   /// <summary>
   /// Reads the basic colour of SolidWorks entities from their material
   /// property values, without changing any document state.
   /// </summary>
   [System.Runtime.Versioning.SupportedOSPlatform("windows")]
   internal static class SolidworksColors
   {
      internal static IwColor? ReadModel(
         ModelDoc2 document, string configuration, List<string> warnings)
      {
         if (document == null) return null;
         // A null configuration passes option 1 with no names; otherwise it passes option 3 with a
         // one-element name array.
         return Read(
            () => document.Extension.GetMaterialPropertyValues(
               configuration == null ? 1 : 3,
               configuration == null ? null : new[] { configuration }),
            document.GetTitle(),
            warnings);
      }

      internal static IwColor? ReadComponent(Component2 component, List<string> warnings)
      {
         return Read(
            () => component.GetMaterialPropertyValues2(
               (int)swInConfigurationOpts_e.swThisConfiguration, null),
            component.Name2,
            warnings);
      }

      /// <summary>
      /// Reads a component's colour from its own model document in the
      /// component's referenced configuration. When no model document is
      /// loaded, the component's model material property values are read
      /// instead.
      /// </summary>
      internal static IwColor? ReadComponentModel(Component2 component, List<string> warnings)
      {
         // A null result from GetModelDoc2 also takes this fallback branch.
         if (component.GetModelDoc2() is not ModelDoc2 modelDocument)
         {
            return Read(
               () => component.GetModelMaterialPropertyValues(
                  component.ReferencedConfiguration),
               component.Name2,
               warnings);
         }

         return ReadModel(
            modelDocument, component.ReferencedConfiguration, warnings);
      }

      /// <summary>
      /// Reads a body's own colour from its material property values.
      /// </summary>
      internal static IwColor? ReadBody(Body2 body, List<string> warnings)
      {
         return Read(
            () => body.MaterialPropertyValues2,
            body.Name,
            warnings);
      }

      /// <summary>
      /// Wrapping the call in a lambda runs the COM call itself inside the try; other exception
      /// types reach the caller.
      /// </summary>
      private static IwColor? Read(
         Func<object> read, string name, List<string> warnings)
      {
         try
         {
            return FromMaterialProperties(read());
         }
         catch (COMException ex)
         {
            // warnings must be non-null; an HResult of -2147467259 prints as 80004005.
            warnings.Add(
               $"Could not read the basic color of '{name}' (0x{ex.HResult:X});" +
               " using the inherited/default color.");
            return null;
         }
      }

      internal static IwColor? FromMaterialProperties(object raw)
      {
         // Arrays longer than three are accepted, and their extra elements are ignored.
         if (raw is not Array values || values.Length < 3)
         {
            return null;
         }

         var channels = values.Cast<object>().Take(3).ToArray();
         // One NaN, infinite, out-of-range or non-double element, even a boxed int, rejects the
         // whole colour.
         if (channels.Any(value =>
               value is not double channel
               || !double.IsFinite(channel)
               || channel < 0.0 || channel > 1.0))
         {
            return null;
         }

         return new IwColor(
            255,
            Channel((double)channels[0]),
            Channel((double)channels[1]),
            Channel((double)channels[2]));
      }

      private static byte Channel(double value)
      {
         // For example, 0.5 scales to 127.5 and rounds to 128, and 1.0 gives exactly 255, so the
         // byte cast stays in range.
         return (byte)Math.Round(value * 255.0, MidpointRounding.AwayFromZero);
      }
   }

   [System.Runtime.Versioning.SupportedOSPlatform("windows")]
   internal static class NativeMethods
   {
      [DllImport("ole32.dll")]
      internal static extern int CLSIDFromProgIDEx(
         [MarshalAs(UnmanagedType.LPWStr)] string lpszProgID,
         out Guid lpclsid);

      [DllImport("oleaut32.dll")]
      internal static extern int GetActiveObject(
         ref Guid rclsid,
         nint pvReserved,
         [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

      /// <summary>
      /// Returns false for the three result codes checked below and throws for any other failing
      /// code.
      /// </summary>
      internal static bool TryGetRunningSolidWorks(out ISldWorks? application)
      {
         application = null;
         int resultCode = CLSIDFromProgIDEx("SldWorks.Application", out var classId);

         if (resultCode == unchecked((int)0x800401F3)
            || resultCode == unchecked((int)0x80040154))
         {
            return false;
         }

         Marshal.ThrowExceptionForHR(resultCode);

         resultCode = GetActiveObject(ref classId, nint.Zero, out object? instance);

         if (resultCode == unchecked((int)0x800401E3))
         {
            return false;
         }

         Marshal.ThrowExceptionForHR(resultCode);
         // If the object does not implement ISldWorks, this cast throws InvalidCastException.
         application = (ISldWorks)instance!;
         return true;
      }
   }
}
