using System.Text.Json;

namespace JaldeZo.Services.Hardware;

/// <summary>Reading helpers for the JSON that <c>ConvertTo-Json</c> writes in the hardware scripts.</summary>
internal static class PowerShellJson
{
    public static JsonElement Child(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var child) ? child : default;

    /// <summary>ConvertTo-Json writes a single item as a bare value and several as an array.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Array => element.EnumerateArray(),
        JsonValueKind.Undefined or JsonValueKind.Null => [],
        _ => [element],
    };

    /// <summary>A string or number property as trimmed text; anything else is empty.</summary>
    public static string Text(JsonElement element, string name)
    {
        var value = Child(element, name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()!.Trim(),
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty,
        };
    }
}
