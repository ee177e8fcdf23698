/*
 * One tax row of a receipt, holding group, rate, net, tax and gross amounts as strings; the type
 * marker is always written while null fields are dropped.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    public sealed class Tax
    {
        [JsonProperty("_")]
        public string TypeName { get; set; } = "Tax";

        [JsonProperty("TaxG", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TaxGroup { get; set; }

        [JsonProperty("Prc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Percent { get; set; }

        /// <summary>
        /// Net plus tax equals gross before formatting, since GetTaxArray derives net by
        /// subtraction.
        /// </summary>
        [JsonProperty("Net", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ExcludingTaxAmount { get; set; }

        [JsonProperty("TAmt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TaxAmount { get; set; }

        [JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string IncludingTaxAmount { get; set; }
    }
}
