using System.Text.Json;

namespace BelviNex.Core.Logic;

/// <summary>JSON with web defaults (camelCase, case-insensitive reading), as stored in the database.</summary>
public static class JsonHelpers
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(this T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>An empty or missing text gives default(T).</summary>
    public static T? Deserialize<T>(this string? json) =>
        string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
}
