using System;
using System.Collections.Generic;
using System.Linq;

namespace Galsanex.Model
{
    /// <summary>
    /// One slot in the user's shortcuts: the record type id, whether it is pinned, and
    /// whether Quick-Capture is enabled for it.
    /// </summary>
    public sealed record ShortcutEntry(
        string RecordTypeId,
        bool Pinned = false,
        bool QuickCaptureEnabled = true);

    /// <summary>
    /// The user's ordered shortcut set. Holds at most <see cref="Capacity"/> entries; when the
    /// set is full, adding a new feature bumps the least-recently-experienced unpinned entry
    /// (pinned entries are never bumped). Recency comes from <see cref="Touch"/>/<see cref="Add"/>,
    /// while <see cref="Remove"/> drops the entry's recency as well.
    /// </summary>
    public sealed class Shortcuts
    {
        public const int Capacity = 3;

        // Slot order is the order shown; the recency list drives displacement.
        private readonly ShortcutEntry[] _slots = new ShortcutEntry[Capacity];
        private readonly List<string> _recency = new();   // least- → most-recently experienced

        /// <summary>The occupied slots, in display order.</summary>
        public IReadOnlyList<ShortcutEntry> Entries => _slots.Where(s => s != null).ToList();

        /// <summary>The ordered ids of the occupied slots.</summary>
        public IReadOnlyList<string> Ids => Entries.Select(e => e.RecordTypeId).ToList();

        /// <summary>
        /// Null is rejected here because IndexOf would match an empty slot for null and return its
        /// index.
        /// </summary>
        public bool Contains(string recordTypeId) => recordTypeId != null && IndexOf(recordTypeId) >= 0;

        /// <summary>
        /// An absent id reports unpinned.
        /// </summary>
        public bool IsPinned(string recordTypeId) => Find(recordTypeId)?.Pinned ?? false;

        /// <summary>
        /// An absent id reports Quick-Capture on, the same default a new entry gets.
        /// </summary>
        public bool IsQuickCaptureEnabled(string recordTypeId) =>
            Find(recordTypeId)?.QuickCaptureEnabled ?? true;

        /// <summary>
        /// Add to the first empty slot; when full, bump the least-recently-experienced unpinned
        /// entry; <c>false</c> when every entry is pinned. Re-adding an existing id just touches
        /// it (its state is kept). New entries get defaults: unpinned, QC on.
        /// </summary>
        public bool Add(string recordTypeId)
        {
            if (recordTypeId == null) throw new ArgumentNullException(nameof(recordTypeId));

            // An existing id keeps its slot, pin and Quick-Capture state; only its recency moves
            // to newest.
            if (Contains(recordTypeId)) { TouchRecency(recordTypeId); return true; }

            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i] == null)
                {
                    _slots[i] = new ShortcutEntry(recordTypeId);
                    TouchRecency(recordTypeId);
                    return true;
                }
            }

            // Scans oldest first, so the victim is the least recently touched unpinned id; every
            // recency id is occupied, since Remove and bumping drop it too.
            var victim = _recency.FirstOrDefault(id => !(Find(id)?.Pinned ?? false));
            // Reached only when all three slots hold pinned entries; the set is left unchanged.
            if (victim == null) return false;   // full and nothing bumpable

            // Victim comes from the recency list, which only holds occupied ids, so the index is
            // found.
            var slot = IndexOf(victim);
            _slots[slot] = new ShortcutEntry(recordTypeId);
            // The bumped id must leave recency, or a later scan could pick an id with no slot.
            _recency.Remove(victim);
            TouchRecency(recordTypeId);
            return true;
        }

        /// <summary>Record real experience: moves an existing entry to most-recently-experienced.</summary>
        public void Touch(string recordTypeId)
        {
            // Unknown ids are ignored, so recency never holds an id without a slot.
            if (Contains(recordTypeId)) TouchRecency(recordTypeId);
        }

        /// <summary>
        /// Remove an entry (freeing its slot and its recency). Returns <c>false</c> when absent.
        /// </summary>
        public bool Remove(string recordTypeId)
        {
            var i = IndexOf(recordTypeId);
            if (i < 0) return false;
            _slots[i] = null;
            _recency.Remove(recordTypeId);
            return true;
        }

        /// <summary>
        /// Unknown ids are ignored; recency is not changed.
        /// </summary>
        public void SetPinned(string recordTypeId, bool pinned) =>
            Mutate(recordTypeId, e => e with { Pinned = pinned });

        public void SetQuickCaptureEnabled(string recordTypeId, bool enabled) =>
            Mutate(recordTypeId, e => e with { QuickCaptureEnabled = enabled });

        /// <summary>
        /// Replace the whole set from an ordered sequence. Entries beyond <see cref="Capacity"/>
        /// are dropped, as are null entries and entries without an id; recency is seeded in the
        /// given order (treated as oldest → newest).
        /// </summary>
        public void SetAll(IEnumerable<ShortcutEntry> entries)
        {
            Array.Clear(_slots, 0, _slots.Length);
            _recency.Clear();
            if (entries == null) return;

            var slot = 0;
            foreach (var entry in entries)
            {
                // Only counted entries take slots; skipped nulls and empty ids do not use up
                // capacity.
                if (slot >= Capacity) break;                                   // sequence beyond capacity drops
                // Duplicate ids are not filtered, so the same id can fill two slots and appear
                // twice in recency.
                if (entry == null || string.IsNullOrEmpty(entry.RecordTypeId)) continue;
                _slots[slot] = entry;
                _recency.Add(entry.RecordTypeId);
                slot++;
            }
        }

        private ShortcutEntry Find(string recordTypeId)
        {
            var i = IndexOf(recordTypeId);
            return i >= 0 ? _slots[i] : null;
        }

        private int IndexOf(string recordTypeId)
        {
            for (var i = 0; i < Capacity; i++)
                if (_slots[i]?.RecordTypeId == recordTypeId) return i;
            return -1;
        }

        private void Mutate(string recordTypeId, Func<ShortcutEntry, ShortcutEntry> update)
        {
            var i = IndexOf(recordTypeId);
            if (i >= 0 && _slots[i] != null) _slots[i] = update(_slots[i]);
        }

        /// <summary>
        /// Remove then Add keeps each id at most once and puts it last, the newest position.
        /// </summary>
        private void TouchRecency(string recordTypeId)
        {
            _recency.Remove(recordTypeId);
            _recency.Add(recordTypeId);
        }
    }
}
