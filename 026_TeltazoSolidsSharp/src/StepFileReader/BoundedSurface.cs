/*
 * Provides a bounded-surface base whose reference resolution does nothing and whose display text
 * shows only the id and name.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    internal class BoundedSurface : Surface
    {
        internal BoundedSurface(long id, string entityType) : base(id, entityType)
        {
        }

        internal override string ToDisplayString()
        {
            return $"'{Id}' BOUNDED_SURFACE '{Name}'";
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
        }
    }
}
