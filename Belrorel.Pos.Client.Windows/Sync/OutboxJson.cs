using System.Text.Json;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>
/// Single source of truth for outbox payload (de)serialization. Drainer and producers
/// must agree on options.
/// </summary>
public static class OutboxJson
{
    /// <summary>Serializes <paramref name="value"/> with the shared <see cref="Options"/>.</summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Deserializes <paramref name="json"/> with the shared <see cref="Options"/>.</summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    /// <summary>Shared options: web defaults.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
