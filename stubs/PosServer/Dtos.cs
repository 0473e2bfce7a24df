/*
 * Stand-in only. The wire shapes of the POS server that the till declares inside its own (WPF)
 * assembly: activation, terminal status, stored-value holds and balances, time punches and audit
 * batches, written again here with the same JSON names so the stand-in POS server does not
 * reference the till. Also the shape of the stand-in's seed.json and its error body.
 */
using System.Text.Json;
using Belrorel.Pos.Contracts.Sync;

namespace Belrorel.Pos.Stubs.PosServer;

public sealed record ApiError(string Error, string? Detail = null, string? PlanId = null, long? AvailableMinor = null);

public sealed record TerminalActivationRequest(
    string DeviceId, string? Platform, string? DeviceName, string? AppVersion, string? OsVersion, string? OwnerPin);

public sealed record NamedRef(string Id, string Name);

public sealed record TerminalRef(string Id, string Name, int? Number);

public sealed record SubscriptionDto(string Status, DateTimeOffset? GraceEndsAt, string PlanId);

public sealed record ActivatedByDto(string BelrorelAccountId, string EmployeeId, string DisplayName);

public sealed record ActivationEmployeeDto(string Id, string DisplayName, string Role, bool IsActive, string PinHash, string PinSalt);

public sealed record TerminalActivationResponse(
    string TerminalCredential, NamedRef Merchant, NamedRef Location, TerminalRef Terminal,
    ActivatedByDto ActivatedBy, SubscriptionDto Subscription, IReadOnlyList<ActivationEmployeeDto> Employees);

public sealed record TerminalMeResponse(NamedRef Merchant, NamedRef Location, TerminalRef Terminal, SubscriptionDto Subscription);

public sealed record GiftCardHoldRequest(
    string MerchantId, string LocationId, string TerminalId, string EmployeeId, string Code, long AmountMinor, string Currency);

public sealed record StoreCreditHoldRequest(
    string MerchantId, string LocationId, string TerminalId, string EmployeeId, string CustomerId, long AmountMinor, string Currency);

public sealed record GiftCardBalance(string GiftCardId, string Last4, string Status, long BalanceMinor, long AvailableMinor, string Currency);

public sealed record TenderHold(
    string HoldId, string Kind, string? GiftCardId, string? Last4, string? CustomerId,
    long AmountMinor, long BalanceMinor, long AvailableAfterMinor, string Currency, DateTimeOffset ExpiresAt);

public sealed record StoreCreditBalance(string CustomerId, long BalanceMinor, long AvailableMinor, string Currency);

public sealed record TimePunchRequest(
    string Id, string MerchantId, string LocationId, string TerminalId, string EmployeeId, string Type,
    DateTimeOffset OccurredAt, string? Note);

public sealed record TimePunchStatus(string EmployeeId, string State, DateTimeOffset? Since, string? LastPunchType);

public sealed record AuditEventBatchRequest(string MerchantId, string LocationId, string TerminalId, IReadOnlyList<JsonElement> Events);

/// <summary>seed.json. Catalog rows are the contract snapshots without their UpdatedAt.</summary>
public sealed record SeedFile(
    string PlanId, StoreSnapshot Store, IReadOnlyList<SeedStaff> Staff,
    IReadOnlyList<CategorySnapshot> Categories, IReadOnlyList<TaxRateSnapshot> TaxRates, IReadOnlyList<TaxClassSnapshot> TaxClasses,
    IReadOnlyList<ProductSnapshot> Products, IReadOnlyList<ProductVariantSnapshot> Variants, IReadOnlyList<BarcodeSnapshot> Barcodes,
    Dictionary<string, int> Stock, QuickKeyLayoutSnapshot? QuickKeys, IReadOnlyList<SeedCustomer> Customers,
    IReadOnlyList<SeedGiftCard> GiftCards);

/// <summary>A staff member: WellKnownId names a field of WellKnownIds.</summary>
public sealed record SeedStaff(string WellKnownId, string DisplayName, string Role, string Pin, string? BelrorelAccountId);

public sealed record SeedCustomer(string Id, string? FirstName, string? LastName, string? Email, string? Phone, long StoreCreditMinor);

public sealed record SeedGiftCard(string Id, string Code, long BalanceMinor);
