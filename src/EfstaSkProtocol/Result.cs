/*
 * Response from the fiscal service carrying its result code, error codes, a user message and
 * warnings.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    public sealed class Result
    {
        [JsonProperty("RC")]
        public ResultCode ResultCode { get; set; }

        [JsonProperty("ErrorCode")]
        public JToken ErrorCode { get; set; }

        /// <summary>
        /// Null stays null, an array is joined with a comma and space, so codes A and B become "A,
        /// B", and any other token is converted to one string.
        /// </summary>
        public string ErrorCodeStr
        {
            get
            {
                if (ErrorCode == null) return null;
                // The service sends either one code or a JSON array of codes.
                if (ErrorCode is JArray)
                {
                    return string.Join(", ", ErrorCode.ToObject<List<string>>());
                }
                else
                {
                    return ErrorCode.ToObject<string>();
                }
            }
        }

        [JsonProperty]
        public string UserMessage { get; set; }

        /// <summary>
        /// Filled from the warnings key of the response.
        /// </summary>
        [JsonProperty("Warning")]
        public List<string> DebugMessage { get; set; }
    }
}
