/*
 * Closure data read under JSON key Z of a TransactionCompletion. Totals and dates stay strings as
 * received, and per-tax aggregates arrive as a ZTax list under ZTaxA.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  // Informace o uzavření
  public sealed class ZInfo
  {
    // Období uzavírky
    [Newtonsoft.Json.JsonProperty("Per")]
    public string ClosurePeriod { get; set; }

    // Zet-report index
    [Newtonsoft.Json.JsonProperty("ZI")]
    public string ZReportIndex { get; set; }

    // Suma uzavírky
    [Newtonsoft.Json.JsonProperty("T")]
    public string Total { get; set; }

    // Datum poslední uzavírky
    [Newtonsoft.Json.JsonProperty("LastD")]
    public string LastClosureDateTime { get; set; }

    // Nejvyšší číslo transakce
    [Newtonsoft.Json.JsonProperty("LastSQ")]
    public int LastSequenceNumber { get; set; }

    // DPH uzavření, agregace 
    [JsonProperty("ZTaxA")]
    public List<ZTax> ZTaxArray { get; set; }
  }

  /// <summary>
  /// One aggregate entry of ZTaxArray, holding price and amount as unparsed strings from keys Pri
  /// and Amt.
  /// </summary>
  public sealed class ZTax {
    [JsonProperty("Pri")]
    public string Price { get; set; }

    [JsonProperty("Amt")]
    public string Amount { get; set; }
  }
}
