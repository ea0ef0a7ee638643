using System;
using System.Net.Http;
using System.Runtime.CompilerServices;

using Microsoft.Datasync.Client;

using Newtonsoft.Json;

using Galsanex.Storage.Model.Helpers;

#pragma warning disable CA2208
#pragma warning disable IDE0004
#pragma warning disable IDE1006

namespace Galsanex.Storage.Model.Entity
{
    /***** ENTITIES *****/
    /// <summary>
    /// Entity that represents settings in the datasync service.
    /// </summary>
    [DataTable("galsanex_setting")]
    internal record SettingEntity : GalsanexEntity
    {
        /* CONSTRUCTORS */
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="Key">The key of the setting.</param>
        /// <param name="SecondaryKey">If the setting is scoped, the thing that it is scoped to.</param>
        /// <param name="Value">The value of the setting.</param>
        /// <param name="OwnedById">The ID of the tag that owns this tag.</param>
        /// <param name="Type">The type ID of the setting.</param>
        [JsonConstructor]
        public SettingEntity(string Key, string SecondaryKey, object Value, string OwnedById, int? Type) : base(GalsanexDataType.Setting, OwnedById)
        {
            // OwnedById is handed to the base constructor together with GalsanexDataType.Setting,
            // so only the setting's own fields are assigned here.
            this.Key = Key;
            // A null SecondaryKey marks an unscoped setting, and CreateId then builds the ID from
            // the key alone. The private parameterless constructor relies on this by passing null.
            this.SecondaryKey = SecondaryKey;
            this.Value = Value;
            // In CreateId, type 1 with an owner appends "_" plus the owner ID. Any other non-null
            // type appends "_" plus the number. For key "a", secondary key "b" and type 2, the ID
            // is the normalized "a_b" followed by "_2". Type 1 with a null owner falls back to
            // "_1".
            this.Type = Type;
        }
        /// <summary>
        /// Parameterless constructor that fills in empty defaults.
        /// </summary>
        private SettingEntity() : this(string.Empty, null, string.Empty, string.Empty, null) { }



        /* METHODS */
        /// <summary>
        /// Creates an ID based on the Key, (SecondaryKey), Type and owner ID fields of the setting.
        /// </summary>
        internal static string CreateId(string key, string secondaryKey, int? type, string ownerId) => (secondaryKey != null ? JsonSerializeHelper.NormalizeId(key + "_" + secondaryKey, false, false) : JsonSerializeHelper.NormalizeId(key, false, false)) + (type != null && type == 1 && ownerId != null ? "_" + ownerId : type != null ? "_" + type : "");

        /// <summary>
        /// Deconstructs this setting into its constructor values.
        /// </summary>
        public void Deconstruct(out string Key, out string SecondaryKey, out object Value, out string OwnedById, out int? Type)
        {
            // The out order matches the constructor parameters, so a deconstructed setting can be
            // passed straight back into the constructor.
            Key = this.Key;
            SecondaryKey = this.SecondaryKey;
            Value = this.Value;
            OwnedById = this.OwnedById;
            Type = this.Type;
        }





        /* PROPERTIES */
        /// <summary>
        /// Getter and setter for the key of this setting.
        /// </summary>
        public string Key{ get; init; }
        /// <summary>
        /// Getter and setter for the secondary key of this setting.
        /// </summary>
        [JsonProperty("secondaryKey")]
        public string SecondaryKey{ get; init; }
        /// <summary>
        /// Getter and setter for the value of this Setting.
        /// </summary>
        [JsonProperty("value")]
        public object Value { get; init; }
        /// <summary>
        /// Getter and setter for the type of this Setting.
        /// </summary>
        public int? Type { get; init; }
    }
}
