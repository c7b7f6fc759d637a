using System;
using System.Text;

namespace Teltazo.SolidsSharp.Sorting
{
    /// <summary>
    /// rest is passed by ref so the caller sees the length budget left after cropping.
    /// </summary>
    public interface IShowable : IFormattable
    {
        /// <summary>
        /// Append a descriptive string for the collection to a string builder, cropping if too long
        /// </summary>
        bool Show(StringBuilder stringbuilder, ref int rest, IFormatProvider formatProvider);
    }
}
