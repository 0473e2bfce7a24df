/*
 * Handles DateTimeOffset for System.Text.Json: values read pass through Microseconds.Truncate, and
 * values written go out in the writer's standard ISO 8601 form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrorel.Pos.Infrastructure.Conversions;

/// <summary>
/// Reads DateTimeOffset values truncated to microsecond precision so that
/// timestamps serialize identically on server and client.
/// </summary>
public sealed class MicrosecondDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// GetDateTimeOffset throws if the token is not a string in a format it accepts, so truncation
    /// runs only after a successful parse.
    /// </summary>
    public override DateTimeOffset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
        => Microseconds.Truncate(reader.GetDateTimeOffset());

    /// <summary>
    /// Nothing is truncated here: sub-microsecond ticks are written out and are dropped only when
    /// the value is read back.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        DateTimeOffset value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}
