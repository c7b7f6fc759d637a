/*
 * Names five conditions for a branch end; Unknown comes first, so it is the enum's default value.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    public enum BranchEndCondition
    {
        Unknown,
        TJunction,
        IJunction,
        ValenceVertex,
        LaminaVertex,
    }
}
