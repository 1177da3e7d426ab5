/*
 * EnumMember gives TriangleMesh the serialized text TRMESH when a serializer that honors the
 * attribute is used.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace TORLENIX.RevitConnector.Enums;

public enum GmType
{
    [EnumMember(Value = "TRMESH")]
    TriangleMesh
}
