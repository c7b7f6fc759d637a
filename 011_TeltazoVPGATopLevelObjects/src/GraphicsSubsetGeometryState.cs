/*
 * Tracks a subset's display name and when its geometry last changed: Observe rebuilds the name on
 * every call and moves the timestamp only when the fingerprint differs from the one last stored.
 */
namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Session state for a BrepObject topology subset. This is the lifetime unit
    /// for persisted origin tracking: Object, Object_2, and so on.
    /// </summary>
    public sealed class GraphicsSubsetGeometryState
    {
        internal GraphicsSubsetGeometryState(string slotKey, int partNumber)
        {
            SlotKey = slotKey;
            PartNumber = partNumber;
        }

        public string SlotKey { get; }

        public int PartNumber { get; }

        public string Name { get; private set; }

        public ulong GeometryFingerprint { get; private set; }

        public System.DateTime GeometryLastEditedUtc { get; private set; }

        internal bool HasGeometryFingerprint { get; private set; }

        internal void Observe(string namePrefix, ulong geometryFingerprint)
        {
            namePrefix = string.IsNullOrWhiteSpace(namePrefix) ? "Object" : namePrefix;
            // Blank prefixes become "Object"; part 1 keeps the bare prefix, while part 3 with
            // prefix "Hole" gives "Hole_3".
            Name = PartNumber > 1 ? namePrefix + "_" + PartNumber : namePrefix;

            // The first call always records, even if the fingerprint equals the default 0.
            if (HasGeometryFingerprint && GeometryFingerprint == geometryFingerprint)
                return;

            HasGeometryFingerprint = true;
            GeometryFingerprint = geometryFingerprint;
            long previous = GeometryLastEditedUtc.Ticks;
            long now = System.DateTime.UtcNow.Ticks;
            // The timestamp never goes backwards or repeats: if the clock is not past the previous
            // value, it advances by one tick instead.
            GeometryLastEditedUtc = new System.DateTime(now > previous ? now : previous + 1L,
                System.DateTimeKind.Utc);
        }
    }
}
