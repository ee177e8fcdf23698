/*
 * Position line kinds, serialized through StringEnumConverter as their EnumMember strings Pos, Mod
 * and Lin.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
  [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
  public enum PositionType
  {
    [EnumMember(Value = "Pos")]
    Pos,

    [EnumMember(Value = "Mod")]
    Mod,

    [EnumMember(Value = "Lin")]
    Lin
  }
}
