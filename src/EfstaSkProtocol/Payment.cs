/*
 * Payment entry of a receipt, written with a type marker defaulting to Pay, with description and
 * amount dropped when null.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    public sealed class Payment
    {
        [JsonProperty("_")]
        public string TypeName { get; set; } = "Pay";
        [JsonProperty("Dsc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }
        [JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Amount { get; set; }
    }
}
