/*
 * Declares an empty class with no members.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Sorting;


namespace Teltazo.SolidsSharp.Applications
{
    class IwCADTranslator
    {
    }
}
