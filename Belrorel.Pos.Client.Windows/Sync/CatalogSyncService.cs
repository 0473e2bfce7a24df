/*
 * Pulls the merchant's catalogue into the local database, in the background and on demand. With no
 * CatalogSyncCursor row it takes the full snapshot; otherwise it pages the delta from the cursor
 * while the server says there is more. Each page's changes are applied, and saved together with the
 * moved cursor and the catalog.syncedAt setting, so a page is taken whole or not at all. A change's
 * Type names its CatalogEntityType; the matching snapshot upserts the row, and a change without one
 * deletes it (rows that past sales point at are deactivated instead). Tax changes reload
 * LocalTaxRates; afterwards the full stock list replaces the local stock mirror. RunOnceAsync and
 * the background loop share one lock, so two pulls never overlap.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorel.Pos.Client.Windows.Activation;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Common;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Sync;
using Belrorel.Pos.Domain.Tax;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

/// <summary>Catalog pull (snapshot, delta pages, stock levels), a singleton and hosted service.</summary>
public sealed class CatalogSyncService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    // How often an unactivated till looks again, so a fresh activation gets its catalogue soon.
    private static readonly TimeSpan ActivationPoll = TimeSpan.FromSeconds(5);

    private const int PageSize = 500;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICatalogApiClient _api;
    private readonly TerminalSession _terminal;
    private readonly LocalTaxRates _taxRates;
    private readonly ILogger<CatalogSyncService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CatalogSyncService(
        IServiceScopeFactory scopeFactory,
        ICatalogApiClient api,
        TerminalSession terminal,
        LocalTaxRates taxRates,
        ILogger<CatalogSyncService> logger)
    {
        _scopeFactory = scopeFactory;
        _api = api;
        _terminal = terminal;
        _taxRates = taxRates;
        _logger = logger;
    }

    /// <summary>Raised on the pulling thread; marshalling onto the UI thread is the observer's job.</summary>
    public event EventHandler<CatalogSyncProgress>? ProgressChanged;

    public CatalogSyncProgress LastProgress { get; private set; } = new(CatalogSyncPhase.Idle, 0, string.Empty);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_terminal.IsActivated)
            {
                try
                {
                    await RunOnceAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Already reported as Failed; the next pass tries again.
                    _logger.LogWarning(ex, "Catalog sync failed");
                }
            }

            try
            {
                await Task.Delay(_terminal.IsActivated ? Interval : ActivationPoll, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// One full pull. Does nothing while the terminal is not activated. A failure is reported as
    /// <see cref="CatalogSyncPhase.Failed"/> and rethrown; the pages saved before it stay.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        var applied = 0;
        try
        {
            if (_terminal.MerchantId is not { } merchantId)
            {
                return;
            }

            await using var scope = _scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<ClientDbContext>();
            // Quick-key layouts are per location: only this till's is kept.
            var locationId = _terminal.TerminalId is { } terminalId
                ? (await db.Terminals.AsNoTracking().FirstOrDefaultAsync(t => t.Id == terminalId, cancellationToken))?.LocationId
                : null;

            var cursor = await db.CatalogSyncCursors.FirstOrDefaultAsync(c => c.MerchantId == merchantId, cancellationToken);
            Report(cursor is null ? CatalogSyncPhase.Snapshotting : CatalogSyncPhase.FetchingDelta, 0, string.Empty);
            var page = cursor is null
                ? await _api.GetSnapshotAsync(merchantId, cancellationToken)
                : await _api.GetDeltaAsync(merchantId, cursor.Sequence.ToString(CultureInfo.InvariantCulture), PageSize, cancellationToken);

            while (true)
            {
                // One transaction per page. Foreign keys are checked at commit, so a page may name a
                // category or tax class before the change that brings it.
                await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
                await db.Database.ExecuteSqlRawAsync("PRAGMA defer_foreign_keys = ON", cancellationToken);
                var (changed, taxChanged) = await ApplyPageAsync(db, merchantId, locationId, page.Changes, cancellationToken);
                var now = DateTimeOffset.UtcNow;
                var sequence = long.Parse(page.Cursor, CultureInfo.InvariantCulture);
                if (cursor is null)
                {
                    cursor = new CatalogSyncCursor { MerchantId = merchantId, Sequence = sequence, UpdatedAt = now };
                    db.CatalogSyncCursors.Add(cursor);
                }
                else
                {
                    cursor.Sequence = sequence;
                    cursor.UpdatedAt = now;
                }
                await TillSetting.SetTimeAsync(db, TillSetting.CatalogSyncedAt, now, cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);

                if (taxChanged)
                {
                    await _taxRates.ReloadAsync(db, cancellationToken);
                }
                applied += changed;
                if (changed > 0)
                {
                    Report(CatalogSyncPhase.Applied, applied, $"{applied} catalog changes applied.");
                }
                if (!page.HasMore)
                {
                    break;
                }

                Report(CatalogSyncPhase.FetchingDelta, applied, string.Empty);
                page = await _api.GetDeltaAsync(merchantId, page.Cursor, PageSize, cancellationToken);
            }

            // Only a full list may replace the mirror: it drops every row the list leaves out.
            if (await _api.GetStockLevelsAsync(cancellationToken) is { } levels)
            {
                var stockChanged = await LocalStock.ReplaceAsync(db, levels, DateTimeOffset.UtcNow, cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
                if (stockChanged > 0)
                {
                    applied += stockChanged;
                    Report(CatalogSyncPhase.Applied, applied, $"{stockChanged} stock levels updated.");
                }
            }

            Report(CatalogSyncPhase.Idle, applied, string.Empty);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Report(CatalogSyncPhase.Failed, applied, $"Catalog sync failed: {ex.Message}");
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Report(CatalogSyncPhase phase, int appliedCount, string message)
    {
        LastProgress = new CatalogSyncProgress(phase, appliedCount, message);
        ProgressChanged?.Invoke(this, LastProgress);
    }

    /// <summary>
    /// Stages one page's changes in the context. Returns how many were applied and whether any
    /// touched tax rates or classes. A change of an unknown type, or whose id does not parse, is
    /// skipped.
    /// </summary>
    private static async Task<(int Applied, bool TaxChanged)> ApplyPageAsync(
        ClientDbContext db, MerchantId merchantId, LocationId? locationId,
        IReadOnlyList<CatalogChange> changes, CancellationToken cancellationToken)
    {
        var applied = 0;
        var taxChanged = false;
        foreach (var change in changes)
        {
            if (!Enum.TryParse<CatalogEntityType>(change.Type, true, out var type))
            {
                continue;
            }

            var done = type switch
            {
                CatalogEntityType.Product => await ApplyProductAsync(db, merchantId, change, cancellationToken),
                CatalogEntityType.ProductVariant => await ApplyVariantAsync(db, change, cancellationToken),
                CatalogEntityType.ProductBarcode => await ApplyBarcodeAsync(db, change, cancellationToken),
                CatalogEntityType.Category => await ApplyCategoryAsync(db, merchantId, change, cancellationToken),
                CatalogEntityType.TaxRate => await ApplyTaxRateAsync(db, merchantId, change, cancellationToken),
                CatalogEntityType.TaxClass => await ApplyTaxClassAsync(db, merchantId, change, cancellationToken),
                CatalogEntityType.Employee => await ApplyEmployeeAsync(db, merchantId, change, cancellationToken),
                CatalogEntityType.Customer => await ApplyCustomerAsync(db, merchantId, change, cancellationToken),
                CatalogEntityType.StoreSettings => await ApplyStoreAsync(db, change.Store, cancellationToken),
                CatalogEntityType.QuickKeys => await ApplyQuickKeysAsync(db, locationId, change.QuickKeys, cancellationToken),
                _ => false,
            };
            if (done)
            {
                applied++;
                taxChanged |= type is CatalogEntityType.TaxRate or CatalogEntityType.TaxClass;
            }
        }
        return (applied, taxChanged);
    }

    /// <summary>A product and its open-price rule; a deleted product is deactivated.</summary>
    private static async Task<bool> ApplyProductAsync(ClientDbContext db, MerchantId merchantId, CatalogChange change, CancellationToken ct)
    {
        if (!ProductId.TryParse(change.EntityId, out var id))
        {
            return false;
        }
        var product = await db.Products.FindAsync([id], ct);
        if (change.Product is not { } s)
        {
            if (product is not null)
            {
                product.IsActive = false;
            }
            return product is not null;
        }

        if (product is null)
        {
            product = new Product
            {
                Id = id, MerchantId = merchantId, Name = s.Name, Sku = s.Sku,
                BasePrice = Money.FromMinor(s.BasePriceMinor, Currency.FromIso(s.Currency)),
                Type = ProductType.Physical, CreatedAt = s.UpdatedAt,
            };
            db.Products.Add(product);
        }
        product.Name = s.Name;
        product.Description = s.Description;
        product.Sku = s.Sku;
        product.BasePrice = Money.FromMinor(s.BasePriceMinor, Currency.FromIso(s.Currency));
        product.Type = Enum.TryParse<ProductType>(s.Type, true, out var productType) ? productType : ProductType.Physical;
        product.TrackInventory = s.TrackInventory;
        product.IsActive = s.IsActive;
        product.TaxClassId = TaxClassId.TryParse(s.TaxClassId!, out var taxClassId) ? taxClassId : null;
        product.CategoryId = CategoryId.TryParse(s.CategoryId!, out var categoryId) ? categoryId : null;
        product.UpdatedAt = s.UpdatedAt;

        var openPrice = await db.OpenPriceProducts.FindAsync([id], ct);
        if (s.IsOpenPrice)
        {
            if (openPrice is null)
            {
                openPrice = new OpenPriceProduct { ProductId = id };
                db.OpenPriceProducts.Add(openPrice);
            }
            openPrice.MinMinor = s.OpenPriceMinMinor;
            openPrice.MaxMinor = s.OpenPriceMaxMinor;
        }
        else if (openPrice is not null)
        {
            db.OpenPriceProducts.Remove(openPrice);
        }
        return true;
    }

    /// <summary>A deleted variant is deactivated: past sale lines point at it.</summary>
    private static async Task<bool> ApplyVariantAsync(ClientDbContext db, CatalogChange change, CancellationToken ct)
    {
        if (!ProductVariantId.TryParse(change.EntityId, out var id))
        {
            return false;
        }
        var variant = await db.ProductVariants.FindAsync([id], ct);
        if (change.Variant is not { } s)
        {
            if (variant is not null)
            {
                variant.IsActive = false;
            }
            return variant is not null;
        }
        if (!ProductId.TryParse(s.ProductId, out var productId))
        {
            return false;
        }

        if (variant is null)
        {
            variant = new ProductVariant { Id = id, ProductId = productId, Sku = s.Sku, CreatedAt = s.UpdatedAt };
            db.ProductVariants.Add(variant);
        }
        variant.Sku = s.Sku;
        variant.PriceOverride = s.PriceOverrideMinor is { } price ? Money.FromMinor(price, Currency.FromIso(s.Currency)) : null;
        variant.OptionValuesJson = s.OptionValuesJson;
        variant.IsActive = s.IsActive;
        variant.Position = s.Position;
        variant.UpdatedAt = s.UpdatedAt;
        return true;
    }

    private static async Task<bool> ApplyBarcodeAsync(ClientDbContext db, CatalogChange change, CancellationToken ct)
    {
        if (!ProductBarcodeId.TryParse(change.EntityId, out var id))
        {
            return false;
        }
        var barcode = await db.Set<ProductBarcode>().FindAsync([id], ct);
        if (change.Barcode is not { } s)
        {
            if (barcode is not null)
            {
                db.Remove(barcode);
            }
            return barcode is not null;
        }
        if (!ProductVariantId.TryParse(s.VariantId, out var variantId))
        {
            return false;
        }

        var symbology = Enum.TryParse<BarcodeSymbology>(s.Symbology, true, out var parsed) ? parsed : BarcodeSymbology.Unknown;
        if (barcode is null || barcode.VariantId != variantId)
        {
            // VariantId is fixed once created, so a barcode moved to another variant is replaced.
            if (barcode is not null)
            {
                db.Remove(barcode);
                await db.SaveChangesAsync(ct);
            }
            barcode = new ProductBarcode { Id = id, VariantId = variantId, Barcode = s.Barcode, Symbology = symbology, CreatedAt = change.OccurredAt };
            db.Add(barcode);
        }
        barcode.Barcode = s.Barcode;
        barcode.Symbology = symbology;
        barcode.IsPrimary = s.IsPrimary;
        return true;
    }

    /// <summary>A deleted category is deactivated: products may still name it.</summary>
    private static async Task<bool> ApplyCategoryAsync(ClientDbContext db, MerchantId merchantId, CatalogChange change, CancellationToken ct)
    {
        if (!CategoryId.TryParse(change.EntityId, out var id))
        {
            return false;
        }
        var category = await db.Set<Category>().FindAsync([id], ct);
        if (change.Category is not { } s)
        {
            if (category is not null)
            {
                category.IsActive = false;
            }
            return category is not null;
        }

        if (category is null)
        {
            category = new Category { Id = id, MerchantId = merchantId, Name = s.Name, CreatedAt = s.UpdatedAt };
            db.Add(category);
        }
        category.Name = s.Name;
        category.ParentCategoryId = CategoryId.TryParse(s.ParentId!, out var parentId) ? parentId : null;
        category.Position = s.Position;
        category.ColorHex = s.ColorHex;
        category.IsActive = s.IsActive;
        category.UpdatedAt = s.UpdatedAt;
        return true;
    }

    /// <summary>A deleted rate is removed, and with it its place in every class.</summary>
    private static async Task<bool> ApplyTaxRateAsync(ClientDbContext db, MerchantId merchantId, CatalogChange change, CancellationToken ct)
    {
        if (!TaxRateId.TryParse(change.EntityId, out var id))
        {
            return false;
        }
        var rate = await db.Set<TaxRate>().FindAsync([id], ct);
        if (change.TaxRate is not { } s)
        {
            if (rate is not null)
            {
                db.RemoveRange(await db.Set<TaxClassRate>().Where(l => l.TaxRateId == id).ToListAsync(ct));
                db.Remove(rate);
            }
            return rate is not null;
        }

        if (rate is null)
        {
            rate = new TaxRate { Id = id, MerchantId = merchantId, Name = s.Name, RateBasisPoints = s.RateBasisPoints, Jurisdiction = s.Jurisdiction, CreatedAt = s.UpdatedAt };
            db.Add(rate);
        }
        rate.Name = s.Name;
        rate.RateBasisPoints = s.RateBasisPoints;
        rate.Jurisdiction = s.Jurisdiction;
        rate.IsCompound = s.IsCompound;
        rate.EffectiveFrom = s.EffectiveFrom;
        rate.EffectiveUntil = s.EffectiveUntil;
        rate.UpdatedAt = s.UpdatedAt;
        return true;
    }

    /// <summary>A class and its rates, in the order listed; a deleted class is removed.</summary>
    private static async Task<bool> ApplyTaxClassAsync(ClientDbContext db, MerchantId merchantId, CatalogChange change, CancellationToken ct)
    {
        if (!TaxClassId.TryParse(change.EntityId, out var id))
        {
            return false;
        }
        var taxClass = await db.Set<TaxClass>().FindAsync([id], ct);
        // Positions are fixed once created, so the class's links are always rebuilt; the removal is
        // saved first so the new links can take the same keys.
        db.RemoveRange(await db.Set<TaxClassRate>().Where(l => l.TaxClassId == id).ToListAsync(ct));
        await db.SaveChangesAsync(ct);
        if (change.TaxClass is not { } s)
        {
            if (taxClass is not null)
            {
                db.Remove(taxClass);
            }
            return taxClass is not null;
        }

        if (taxClass is null)
        {
            taxClass = new TaxClass { Id = id, MerchantId = merchantId, Name = s.Name, CreatedAt = s.UpdatedAt };
            db.Add(taxClass);
        }
        taxClass.Name = s.Name;
        taxClass.IsDefault = s.IsDefault;
        taxClass.UpdatedAt = s.UpdatedAt;
        var position = 0;
        foreach (var rateId in s.RateIds)
        {
            if (TaxRateId.TryParse(rateId, out var parsed))
            {
                db.Add(new TaxClassRate { TaxClassId = id, TaxRateId = parsed, Position = position++ });
            }
        }
        return true;
    }

    /// <summary>Staff with the PIN hash the till checks offline; a deleted one is deactivated.</summary>
    private static async Task<bool> ApplyEmployeeAsync(ClientDbContext db, MerchantId merchantId, CatalogChange change, CancellationToken ct)
    {
        if (!EmployeeId.TryParse(change.EntityId, out var id))
        {
            return false;
        }
        var employee = await db.Employees.FindAsync([id], ct);
        if (change.Employee is not { } s)
        {
            if (employee is not null)
            {
                employee.IsActive = false;
            }
            return employee is not null;
        }

        // An unknown role falls back to the least-privileged selling role.
        var role = Enum.TryParse<EmployeeRole>(s.Role, true, out var parsedRole) ? parsedRole : EmployeeRole.Cashier;
        if (employee is null)
        {
            employee = new Employee { Id = id, MerchantId = merchantId, DisplayName = s.DisplayName, Role = role, PinHash = s.PinHash, PinSalt = s.PinSalt, CreatedAt = s.UpdatedAt };
            db.Employees.Add(employee);
        }
        employee.DisplayName = s.DisplayName;
        employee.Role = role;
        employee.IsActive = s.IsActive;
        employee.PinHash = s.PinHash;
        employee.PinSalt = s.PinSalt;
        employee.RefundLimitMinorUnits = s.RefundLimitMinorUnits;
        employee.UpdatedAt = s.UpdatedAt;
        return true;
    }

    /// <summary>A deleted customer stays: past sales and the outbox still name it.</summary>
    private static async Task<bool> ApplyCustomerAsync(ClientDbContext db, MerchantId merchantId, CatalogChange change, CancellationToken ct)
    {
        if (change.Customer is not { } s || !CustomerId.TryParse(change.EntityId, out var id))
        {
            return false;
        }
        var customer = await db.Customers.FindAsync([id], ct);
        if (customer is null)
        {
            customer = new Customer { Id = id, MerchantId = merchantId, DisplayName = s.DisplayName, CreatedAt = s.UpdatedAt };
            db.Customers.Add(customer);
        }
        customer.DisplayName = s.DisplayName;
        customer.FirstName = s.FirstName;
        customer.LastName = s.LastName;
        customer.Email = s.Email;
        customer.Phone = s.Phone;
        customer.CompanyName = s.CompanyName;
        customer.IsTaxExempt = s.IsTaxExempt;
        customer.Notes = s.Notes;
        customer.UpdatedAt = s.UpdatedAt;
        return true;
    }

    /// <summary>
    /// The store settings land on the merchant and location rows activation wrote; a till that
    /// holds neither row ignores them.
    /// </summary>
    private static async Task<bool> ApplyStoreAsync(ClientDbContext db, StoreSnapshot? s, CancellationToken ct)
    {
        if (s is null || !MerchantId.TryParse(s.MerchantId, out var merchantId) || !LocationId.TryParse(s.LocationId, out var locationId))
        {
            return false;
        }
        var merchant = await db.Merchants.FindAsync([merchantId], ct);
        var location = await db.Locations.FindAsync([locationId], ct);
        if (merchant is not null)
        {
            merchant.Name = s.MerchantName;
            merchant.DefaultCurrency = Currency.FromIso(s.Currency);
            merchant.UpdatedAt = s.UpdatedAt;
        }
        if (location is not null)
        {
            location.Name = s.LocationName;
            location.Phone = s.Phone;
            location.Email = s.Email;
            location.AddressLine1 = s.AddressLine1;
            location.AddressLine2 = s.AddressLine2;
            location.City = s.City;
            location.Region = s.Region;
            location.PostalCode = s.PostalCode;
            location.CountryCode = s.CountryCode;
            location.TimeZone = s.TimeZone;
            location.UpdatedAt = s.UpdatedAt;
        }
        return merchant is not null || location is not null;
    }

    /// <summary>Only this till's location's layout is kept, as the quickkeys.layout setting.</summary>
    private static async Task<bool> ApplyQuickKeysAsync(ClientDbContext db, LocationId? locationId, QuickKeyLayoutSnapshot? layout, CancellationToken ct)
    {
        if (layout is null || layout.LocationId != locationId?.ToString())
        {
            return false;
        }
        await TillSetting.SetAsync(db, TillSetting.QuickKeyLayout, QuickKeys.Serialize(layout), ct);
        return true;
    }
}
