// Stand-in for the NetJSON serializer (NetJSON.NetJSON), which is not to be had here: the message bus
// converter (MessageBusConverter) calls only UseEnumString, Serialize<T> and Deserialize<T>(string),
// and this class hands them on to System.Text.Json (property names as declared, enums as names when
// UseEnumString is set, unknown properties ignored).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.Json
{
    public static class NetJSON
    {
        private static bool _UseEnumString;
        private static JsonSerializerOptions Options = CreateOptions(false);

        /// <summary>
        /// Writes and reads enums by name instead of by number
        /// </summary>
        public static bool UseEnumString
        {
            get => _UseEnumString;
            set
            {
                // Options freeze after their first use, so a change builds new ones.
                if (value != _UseEnumString) Options = CreateOptions(value);
                _UseEnumString = value;
            }
        }

        private static JsonSerializerOptions CreateOptions(bool useEnumString)
        {
            var options = new JsonSerializerOptions();
            if (useEnumString) options.Converters.Add(new JsonStringEnumConverter());
            return options;
        }

        public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

        public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}
