/*
 * Calls the server's stored-value and time-clock endpoints for the till: gift-card lookup and hold,
 * store-credit balance and hold, hold release and punch status. Every call takes the
 * "Belrorel.Pos.Sync" client from the factory, so the credential handler and base address apply,
 * and reduces its outcome to a TillApiResult: a readable success body is Ok, a network failure,
 * timeout or 5xx/408 is NoAnswer, and any other status is Refused with the body's error code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

public sealed class TillApiClient : ITillApi
{
    private readonly IHttpClientFactory _httpClientFactory;

    public TillApiClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public Task<TillApiResult<GiftCardBalance>> LookupGiftCardAsync(string code, CancellationToken cancellationToken) =>
        SendAsync<GiftCardBalance>(HttpMethod.Get, $"/api/v1/gift-cards/{Uri.EscapeDataString(code)}", null, null, cancellationToken);

    public Task<TillApiResult<TenderHold>> HoldGiftCardAsync(GiftCardHoldRequest request, IdempotencyKey key, CancellationToken cancellationToken) =>
        SendAsync<TenderHold>(HttpMethod.Post, "/api/v1/gift-cards/holds", request, key, cancellationToken);

    public Task<TillApiResult<StoreCreditBalance>> GetStoreCreditAsync(CustomerId customerId, CancellationToken cancellationToken) =>
        SendAsync<StoreCreditBalance>(HttpMethod.Get, $"/api/v1/customers/{customerId}/store-credit", null, null, cancellationToken);

    public Task<TillApiResult<TenderHold>> HoldStoreCreditAsync(StoreCreditHoldRequest request, IdempotencyKey key, CancellationToken cancellationToken) =>
        SendAsync<TenderHold>(HttpMethod.Post, "/api/v1/store-credit/holds", request, key, cancellationToken);

    /// <summary>The release answers with no body the till needs, so any success is true.</summary>
    public Task<TillApiResult<bool>> ReleaseHoldAsync(string holdId, CancellationToken cancellationToken) =>
        SendAsync<bool>(HttpMethod.Post, $"/api/v1/holds/{Uri.EscapeDataString(holdId)}/release", null, null, cancellationToken,
            (_, _) => Task.FromResult(true));

    public Task<TillApiResult<TimePunchStatus>> GetPunchStatusAsync(EmployeeId employeeId, CancellationToken cancellationToken) =>
        SendAsync<TimePunchStatus>(HttpMethod.Get, $"/api/v1/time-punches/status?employeeId={employeeId}", null, null, cancellationToken);

    /// <summary>
    /// Sends one call. Only the caller's own cancellation escapes; every other failure becomes a
    /// result.
    /// </summary>
    private async Task<TillApiResult<T>> SendAsync<T>(
        HttpMethod method, string path, object? body, IdempotencyKey? key, CancellationToken cancellationToken,
        Func<HttpContent, CancellationToken, Task<T?>>? read = null)
    {
        var client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        using var message = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            message.Content = JsonContent.Create(body, body.GetType());
        }
        if (key is { } idempotencyKey)
        {
            message.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey.ToString());
        }

        try
        {
            using var response = await client.SendAsync(message, cancellationToken);
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                // A JSON null body is no answer either.
                var value = read is null
                    ? await response.Content.ReadFromJsonAsync<T>(cancellationToken)
                    : await read(response.Content, cancellationToken);
                return value is null ? new TillApiResult<T>.NoAnswer() : new TillApiResult<T>.Ok(value);
            }
            if (status >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
            {
                return new TillApiResult<T>.NoAnswer();
            }

            var (error, available) = ParseRefusal(await response.Content.ReadAsStringAsync(cancellationToken));
            return new TillApiResult<T>.Refused(status, error, available);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException)
                                   && !cancellationToken.IsCancellationRequested)
        {
            return new TillApiResult<T>.NoAnswer();
        }
    }

    /// <summary>
    /// The body's string "error" and numeric "availableMinor"; anything unreadable gives nulls.
    /// </summary>
    private static (string? Error, long? AvailableMinor) ParseRefusal(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }
            var error = document.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
            long? available = document.RootElement.TryGetProperty("availableMinor", out var a)
                              && a.ValueKind == JsonValueKind.Number && a.TryGetInt64(out var minor)
                ? minor : null;
            return (error, available);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }
}
