using System.Text.Json.Serialization;

namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// <c>GET terminal/me</c> response. Subscription status is inside the response body, not
/// carried as an HTTP status.
/// </summary>
public sealed record TerminalMeResponse(NamedRef? Merchant, NamedRef? Location, TerminalRef? Terminal, SubscriptionDto? Subscription);

/// <summary>
/// Error body shape of every endpoint (<c>{ "error": ..., "detail"?: ..., "planId"?: ... }</c>).
/// </summary>
public sealed record ApiErrorBody(
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("planId")] string? PlanId);
