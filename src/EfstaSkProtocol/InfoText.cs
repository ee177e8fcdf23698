namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  // Zpáteční text/informace
  public sealed class InfoText
  {
    // Text
    [Newtonsoft.Json.JsonProperty("Txt")]
    public string Text { get; set; }
  }
}
