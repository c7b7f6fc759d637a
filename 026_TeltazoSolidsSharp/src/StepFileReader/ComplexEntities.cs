using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a BREP_WITH_VOIDS entity
    /// </summary>
    internal class BrepWithVoids : ManifoldSolidBrep
    {
        /// <summary>
        /// List of void shells (holes in the solid)
        /// </summary>
        internal List<OrientedClosedShell> Voids { get; set; } = new List<OrientedClosedShell>();

        /// <summary>
        /// Raw void shell ids kept until resolution; never null after SetVoidReferences.
        /// </summary>
        private List<long> _voidRefs = new List<long>();

        /// <summary>
        /// Reuses the ManifoldSolidBrep constructor and then overrides the type name it set.
        /// </summary>
        internal BrepWithVoids(long id) : base(id)
        {
            EntityType = "BREP_WITH_VOIDS";
        }

        /// <summary>
        /// The outer shell id goes through the base SetReferences; a null void list becomes empty
        /// so resolution can iterate it.
        /// </summary>
        internal void SetVoidReferences(int outerRef, List<long> voidRefs)
        {
            SetReferences(outerRef);
            _voidRefs = voidRefs ?? new List<long>();
        }

        /// <summary>
        /// Base resolution runs first so the outer shell is set even if no voids resolve. Clearing
        /// Voids makes repeated calls rebuild the list instead of appending duplicates.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Resolve base class references (outer shell)
            base.ResolveReferences(entityMap);

            // Resolve void references
            Voids.Clear();
            foreach (var voidRef in _voidRefs)
            {
                // Ids that are missing or point to something other than an OrientedClosedShell are
                // skipped, so Voids.Count can be lower than the number of ids given.
                if (entityMap.TryGetValue(voidRef, out var entity) && entity is OrientedClosedShell voidShell)
                {
                    Voids.Add(voidShell);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' BREP_WITH_VOIDS '{Name}' with {Voids.Count} voids";
        }
    }

    /// <summary>
    /// Represents an ORIENTED_CLOSED_SHELL entity
    /// </summary>
    internal class OrientedClosedShell : Shell
    {
        /// <summary>
        /// In a TBRep context, ClosedShellElement has no value.
        /// </summary>
        internal Shell? ClosedShellElement { get; set; }

        /// <summary>
        /// Whether the normal directions are oriented to the exterior of the shell
        /// </summary>
        internal bool Orientation { get; set; } = true;

        // List of explicit face references (used for EXPLICITLY_ORIENTED_CLOSED_SHELL)
        private List<long> _explicitFaceIds = new List<long>();

        // Reference to another closed shell element (used for ORIENTED_CLOSED_SHELL)
        private int _closedShellElementId = -1;

        /// <summary>
        /// The same class also carries face ids used for the explicitly oriented form; the type
        /// name stays ORIENTED_CLOSED_SHELL either way.
        /// </summary>
        internal OrientedClosedShell(long id) : base(id, "ORIENTED_CLOSED_SHELL")
        {
        }

        /// <summary>
        /// A non-empty face list takes precedence during resolution, and the shell element id is
        /// then ignored.
        /// </summary>
        internal void SetReferences(List<long> explicitFaceIds, int closedShellElementId, bool orientation)
        {
            _explicitFaceIds = explicitFaceIds ?? new List<long>();
            _closedShellElementId = closedShellElementId;
            Orientation = orientation;
        }

        /// <summary>
        /// The two sources are exclusive: explicit faces win whenever any were given, even if none
        /// of them resolve, and in that case CfsFaces ends up empty.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // First, resolve explicit faces if any
            if (_explicitFaceIds.Count > 0)
            {
                CfsFaces.Clear();
                foreach (var faceId in _explicitFaceIds)
                {
                    // Entries that are not Face instances are dropped silently.
                    if (entityMap.TryGetValue(faceId, out var entity) && entity is Face face)
                    {
                        CfsFaces.Add(face);
                    }
                }
            }
            else
            {
                // Resolve reference to another closed shell element
                if (_closedShellElementId != -1 && entityMap.TryGetValue(_closedShellElementId, out var entity) && entity is Shell shell)
                {
                    // Faces are copied into a new list, so later changes to the referenced shell's
                    // list do not reach this one, although the Face objects themselves are shared.
                    // If the reference does not resolve, CfsFaces keeps whatever it held before.
                    ClosedShellElement = shell;
                    // Copy faces from referenced shell
                    CfsFaces = new List<Face>(shell.CfsFaces);
                }
            }
        }

        internal override string ToDisplayString()
        {
            // This counts faces from either source; Orientation only affects the label, not the
            // face order.
            var faceCount = CfsFaces.Count;
            return $"#'{Id}' ORIENTED_CLOSED_SHELL '{Name}' ({(Orientation ? "positive" : "negative")}) with {faceCount} faces";
        }
    }
}
