/*
 * Result codes exchanged as the JSON strings OK, NO and BAD instead of integers.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
  public enum ResultCode
  {
    [EnumMember(Value = "OK")]
    OK,

    [EnumMember(Value = "NO")]
    NO,

    [EnumMember(Value = "BAD")]
    BAD
  }
}
