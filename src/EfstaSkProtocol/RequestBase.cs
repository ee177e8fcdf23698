/*
 * Base for requests that stamps each instance with the configured transaction location and
 * terminal when it is constructed.
 */
using Brarovo.Front.Api.EfstaSk.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    internal abstract class RequestBase
    {
        [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TransactionLocation { get; private set; }

        [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TransactionTerminal { get; private set; }

        [JsonProperty("Opr", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string OperatorId { get; set; }

        [JsonProperty("OprN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string OperatorName { get; set; }

        /// <summary>
        /// Read once here and kept behind private setters, so a request keeps the location and
        /// terminal current at its creation; operator fields start null and are omitted until set.
        /// </summary>
        protected RequestBase()
        {
            TransactionLocation = RestaurantHelpers.TransactionLocation;
            TransactionTerminal = RestaurantHelpers.TransactionTerminal;
        }
    }
}
