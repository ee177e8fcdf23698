/*
 * Wraps Newtonsoft.Json serialization and deserialization, logging the JSON text when asked to and
 * logging any failure before rethrowing it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.EfstaSk.Helpers
{
    public static class JsonHelper
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string")]
        public static string SerializeToJson<T>(T contract, bool logJson = true)
        {
            string json;
            try
            {
                // Indented formatting keeps the logged and returned text multi-line.
                json = JsonConvert.SerializeObject(contract, Formatting.Indented);
            }
            catch (Exception exc)
            {
                Log.Error("Couldn't to serialize data.", exc);
                // A bare throw rethrows with the original stack trace intact.
                throw;
            }

            if (logJson)
            {
                Log.Info($"{nameof(JsonHelper)}.{nameof(SerializeToJson)}:{Environment.NewLine}{json}");
            }

            return json;
        }

        public static T DeserializeFromJson<T>(string json, bool logJson = true)
        {
            if (logJson)
            {
                Log.Info(
                    $"{nameof(JsonHelper)}.{nameof(DeserializeFromJson)}:{Environment.NewLine}{JToken.Parse(json).ToString(Formatting.Indented)}");
            }

            try
            {
                // Returns default(T) for input the serializer reads as null, such as the literal
                // "null".
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception exc)
            {
                Log.Error("Couldn't to deserialize data.", exc);
                throw;
            }
        }
    }
}
