/*
 * Wraps the payments service's HTTP endpoints to start a payment, read its status, look it up with
 * a recorded transaction id, and cancel it. Every call takes the "Belrorel.Pos.Sync" client from
 * the factory and uses relative paths, so that named client must carry a base address. Start and
 * cancel send the caller's IdempotencyKey in an Idempotency-Key header. A 404 on the read calls
 * becomes null, and on cancel it becomes an outcome. Other non-success statuses become
 * PaymentsApiException with the status code and the raw body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorel.Pos.Contracts.Payments;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Payments;

public sealed class PaymentsApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, the same defaults the
    /// ReadFromJsonAsync calls in the other methods use. Only LookupAsync needs these options,
    /// because it deserializes from a string.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _httpClientFactory;

    public PaymentsApiClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<PaymentStatusResponse> StartAsync(
        PaymentStartRequest request,
        IdempotencyKey idempotencyKey,
        CancellationToken cancellationToken)
    {
        HttpClient client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        using HttpRequestMessage message = new(HttpMethod.Post, "/api/v1/payments/start")
        {
            Content = JsonContent.Create(request),
        };
        // TryAddWithoutValidation skips header format checks, and its result is ignored.
        message.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey.ToString());

        using HttpResponseMessage response = await client.SendAsync(message, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Only StartAsync records Retry-After. Delta is null when the header gives an absolute
            // date instead of seconds.
            throw new PaymentsApiException((int)response.StatusCode, body, response.Headers.RetryAfter?.Delta);
        }

        PaymentStatusResponse? payload = await response.Content.ReadFromJsonAsync<PaymentStatusResponse>(cancellationToken);
        // A success body of JSON null deserializes to null and is turned into an exception, so
        // callers never receive a null status.
        return payload ?? throw new PaymentsApiException((int)response.StatusCode, "empty response body");
    }

    public async Task<PaymentStatusResponse?> GetStatusAsync(string paymentIntentId, CancellationToken cancellationToken)
    {
        HttpClient client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        using HttpResponseMessage response = await client.GetAsync($"/api/v1/payments/{paymentIntentId}", cancellationToken);
        // An unknown payment is reported as null rather than as an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new PaymentsApiException((int)response.StatusCode, body);
        }

        // This can still return null when a success body is JSON null.
        return await response.Content.ReadFromJsonAsync<PaymentStatusResponse>(cancellationToken);
    }

    public async Task<PaymentStatusLookup?> LookupAsync(string paymentIntentId, CancellationToken cancellationToken)
    {
        HttpClient client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        using HttpResponseMessage response = await client.GetAsync($"/api/v1/payments/{Uri.EscapeDataString(paymentIntentId)}", cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        // The body is read once, before the status check, so the same text serves both the error
        // message and the two parses below.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new PaymentsApiException((int)response.StatusCode, body);
        }

        string? recordedTransactionId = null;
        PaymentStatusResponse? status;
        try
        {
            status = JsonSerializer.Deserialize<PaymentStatusResponse>(body, JsonOptions);
            using JsonDocument document = JsonDocument.Parse(body);
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // NameEquals is an ordinal, case-sensitive comparison, so only these two spellings
                // match. A number or a null value yields null, and if the name appears twice, the
                // last one wins.
                if (property.NameEquals("recordedTransactionId") || property.NameEquals("RecordedTransactionId"))
                {
                    recordedTransactionId = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString()
                        : null;
                }
            }
        }
        catch (JsonException exception)
        {
            // A JsonException from either parse is rewrapped with the success status code of the
            // response.
            throw new PaymentsApiException((int)response.StatusCode, $"unreadable response: {exception.Message}");
        }

        // A blank or whitespace-only transaction id, such as "  ", is normalised to null.
        return status is null
            ? throw new PaymentsApiException((int)response.StatusCode, "empty response body")
            : new PaymentStatusLookup(status, string.IsNullOrWhiteSpace(recordedTransactionId) ? null : recordedTransactionId);
    }

    public async Task<PaymentCancelResult> CancelAsync(
        string paymentIntentId,
        IdempotencyKey idempotencyKey,
        CancellationToken cancellationToken)
    {
        HttpClient client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        using HttpRequestMessage message = new(HttpMethod.Post, $"/api/v1/payments/{Uri.EscapeDataString(paymentIntentId)}/cancel");
        message.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey.ToString());

        using HttpResponseMessage response = await client.SendAsync(message, cancellationToken);
        // A 404 returns NotFound without reading the body. Any 409 is mapped to AlreadySucceeded,
        // with its body parsed as the status. Any other success returns Cancelled. The outcome
        // comes from the status code, so an empty or unreadable body leaves the status null.
        switch (response.StatusCode)
        {
            case HttpStatusCode.NotFound:
                return new PaymentCancelResult(PaymentCancelOutcome.NotFound, null);
            case HttpStatusCode.Conflict:
                PaymentStatusResponse? conflicted = await ReadStatusOrNullAsync(response, cancellationToken);
                return new PaymentCancelResult(PaymentCancelOutcome.AlreadySucceeded, conflicted);
            default:
                if (!response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync(cancellationToken);
                    throw new PaymentsApiException((int)response.StatusCode, body);
                }

                PaymentStatusResponse? payload = await ReadStatusOrNullAsync(response, cancellationToken);
                return new PaymentCancelResult(PaymentCancelOutcome.Cancelled, payload);
        }
    }

    private static async Task<PaymentStatusResponse?> ReadStatusOrNullAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<PaymentStatusResponse>(cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Pairs the deserialized status with the transaction id taken from the raw JSON, which is null
/// when it is absent or blank.
/// </summary>
public sealed record PaymentStatusLookup(
    PaymentStatusResponse Status,
    string? RecordedTransactionId);

public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome, PaymentStatusResponse? Status);

/// <summary>
/// The message combines the status code and the body, for example "HTTP 422: {...}".
/// </summary>
public sealed class PaymentsApiException : Exception
{
    public PaymentsApiException(int statusCode, string body, TimeSpan? retryAfter = null)
        : base($"HTTP {statusCode}: {body}")
    {
        StatusCode = statusCode;
        Body = body;
        RetryAfter = retryAfter;
    }

    public int StatusCode { get; }

    public string Body { get; }

    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// This is true only for a 409 whose body contains the exact marker "request_in_progress".
    /// </summary>
    public bool IsRequestInProgress => StatusCode == 409 && Body.Contains("request_in_progress", StringComparison.Ordinal);

    /// <summary>
    /// A 422 is rejected. A 408, a 429, any 5xx, a 409 with "request_in_progress", or any 4xx whose
    /// body contains "idempotency_key_reused" all yield false.
    /// </summary>
    public bool IsRejected => StatusCode is >= 400 and < 500 &&
        StatusCode != 408 &&
        StatusCode != 429 &&
        !IsRequestInProgress &&
        !Body.Contains("idempotency_key_reused", StringComparison.Ordinal);
}
