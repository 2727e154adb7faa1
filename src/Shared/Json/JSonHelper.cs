using System.Text.Json;

namespace Galvaza.Shared.Json;

public static class JSonHelper
{
    /// <summary>Serializer options for single-line JSON.</summary>
    public static JsonSerializerOptions Compact { get; } = new() { WriteIndented = false };

    /// <summary>Serializer options for indented JSON.</summary>
    public static JsonSerializerOptions Settings { get; } = new() { WriteIndented = true };

    /// <summary>Serializes the value by its runtime type.</summary>
    public static string SaveAsJson(this object? value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options);
}
