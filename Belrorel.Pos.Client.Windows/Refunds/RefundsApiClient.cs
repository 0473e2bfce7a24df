/*
 * Posts one refund to the server and reduces every outcome to a RefundSubmitResult. SubmitAsync
 * sends the refund with its idempotency key as a header. On a non-success status it uses
 * ParseError to read an error code from the body, and whether a code was found decides between
 * Rejected and Unknown.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorel.Pos.Contracts.Sync;

namespace Belrorel.Pos.Client.Windows.Refunds;

/// <summary>POST /api/v1/refunds.</summary>
public sealed class RefundsApiClient(System.Net.Http.IHttpClientFactory httpClientFactory) : IRefundsApiClient
{
    public async Task<RefundSubmitResult> SubmitAsync(RefundSyncRequest request, CancellationToken cancellationToken)
    {
        var client = httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        using var message = new HttpRequestMessage(HttpMethod.Post, "/api/v1/refunds")
        {
            Content = JsonContent.Create(request)
        };
        // A resent refund carries the same key as the first attempt. TryAddWithoutValidation adds
        // the value without header-format checks.
        message.Headers.TryAddWithoutValidation("Idempotency-Key", request.IdempotencyKey);

        HttpResponseMessage response;
        // Network errors and timeouts become Unknown. If the caller's own token was cancelled, the
        // exception propagates instead.
        try
        {
            response = await client.SendAsync(message, cancellationToken);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            return new RefundSubmitResult.Unknown("Can't reach the server.");
        }
        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                var answer = await response.Content.ReadFromJsonAsync<RefundSyncResponse>(cancellationToken);

                // A body of JSON null deserializes to null, which counts as uncertain rather than
                // recorded.
                return answer is null
                    ? new RefundSubmitResult.Unknown("The server sent an empty answer.")
                    : new RefundSubmitResult.Recorded(answer);
            }
            // A response that carries an error code is the server answering, not failing.
            var (code, detail) = ParseError(await response.Content.ReadAsStringAsync(cancellationToken));
            var status = (int)response.StatusCode;
            // && binds tighter than ||. Thus a 503 with code "x" is Rejected, a 503 with no
            // parsable code is Unknown, and request_in_progress is Unknown at any status.
            if (code is null && (status >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
                || code == "request_in_progress")
            {
                return new RefundSubmitResult.Unknown($"The server didn't finish the refund (HTTP {status}).");
            }
            // With no detail, the message falls back to the status, e.g. "HTTP 400".
            return new RefundSubmitResult.Rejected(status, code, detail ?? $"HTTP {status}");
        }
    }

    /// <summary>
    /// Returns the body's string "error" and "detail" fields. A non-object root, non-string values
    /// or invalid JSON give nulls instead of throwing.
    /// </summary>
    internal static (string? Code, string? Detail) ParseError(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }
            var code = document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null;
            var detail = document.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() : null;
            return (code, detail);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }
}
