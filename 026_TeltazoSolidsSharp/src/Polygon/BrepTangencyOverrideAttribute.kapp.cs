using System;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class BrepTangencyOverrideAttribute
    {
        /// <summary>
        /// The attribute id the constructors give (FindAttribute/RemoveAttribute key).
        /// </summary>
        public const int BrepTangencyOverrideAttributeID = 329;
    }
}
