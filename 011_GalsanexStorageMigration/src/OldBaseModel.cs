using SQLite;
using System;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Base data model for all data model objects.  Provides the "id" field.
    /// </summary>
    public record OldBaseModel : OldModel
    {
        /// <summary>
        /// Seconds since the Unix epoch, possibly fractional. LocalCreate and LocalUpdate scale by
        /// 1000 to milliseconds, so 1700000000.5 becomes 1700000000500. A null value yields the
        /// current time instead, which differs on each read.
        /// </summary>
        private double? _localCreated;
        private double? _localUpdated;
        private string _reservedName;

        /// <summary>
        /// The local created time
        /// </summary>
        public double? LocalCreated { get => _localCreated; set => _localCreated = value; }

        /// <summary>
        /// The local updated time
        /// </summary>
        public double? LocalUpdated { get => _localUpdated; set => _localUpdated = value; }

        /// <summary>
        /// If this is set, the record cannot be updated.
        /// </summary>
        public string ReservedName { get => _reservedName; set => _reservedName = value; }

        /// <summary>
        /// The date/time when the record was first created locally.
        /// </summary>
        public DateTimeOffset LocalCreate => LocalCreated != null ? DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64((double)(LocalCreated * 1000))) : DateTimeOffset.Now;

        /// <summary>
        /// The date/time when the record was last updated locally.
        /// </summary>
        public DateTimeOffset LocalUpdate => LocalUpdated != null ? DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64((double)(LocalUpdated * 1000))) : DateTimeOffset.Now;
    }
}
