using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>Till-side calls to the server.</summary>
public interface ITillApi
{
    /// <summary>Gift-card balance check.</summary>
    Task<TillApiResult<GiftCardBalance>> LookupGiftCardAsync(string code, CancellationToken cancellationToken);

    /// <summary>Reserve an amount against a gift card.</summary>
    Task<TillApiResult<TenderHold>> HoldGiftCardAsync(GiftCardHoldRequest request, global::Belrorel.Pos.Primitives.Ids.IdempotencyKey key, CancellationToken cancellationToken);

    /// <summary>Store-credit balance for <paramref name="customerId"/>.</summary>
    Task<TillApiResult<StoreCreditBalance>> GetStoreCreditAsync(CustomerId customerId, CancellationToken cancellationToken);

    /// <summary>Reserve an amount against a customer's store credit.</summary>
    Task<TillApiResult<TenderHold>> HoldStoreCreditAsync(StoreCreditHoldRequest request, global::Belrorel.Pos.Primitives.Ids.IdempotencyKey key, CancellationToken cancellationToken);

    /// <summary>Release a hold by its server id.</summary>
    Task<TillApiResult<bool>> ReleaseHoldAsync(string holdId, CancellationToken cancellationToken);

    /// <summary>Clock-in vs clock-out + break for an employee.</summary>
    Task<TillApiResult<TimePunchStatus>> GetPunchStatusAsync(EmployeeId employeeId, CancellationToken cancellationToken);
}
