/*
 * Declares a native-marked struct whose static pointer-based Assign method has an empty body.
 */
using System.Runtime.CompilerServices;

namespace std
{
  [NativeCppClass]
  internal struct NativeValue
  {
    public static unsafe void Assign(NativeValue* destination, NativeValue* source)
    {
    }
  }
}
