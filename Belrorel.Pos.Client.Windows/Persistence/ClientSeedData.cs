/*
 * Fills an empty database with a demo merchant, one location, one terminal and two staff members.
 * All of them use ids from WellKnownIds and are linked to each other by those ids. The only guard
 * is whether any merchant row exists. The whole set is then added and written by one
 * SaveChangesAsync, which EF runs in a single transaction, so a failed save leaves no partial seed
 * behind.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Identity;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Persistence;

/// <summary>
/// Demo data for the offline-first Windows client: one merchant, one location, one terminal,
/// and the owner and cashier staff members.
/// </summary>
public static class ClientSeedData
{
    /// <summary>Demo owner PIN — not a real secret.</summary>
    public const string OwnerPin = "1234";
    /// <summary>Demo cashier PIN — not a real secret.</summary>
    public const string CashierPin = "5678";

    /// <summary>Seeds the database once; does nothing if a merchant already exists.</summary>
    public static async Task EnsureSeededAsync(ClientDbContext context, CancellationToken cancellationToken = default)
    {
        // The check looks at merchants only. A database that has a merchant but no employees is
        // left untouched, and no staff are added to it.
        if (await context.Merchants.AnyAsync(cancellationToken))
        {
            return;
        }

        // One timestamp is shared by every row, so all seeded created, updated and activated
        // stamps are identical.
        var now = DateTimeOffset.UtcNow;
        var merchantId = WellKnownIds.DemoMerchant;
        var locationId = WellKnownIds.DemoLocation;
        var terminalId = WellKnownIds.DemoWindowsTerminal;
        var ownerId = WellKnownIds.DemoOwner;
        var cashierId = WellKnownIds.DemoCashier;

        var merchant = new Merchant
        {
            Id = merchantId,
            Name = "Demo Cafe",
            DefaultCurrency = Currency.Usd,
            CreatedAt = now,
            UpdatedAt = now,
        };

        var location = new Location
        {
            Id = locationId,
            MerchantId = merchantId,
            Name = "Main Store",
            CountryCode = "US",
            CreatedAt = now,
            UpdatedAt = now,
        };

        // DeviceId is the current machine name, so it differs from one PC to another, while the
        // terminal's id stays the WellKnownIds value.
        var terminal = new Terminal
        {
            Id = terminalId,
            MerchantId = merchantId,
            LocationId = locationId,
            Name = "Front Counter",
            DeviceId = Environment.MachineName,
            Platform = "Windows",
            ActivatedAt = now,
            UpdatedAt = now,
            StripeReaderId = null,
        };

        // PinHasher.Hash returns a hash and salt pair, and only that pair is stored on the
        // employee. The PIN text itself is never written to the row. Each employee's pair comes
        // from a separate Hash call.
        var (ownerPinHash, ownerPinSalt) = PinHasher.Hash(OwnerPin);
        var owner = new Employee
        {
            Id = ownerId,
            MerchantId = merchantId,
            DisplayName = "Demo Owner",
            Role = EmployeeRole.Owner,
            PinHash = ownerPinHash,
            PinSalt = ownerPinSalt,
            CreatedAt = now,
            UpdatedAt = now,
        };

        var (cashierPinHash, cashierPinSalt) = PinHasher.Hash(CashierPin);
        var cashier = new Employee
        {
            Id = cashierId,
            MerchantId = merchantId,
            DisplayName = "Demo Cashier",
            Role = EmployeeRole.Cashier,
            PinHash = cashierPinHash,
            PinSalt = cashierPinSalt,
            CreatedAt = now,
            UpdatedAt = now,
        };

        // The rows refer to each other through id fields rather than navigations. All five are
        // committed together by the single save below.
        context.Merchants.Add(merchant);
        context.Locations.Add(location);
        context.Terminals.Add(terminal);
        context.Employees.Add(owner);
        context.Employees.Add(cashier);
        await context.SaveChangesAsync(cancellationToken);
    }
}
