/*
 * Maps the point-of-sale domain and the server-only till, payment and identity records to
 * PostgreSQL through Entity Framework Core. Model building applies every configuration class in
 * this assembly, then AmbiguousRelationshipConfig, and last a pass that resets the delete rule of
 * every non-ownership foreign key to Cascade or Restrict from one table of pairs. Conventions
 * convert every DateTimeOffset to UTC. Both SaveChanges overrides cut added or modified
 * DateTimeOffset values to whole microseconds before the base save, so every write path follows
 * the same time rules.
 */
using System.Linq.Expressions;
using Belrorel.Pos.Domain.Audit;
using Belrorel.Pos.Domain.Books;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.GiftCards;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Inventory;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Domain.Tax;
using Belrorel.Pos.Domain.Sync;
using Belrorel.Pos.Infrastructure.Configurations;
using Belrorel.Pos.Infrastructure.Conversions;
using Belrorel.Pos.Infrastructure.ServerIdentity;
using Belrorel.Pos.Infrastructure.ServerPayments;
using Belrorel.Pos.Infrastructure.ServerTill;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Belrorel.Pos.Infrastructure;

/// <summary>
/// Each DbSet property is expression-bodied and returns Set&lt;T&gt;() on every access, so the
/// properties hold no state of their own.
/// </summary>
public class PosDbContext : DbContext
{
    /// <summary>
    /// Options come from the caller, such as PosDbContextDesignTimeFactory, so the provider and
    /// connection string are never chosen inside the context.
    /// </summary>
    public PosDbContext(DbContextOptions<PosDbContext> options) : base(options) { }

    public DbSet<Merchant> Merchants => Set<Merchant>();
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<TerminalCredential> TerminalCredentials => Set<TerminalCredential>();

    // Server-only: the merchant's plan link (not tenant-synced).
    public DbSet<MerchantSubscription> MerchantSubscriptions => Set<MerchantSubscription>();

    // Server-only: the durable record that an erased Belrorel account's data
    // was handled; kept after the account itself is erased.
    public DbSet<BelrorelAccountDeletionNotice> BelrorelAccountDeletionNotices =>
        Set<BelrorelAccountDeletionNotice>();

    // Server-only use records: one row per card PaymentIntent id, shared
    // across all merchants so a unique constraint can prove a PaymentIntent
    // was never applied to two transactions. Never synced down to tills.
    public DbSet<CardPaymentIntentUse> CardPaymentIntentUses => Set<CardPaymentIntentUse>();

    // Server-only Stripe Connect account per merchant (not tenant-synced).
    public DbSet<MerchantStripeAccount> MerchantStripeAccounts => Set<MerchantStripeAccount>();

    // Server-only till data: quick keys, held tenders, store credit
    // balances and time punches.
    public DbSet<QuickKeyPage> QuickKeyPages => Set<QuickKeyPage>();
    public DbSet<QuickKey> QuickKeys => Set<QuickKey>();
    public DbSet<TenderHold> TenderHolds => Set<TenderHold>();
    public DbSet<StoreCreditAccount> StoreCreditAccounts => Set<StoreCreditAccount>();
    public DbSet<TimePunch> TimePunches => Set<TimePunch>();

    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();
    public DbSet<ModifierGroup> ModifierGroups => Set<ModifierGroup>();
    public DbSet<Modifier> Modifiers => Set<Modifier>();
    public DbSet<BundleComponent> BundleComponents => Set<BundleComponent>();

    public DbSet<Transaction> Transactions => Set<Transaction>();
    public DbSet<TransactionLineItem> TransactionLineItems => Set<TransactionLineItem>();
    public DbSet<TransactionLineModifier> TransactionLineModifiers => Set<TransactionLineModifier>();
    public DbSet<TransactionLineDiscount> TransactionLineDiscounts => Set<TransactionLineDiscount>();
    public DbSet<TransactionLineTax> TransactionLineTaxes => Set<TransactionLineTax>();
    public DbSet<TransactionDiscount> TransactionDiscounts => Set<TransactionDiscount>();
    public DbSet<TransactionTax> TransactionTaxes => Set<TransactionTax>();
    public DbSet<TransactionPayment> TransactionPayments => Set<TransactionPayment>();
    public DbSet<TransactionAdjustment> TransactionAdjustments => Set<TransactionAdjustment>();

    public DbSet<Refund> Refunds => Set<Refund>();
    public DbSet<RefundLineItem> RefundLineItems => Set<RefundLineItem>();
    public DbSet<RefundPayment> RefundPayments => Set<RefundPayment>();

    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<CashEvent> CashEvents => Set<CashEvent>();

    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerAddress> CustomerAddresses => Set<CustomerAddress>();
    public DbSet<StoreCreditLedger> StoreCreditLedger => Set<StoreCreditLedger>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<CustomerTag> CustomerTags => Set<CustomerTag>();

    public DbSet<Domain.Inventory.Inventory> Inventory => Set<Domain.Inventory.Inventory>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();

    public DbSet<TaxRate> TaxRates => Set<TaxRate>();
    public DbSet<TaxClass> TaxClasses => Set<TaxClass>();
    public DbSet<TaxClassRate> TaxClassRates => Set<TaxClassRate>();

    public DbSet<GiftCard> GiftCards => Set<GiftCard>();
    public DbSet<GiftCardLedger> GiftCardLedger => Set<GiftCardLedger>();

    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    public DbSet<SyncIdempotencyRecord> SyncIdempotencyRecords => Set<SyncIdempotencyRecord>();

    public DbSet<CatalogChangeLog> CatalogChangeLog => Set<CatalogChangeLog>();

    public DbSet<BooksOutboxEntry> BooksOutbox => Set<BooksOutboxEntry>();

    // (child, principal) pairs whose foreign key cascades on delete; every
    // other non-ownership foreign key is RESTRICT.
    private static readonly HashSet<(Type Child, Type Principal)> CascadingAggregateChildren =
    [
        (typeof(TransactionLineItem), typeof(Transaction)),
        (typeof(TransactionLineModifier), typeof(TransactionLineItem)),
        (typeof(TransactionLineDiscount), typeof(TransactionLineItem)),
        (typeof(TransactionLineTax), typeof(TransactionLineItem)),
        (typeof(TransactionDiscount), typeof(Transaction)),
        (typeof(TransactionTax), typeof(Transaction)),
        (typeof(TransactionPayment), typeof(Transaction)),
        (typeof(RefundLineItem), typeof(Refund)),
        (typeof(RefundPayment), typeof(Refund)),
        (typeof(CashEvent), typeof(Shift)),
        (typeof(ProductVariant), typeof(Product)),
        (typeof(ProductImage), typeof(Product)),
        (typeof(ProductBarcode), typeof(ProductVariant)),
        (typeof(BundleComponent), typeof(Product)),
        (typeof(Modifier), typeof(ModifierGroup)),
        (typeof(CustomerAddress), typeof(Customer)),
        (typeof(CustomerTag), typeof(Customer)),
        (typeof(CustomerTag), typeof(Tag)),
        (typeof(TaxClassRate), typeof(TaxClass)),
        (typeof(TaxClassRate), typeof(TaxRate)),
        // Quick keys live on their page.
        (typeof(QuickKey), typeof(QuickKeyPage)),
    ];

    /// <summary>
    /// The order of these calls matters. ApplyDeleteBehaviors runs last, so its Cascade or Restrict
    /// choice replaces any delete behaviour that a configuration class or
    /// AmbiguousRelationshipConfig set. Moved earlier, it would let those settings win.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // Registers the citext extension in the model, so migrations generated from it create the
        // extension in the database.
        modelBuilder.HasPostgresExtension("citext");
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(PosDbContext).Assembly);
        AmbiguousRelationshipConfig.Apply(modelBuilder);
        ApplyDeleteBehaviors(modelBuilder);
    }

    /// <summary>
    /// Walks every foreign key of every entity type and sets its delete rule from
    /// CascadingAggregateChildren. Lookup is by the exact CLR types of dependent and principal. A
    /// child with keys to two principals, such as CustomerTag to Customer and Tag, therefore
    /// cascades from both. Any pair missing from the set gets Restrict, so deleting that principal
    /// fails while such rows still reference it.
    /// </summary>
    private static void ApplyDeleteBehaviors(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        foreach (var foreignKey in entityType.GetForeignKeys())
        {
            // Ownership keys are skipped, so owned types keep the delete behaviour EF gives them
            // with their owner.
            if (foreignKey.IsOwnership) continue;

            // DeclaringEntityType is the dependent side that holds the key columns, so the tuple
            // is (child, principal), in the same order as the set's entries. A reversed tuple
            // would never match, and every key would quietly become Restrict.
            var pair = (foreignKey.DeclaringEntityType.ClrType, foreignKey.PrincipalEntityType.ClrType);
            foreignKey.DeleteBehavior = CascadingAggregateChildren.Contains(pair)
                ? DeleteBehavior.Cascade
                : DeleteBehavior.Restrict;
        }
    }

    // The microsecond rule and the UTC-only rule are enforced once, here,
    // at the storage seam, rather than at every write site.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        PosConventions.Register(configurationBuilder);

        // Every DateTimeOffset the model persists is converted to UTC.
        configurationBuilder.Properties<DateTimeOffset>()
            .HaveConversion<UtcDateTimeOffsetConverter>();
        // The nullable form is registered as well, so optional timestamps such as ReleasedAt or
        // RevokedAt get the same conversion as required ones.
        configurationBuilder.Properties<DateTimeOffset?>()
            .HaveConversion<UtcDateTimeOffsetConverter>();
    }

    /// <summary>
    /// EF Core's parameterless SaveChanges and SaveChangesAsync(CancellationToken) both route into
    /// these overloads, so truncation runs on every save path. It has to run before the base call,
    /// which builds the SQL from the current values.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        CutTimesToMicroseconds();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        CutTimesToMicroseconds();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    // Truncates every DateTimeOffset property of added or modified entities
    // to whole microseconds.
    private void CutTimesToMicroseconds()
    {
        foreach (var entry in ChangeTracker.Entries())
        {
            // Only Added and Modified entries have their values written, so Unchanged and Deleted
            // entries are left alone.
            if (entry.State is not (EntityState.Added or EntityState.Modified)) continue;
            foreach (var property in entry.Properties)
            {
                // A nullable DateTimeOffset that holds a value boxes to a plain DateTimeOffset and
                // matches this pattern too. Null values and properties of other types fall
                // through.
                if (property.CurrentValue is DateTimeOffset instant)
                {
                    // A tick is 100 ns and TicksPerMicrosecond is 10. A value whose Ticks end in
                    // 637 gives 637 % 10 = 7 and is cut; one ending in 630 gives 0 and is not
                    // reassigned. Skipping exact values avoids touching properties that already
                    // meet the rule.
                    if (instant.Ticks % TimeSpan.TicksPerMicrosecond != 0)
                    {
                        property.CurrentValue = Microseconds.Truncate(instant);
                    }
                }
            }
        }
    }
}
