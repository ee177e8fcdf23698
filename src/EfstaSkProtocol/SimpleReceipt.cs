using System.Collections.Generic;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  // Prodejní doklad (účtenka)
  internal sealed class SimpleReceipt : RequestBase
  {
    // Datum převzetí transakce v pokladně (formát: RRMMDDHHmmssmmm)
    [Newtonsoft.Json.JsonProperty("D", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string DateTime { get; set; }

    // Čislo transakce (příklad: zadáte je vy)
    [Newtonsoft.Json.JsonProperty("TN", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string TransactionNumber { get; set; }

    // Tichý dokument
    [Newtonsoft.Json.JsonProperty("Void", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool VoidTransaction { get; set; }

    // Datum převzetí původní transakce v pokladně (formát: RRMMDDHHmmssmmm)
    [Newtonsoft.Json.JsonProperty("RD", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string RefDateTime { get; set; }

    // Provozovna původní transakce
    [Newtonsoft.Json.JsonProperty("RTL", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string RefTransactionLocation { get; set; }

    // Pokladna původní transakce
    [Newtonsoft.Json.JsonProperty("RTT", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string RefTransactionTerminal { get; set; }

    // Číslo původní transakce
    [Newtonsoft.Json.JsonProperty("RTN", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string RefTransactionNumber { get; set; }

    // Číslo dokladu původní transakce (u vratky FR MZDR)
    [Newtonsoft.Json.JsonProperty("RFN", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string RefFiscalNumber { get; set; }

    // Typ dokumentu
    [Newtonsoft.Json.JsonProperty("DT", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string DocumentType { get; set; }

    // Číslo dokumentu
    [Newtonsoft.Json.JsonProperty("DN", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string DocumentNumber { get; set; }

    // Podepsaný nefiskální doklad (kompletní nefiskální doklad včetně unikátních kódů)
    [Newtonsoft.Json.JsonProperty("NFS", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string NonFiscalSigned { get; set; }

    // Nefiskální doklad
    [Newtonsoft.Json.JsonProperty("NF", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string NonFiscal { get; set; }

    // Transakčný bod
    [Newtonsoft.Json.JsonProperty("TP", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string TransactionPoint { get; set; }

    // Suma celkem
    [Newtonsoft.Json.JsonProperty("T", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string Total { get; set; }

    // Položky (pole)
    [Newtonsoft.Json.JsonProperty("PosA", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public List<PositionLine> Positions { get; set; }

    // Položky (počet)
    [Newtonsoft.Json.JsonProperty("PosC", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public int PositionsCount { get; set; }

    // Platby (pole)
    [Newtonsoft.Json.JsonProperty("PayA", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public List<Payment> Payments { get; set; }

    // Daně (pole)
    [Newtonsoft.Json.JsonProperty("TaxA", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public List<Tax> TaxArray { get; set; }

    // Důvod storna a/nebo platby
    [Newtonsoft.Json.JsonProperty("Rsn", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string Reason { get; set; }

    // Test/Export dokumentu (true/false)
    [Newtonsoft.Json.JsonProperty("Test", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool Test { get; set; }

    // Paragon Number for Slovak Republic
    [Newtonsoft.Json.JsonProperty("SK_ParagonNumber", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string ParagonNumber { get; set; }

    // Document Delivery (OT, OR, ...)
    [Newtonsoft.Json.JsonProperty("DD", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string DocumentDelivery { get; set; }

    // Zpáteční text/informace (hlavička)
    [Newtonsoft.Json.JsonProperty("Head")]
    public InfoText Header { get; set; }

    // Zpáteční text/informace (zápatí)
    [Newtonsoft.Json.JsonProperty("Foot")]
    public InfoText Footer { get; set; }
  }
}
