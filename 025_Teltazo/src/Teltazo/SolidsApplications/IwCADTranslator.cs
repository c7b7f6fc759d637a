/*
 * Declares an internal IwCADTranslator class that has no members.
 */
using System.Collections.Concurrent;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    class IwCADTranslator
    {
    }
}
