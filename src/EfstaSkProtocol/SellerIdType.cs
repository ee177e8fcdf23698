/*
 * Seller identifier kinds, written and read as the JSON strings NONE, IC_DPH and DIC.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
  public enum SellerIdType
  {
    [EnumMember(Value = "NONE")]
    NONE,

    [EnumMember(Value = "IC_DPH")]
    IC_DPH,

    [EnumMember(Value = "DIC")]
    DIC
  }
}
