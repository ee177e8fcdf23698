using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.Models
{
    /// <summary>
    /// The register state kept with a host operation, so a retry of the operation can tell whether
    /// the first attempt already went through.
    /// </summary>
    internal sealed class VerifierState
    {
        public decimal? TotalIncomeSum { get; set; }

        public static string SerializeState(VerifierState state) => JsonConvert.SerializeObject(state);

        public static VerifierState DeserializeState(string json) => JsonConvert.DeserializeObject<VerifierState>(json);
    }
}
