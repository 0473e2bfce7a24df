/*
 * The closed set of answers a till API call can give, and the two hold requests the sale screen
 * builds. A call either succeeds with its value, gets no answer at all (network failure, timeout or
 * a server error without a verdict), or is refused with the status, the error code of the
 * {"error","detail"} body and, for a short balance, what is still available.
 */
namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>Server's say about one till API call, reduced to a closed shape the callers match on.</summary>
public abstract record TillApiResult<T>
{
    /// <summary>Success status with a readable body.</summary>
    public sealed record Ok(T Value) : TillApiResult<T>;

    /// <summary>No verdict: the server could not be reached, timed out or failed (5xx).</summary>
    public sealed record NoAnswer() : TillApiResult<T>;

    /// <summary>The server refused the call; AvailableMinor is set with <c>insufficient_balance</c>.</summary>
    public sealed record Refused(int StatusCode, string? Error, long? AvailableMinor) : TillApiResult<T>;
}

/// <summary>Reserve <paramref name="AmountMinor"/> on the gift card with the printed <paramref name="Code"/>.</summary>
public sealed record GiftCardHoldRequest(
    string MerchantId,
    string LocationId,
    string TerminalId,
    string EmployeeId,
    string Code,
    long   AmountMinor,
    string Currency);

/// <summary>Reserve <paramref name="AmountMinor"/> of the customer's store credit.</summary>
public sealed record StoreCreditHoldRequest(
    string MerchantId,
    string LocationId,
    string TerminalId,
    string EmployeeId,
    string CustomerId,
    long   AmountMinor,
    string Currency);
