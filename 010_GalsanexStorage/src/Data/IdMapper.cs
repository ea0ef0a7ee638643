/*
 * Keeps a one-way map from source IDs to target IDs and builds IDs of at most 32 characters. MapId
 * accepts a repeated identical mapping but throws on a conflicting one; TryGetId reports a miss,
 * while GetId throws.
 */
using System;
using System.Collections.Generic;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Data
{
    public class IdMapper
    {
        private readonly Dictionary<string, string> _idMap = new Dictionary<string, string>();

        /// <summary>
        /// If ensureUnique is false, an ID already matching ValidIdRegex is kept as is; otherwise
        /// NormalizeId produces one, and a null result falls back to GalsanexId.New().
        /// </summary>
        public static string GetDataSyncCompliantId(string? sourceId, bool ensureUnique, bool underscoreCase = false)
        {
            string? proposedId = null;
            if (!ensureUnique)
            {
                proposedId = JsonSerializeHelper.ValidIdRegex.IsMatch(sourceId ?? "") ? sourceId : JsonSerializeHelper.NormalizeId(sourceId, false, underscoreCase);
            }
            else
            {
                proposedId = JsonSerializeHelper.NormalizeId(sourceId, true, underscoreCase) ?? GalsanexId.New();
            }
            if (proposedId == null)
            {
                proposedId = GalsanexId.New();
            }
            else if (proposedId.Length > 32)
            {
                // IDs must have no more than 32 characters. To guard against duplicate
                // IDs, we keep the first character plus the end of the ID, which should
                // usually be unique.
                string firstCharacter = proposedId[0].ToString();
                // Example: a 40-character ID keeps index 0 plus indices 9 to 39, giving 32
                // characters.
                string endOfId = proposedId[^31..]; // Equivalent to proposedId.Substring(proposedId.Length - 31, 31);
                proposedId = firstCharacter + endOfId;
            }
            // Lowercasing and trimming trailing underscores come after truncation, so the result
            // can be shorter than 32 characters.
            return proposedId.ToLowerInvariant().TrimEnd('_');
        }

        public void MapId(string sourceId, string targetId)
        {
            if (_idMap.TryGetValue(sourceId, out string existingTargetId) && existingTargetId != targetId)
            {
                throw new InvalidOperationException($"Source ID {sourceId} is already mapped to {existingTargetId} and cannot be mapped to {targetId}");
            }

            _idMap[sourceId] = targetId;
        }

        public bool TryGetId(string sourceId, out string? mappedId)
        {
            return _idMap.TryGetValue(sourceId, out mappedId);
        }

        public string GetId(string sourceId)
        {
            // The dictionary indexer throws KeyNotFoundException for an unmapped source ID.
            return _idMap[sourceId];
        }
    }
}
