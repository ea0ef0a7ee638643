// Stand-in for Microsoft.Datasync.Client (not served here): the serializer settings the tree uses.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Datasync.Client.Serialization
{
    /// <summary>
    /// Contract resolver of the client: camel-case property names.
    /// </summary>
    public class DatasyncContractResolver : DefaultContractResolver
    {
        public DatasyncContractResolver()
        {
            NamingStrategy = new CamelCaseNamingStrategy();
        }
    }

    /// <summary>
    /// Writes dates as UTC ISO-8601 with milliseconds and reads them back.
    /// </summary>
    public class DatasyncIsoDateTimeConverter : IsoDateTimeConverter
    {
        public DatasyncIsoDateTimeConverter()
        {
            DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
            DateTimeStyles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            Culture = CultureInfo.InvariantCulture;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            value = value switch
            {
                DateTimeOffset dto => dto.ToUniversalTime(),
                DateTime dt => dt.ToUniversalTime(),
                _ => value
            };
            base.WriteJson(writer, value, serializer);
        }
    }

    /// <summary>
    /// The serializer settings of the client: camel case, nulls left out, ISO dates (read back as dates), non-public default
    /// constructors allowed.
    /// </summary>
    public class DatasyncSerializerSettings : JsonSerializerSettings
    {
        public DatasyncSerializerSettings()
        {
            ContractResolver = new DatasyncContractResolver();
            NullValueHandling = NullValueHandling.Ignore;
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor;
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            Converters.Add(new DatasyncIsoDateTimeConverter());
        }

        /// <summary>
        /// Whether the property names are written in camel case.
        /// </summary>
        public bool CamelCasePropertyNames
        {
            get => (ContractResolver as DefaultContractResolver)?.NamingStrategy is CamelCaseNamingStrategy;
            set
            {
                if (ContractResolver is DefaultContractResolver resolver)
                {
                    resolver.NamingStrategy = value ? resolver.NamingStrategy as CamelCaseNamingStrategy ?? new CamelCaseNamingStrategy() : new DefaultNamingStrategy();
                }
            }
        }
    }
}
