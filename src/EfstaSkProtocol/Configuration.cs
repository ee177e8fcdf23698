using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    /// <summary>
    /// Message describing company, store and terminal; its fields are serialized with the short
    /// keys the service expects.
    /// </summary>
    public sealed class Configuration
    {
        [JsonProperty("Cmp")]
        public Company Company { get; set; }

        [JsonProperty("Loc")]
        public Location Store { get; set; }

        [JsonProperty("Trm")]
        public Terminal Terminal { get; set; }
    }

    public sealed class Company
    {
        // max length: 255B
        // required
        [JsonProperty("Nam", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Name { get; set; }

        // max length: 255B
        // required
        [JsonProperty("Ctry", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Country { get; set; }

        // max length 255B
        // required
        [JsonProperty("TaxId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string TaxId { get; set; }

        // max length 5B
        // required
        [JsonProperty("FR_NAF", DefaultValueHandling = DefaultValueHandling.Include)]
        public string CodeNaf { get; set; }
    }

    // data for invoice header
    public sealed class Location
    {
        // max length 255B
        // required
        // example: Brarovo/Meat-310d99d1-7b65-44b2-823b-f0da07f23afc
        [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Include)]
        public string TransactionLocation { get; set; }

        // max length 255B
        // required
        [JsonProperty("Adr", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Address { get; set; }

        // max length 255B
        // required
        // sequence - last part `zipCode`
        [JsonProperty("Zip", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Postcode { get; set; }

        // max length 255B
        // value must be equals zipCode
        [JsonProperty("City", DefaultValueHandling = DefaultValueHandling.Include)]
        public string City { get; set; }
       
        // max length 14B
        // required
        [JsonProperty("FR_SIR", DefaultValueHandling = DefaultValueHandling.Include)]
        public string NumberSiret { get; set; } // unique identifier
    }

    public sealed class Terminal
    {
        // max length 255B
        // required
        // example: SERVER01-5c063b32-6f49-4120-8dde-fe2895d384ac
        [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Include)]
        public string TransactionTerminal { get; set; }

        // same format with standard app and plugin versions in field AppMinorVersionChanged... for example, `BrarovoOP9.3.538-EfstaSK0.5.291`
        [JsonProperty("SW", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SoftwareAndVersion { get; set; }
    }

    /// <summary>
    /// Reply to a Configuration message; RN_TT is kept under its wire name.
    /// </summary>
    public sealed class ConfigurationCompletion
    {
        [JsonProperty("RN_TT")]
        public bool RN_TT { get; set; }

        [JsonProperty]
        public Result Result { get; set; }
    }

    internal sealed class EfrState
    {
        public string Version { get; set; }
    }
}
