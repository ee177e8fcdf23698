using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  // Podpisující zpráva (fiskální daňový doklad v kódové podobě)
  public sealed class FiscalData
  {
    // Obsah podpisujícího řádku
    [Newtonsoft.Json.JsonProperty]
    public string Payload { get; set; }

    // Podpis pro ověeření obsahu podpisujícího řádku
    [Newtonsoft.Json.JsonProperty]
    public string Signature { get; set; }

    // Datum č čas převzetí transakce v pokladně
    [Newtonsoft.Json.JsonProperty("D")]
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Unlike the request's string DN, the response reads DN as an int; a non-numeric value fails
    /// deserialization.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("DN")]
    public int DocumentNumber { get; set; }

    /// <summary>
    /// Kept as a string, so any formatting such as leading zeros survives unchanged.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("FN")]
    public string FiscalNumber { get; set; }

    // Ověřovací kód fiskálního dokladu
    [Newtonsoft.Json.JsonProperty("OKP")]
    public string VerificationCode { get; set; }

    // Osobitná daň
    [Newtonsoft.Json.JsonProperty("Tag")]
    public List<FiscalTag> FiscalTag { get; set; }
  }

  // Osobitná daň
  public sealed class FiscalTag
  {
    // Název
    [Newtonsoft.Json.JsonProperty]
    public string Name { get; set; }

    // Hodnota
    [Newtonsoft.Json.JsonProperty]
    public string Value { get; set; }

    // Popisek
    [Newtonsoft.Json.JsonProperty]
    public string Label { get; set; }
  }
}
