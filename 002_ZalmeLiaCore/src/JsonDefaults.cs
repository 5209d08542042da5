using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLia.Core;

/// <summary>
/// The serializer options of the local JSON files and logs: camelCase names like CoreJsonContext,
/// enums written by name, compact output (callers that want indentation copy and set it).
/// </summary>
public static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };
}
