/*
 * Pairs an enum value, stored as a plain object, with a description string; neither changes after
 * construction.
 */
using System;

namespace Teltazo.SolidsSharp.Brep
{
    public class EnumMapper
    {
        public EnumMapper(object enumValue, string enumDescription)
        {
            Enum = enumValue;
            Description = enumDescription;
        }
        /// <summary>
        /// Typed as object, so callers must cast back to the concrete enum type.
        /// </summary>
        public object Enum { get; private set; }
        public string Description { get; private set; }
    }
}
