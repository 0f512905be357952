using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

// One serializer configuration for every party that touches license JSON guarantees one byte layout: strict naming,
// no nulls, no unmapped members — the record shapes ARE the schema. Changes here alter signed bytes.

namespace VelriNor.Shared.Licensing;

/// <summary>
/// The single JSON contract for covered bytes and the signed payload.
/// </summary>
public static class LicenseJson
{
    // Changing the escaping policy alters every covered byte and every existing signature.
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        Encoder = JavaScriptEncoder.Default,
    };
}
