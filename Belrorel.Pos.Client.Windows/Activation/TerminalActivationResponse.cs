/*
 * Immutable records carry the server's activation answer, and TerminalActivationResponse nests the
 * smaller ones for merchant, location, terminal, activator, subscription and staff.
 */
using System;
using System.Collections.Generic;

namespace Belrorel.Pos.Client.Windows.Activation;

public sealed record NamedRef(string Id, string Name);

public sealed record TerminalRef(string Id, string Name, int? Number);

/// <summary>
/// GraceEndsAt is nullable, so a subscription can come with no grace period.
/// </summary>
public sealed record SubscriptionDto(string Status, DateTimeOffset? GraceEndsAt, string PlanId);

public sealed record ActivatedByDto(string BelrorelAccountId, string EmployeeId, string DisplayName);

/// <summary>
/// Each employee carries a PIN hash together with its own salt.
/// </summary>
public sealed record ActivationEmployeeDto(string Id, string DisplayName, string Role, bool IsActive, string PinHash, string PinSalt);

public sealed record TerminalActivationResponse(
    string TerminalCredential,
    NamedRef Merchant,
    NamedRef Location,
    TerminalRef Terminal,
    ActivatedByDto ActivatedBy,
    SubscriptionDto Subscription,
    IReadOnlyList<ActivationEmployeeDto> Employees);
