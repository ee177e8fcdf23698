namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  /// <summary>
  /// Completion answer for one receipt; ZInfo is filled only for closure documents, so expect it
  /// null otherwise.
  /// </summary>
  internal sealed class TransactionCompletion
  {
    // Sekvenčné číslo, protivrstva k BufferCount
    [Newtonsoft.Json.JsonProperty("SQ")]
    public int SequenceNumber { get; set; }

    /// <summary>
    /// No name given, so it binds to JSON property "Result" by the property name.
    /// </summary>
    [Newtonsoft.Json.JsonProperty]
    public Result Result { get; set; }

    // Vrácené hlavičkové a zápatové informácie
    [Newtonsoft.Json.JsonProperty("ESR")]
    public SimpleReceipt SimpleReceipt { get; set; }

    // Řádek datových informací o dokladu
    [Newtonsoft.Json.JsonProperty("Fis")]
    public FiscalData FiscalData { get; set; }

    // Informace o uzavření (pouze u dokladu typu "Z")
    [Newtonsoft.Json.JsonProperty("Z")]
    public ZInfo ZInfo { get; set; }
  }
}
