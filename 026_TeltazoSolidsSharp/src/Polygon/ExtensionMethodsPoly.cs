/*
 * Adds keys and values from two parallel arrays to the dictionary in pairs, after asserting that
 * both arrays have the same size. A repeated key makes Dictionary.Add throw.
 */
using Teltazo.SolidsSharp.Core;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Polygon
{
    public static class ExtensionMethodsPoly
    {
        public static void AddPairs<T1,T2>(this Dictionary<T1,T2> dictionary, IwTArray<T1> keys, IwTArray<T2> values)
        {
            IwAssert.IsTrue(keys.Size == values.Size);
            for(int paramindex = 0; paramindex < keys.Size; paramindex++)
            {
                dictionary.Add(keys[paramindex], values[paramindex]);
            }
        }
    }
}
