/*
 * Wraps one receipt as the whole transaction payload.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    internal sealed class Transaction
    {
        [JsonProperty("ESR")]
        public SimpleReceipt SimpleReceipt { get; set; }
    }
}
