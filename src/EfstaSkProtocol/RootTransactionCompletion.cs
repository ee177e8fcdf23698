/*
 * Wrapper whose single TraC property carries a TransactionCompletion in JSON.
 */
namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  internal sealed class RootTransactionCompletion
  {
    [Newtonsoft.Json.JsonProperty]
    public TransactionCompletion TraC { get; set; }
  }
}
