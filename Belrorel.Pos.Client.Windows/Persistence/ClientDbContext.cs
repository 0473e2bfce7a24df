/*
 * Defines the till's EF Core context over SQLite. Each DbSet exposes one table through Set<T>().
 * OnModelCreating layers the relationship rules and the client's entity configurations onto the
 * model. ConfigureConventions registers type conversions that apply to every matching property. EF
 * runs ConfigureConventions before the model is built, so the DateTimeOffset tick conversion
 * covers all entities, including those configured in OnModelCreating. The context holds no state
 * of its own: the provider and connection come entirely from the options its creator passes in.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Audit;
using Belrorel.Pos.Client.Windows.Inventory;
using Belrorel.Pos.Client.Windows.Refunds;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Shifts;
using Belrorel.Pos.Client.Windows.Staff;
using Belrorel.Pos.Infrastructure.Configurations;
using Belrorel.Pos.Infrastructure.Conversions;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Domain.Catalog;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Domain.Shifts;

namespace Belrorel.Pos.Client.Windows.Persistence;

/// <summary>
/// The Windows frontend's local SQLite database — the offline-first local store. Its entity
/// configurations and enum conversions are shared with the server through
/// <see cref="PosConventions.Register"/>.
/// </summary>
/// <remarks>
/// Besides the domain entities, the context holds the client's own sets: start-of-shift and end-of-shift denomination counts
/// (<see cref="ShiftDenominationCount"/>), manual-entry approvals (<see cref="CashEventApproval"/>), manually-typed card numbers (<see cref="ManualCardEntry"/>), open price products (<see cref="OpenPriceProduct"/>), stock levels (<see cref="StockLevel"/>), sale line extras (<see cref="SaleLineExtra"/>),
/// refund extras (<see cref="RefundExtra"/>) and time punches (<see cref="TimePunchRecord"/>).
/// </remarks>
public class ClientDbContext : DbContext
{
    /// <summary>
    /// Provider and connection come only from the options, so the same context serves the running
    /// app and the design-time factory, which points it at a SQLite file.
    /// </summary>
    public ClientDbContext(DbContextOptions<ClientDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Every set is an expression-bodied property over Set&lt;T&gt;(), so there is no backing field
    /// to keep in step. Each call returns the context's set for that entity type, and EF still
    /// finds the entity types through these DbSet properties.
    /// </summary>
    public DbSet<Merchant> Merchants => Set<Merchant>();
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<Employee> Employees => Set<Employee>();

    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();

    /// <summary>
    /// A sale is spread over these five tables: the transaction, its line items, the taxes on each
    /// line, the transaction-level taxes and its payments.
    /// </summary>
    public DbSet<Transaction> Transactions => Set<Transaction>();
    public DbSet<TransactionLineItem> TransactionLineItems => Set<TransactionLineItem>();
    public DbSet<TransactionLineTax> TransactionLineTaxes => Set<TransactionLineTax>();
    public DbSet<TransactionTax> TransactionTaxes => Set<TransactionTax>();
    public DbSet<TransactionPayment> TransactionPayments => Set<TransactionPayment>();

    public DbSet<Customer> Customers => Set<Customer>();

    /// <summary>
    /// Refunds follow the same split as sales, with separate line item and payment tables.
    /// </summary>
    public DbSet<Refund> Refunds => Set<Refund>();
    public DbSet<RefundLineItem> RefundLineItems => Set<RefundLineItem>();
    public DbSet<RefundPayment> RefundPayments => Set<RefundPayment>();

    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<CashEvent> CashEvents => Set<CashEvent>();

    public DbSet<CashEventApproval> CashEventApprovals => Set<CashEventApproval>();

    public DbSet<ManualCardEntry> ManualCardEntries => Set<ManualCardEntry>();

    public DbSet<OutboxEntry> OutboxEntries => Set<OutboxEntry>();
    /// <summary>Catalogue sync cursors.</summary>
    public DbSet<CatalogSyncCursor> CatalogSyncCursors => Set<CatalogSyncCursor>();

    /// <summary>Parked sales.</summary>
    public DbSet<ParkedSale> ParkedSales => Set<ParkedSale>();

    /// <summary>The recoverable current-sale row.</summary>
    public DbSet<CurrentSale> CurrentSales => Set<CurrentSale>();

    /// <summary>Locally known stock levels.</summary>
    public DbSet<StockLevel> StockLevels => Set<StockLevel>();

    /// <summary>Audit events awaiting delivery.</summary>
    public DbSet<PendingAuditEvent> PendingAuditEvents => Set<PendingAuditEvent>();

    /// <summary>Refund extras.</summary>
    public DbSet<RefundExtra> RefundExtras => Set<RefundExtra>();

    public DbSet<TrainingCashEvent> TrainingCashEvents => Set<TrainingCashEvent>();

    /// <summary>Local till settings — the quick-key layout and the catalogue sync clock.</summary>
    public DbSet<TillSetting> TillSettings => Set<TillSetting>();

    /// <summary>Open price products.</summary>
    public DbSet<OpenPriceProduct> OpenPriceProducts => Set<OpenPriceProduct>();

    /// <summary>Extras on a sale line.</summary>
    public DbSet<SaleLineExtra> SaleLineExtras => Set<SaleLineExtra>();

    /// <summary>Clock-in and clock-out stamps.</summary>
    public DbSet<TimePunchRecord> TimePunchRecords => Set<TimePunchRecord>();

    public DbSet<ShiftDenominationCount> ShiftDenominationCounts => Set<ShiftDenominationCount>();

    public DbSet<StoredValuePayment> StoredValuePayments => Set<StoredValuePayment>();

    /// <summary>
    /// The model is built in a fixed order: the base model first, then the ambiguous-relationship
    /// rules, then each client configuration, and finally the Customer table name. A later fluent
    /// call on the same setting replaces an earlier one, so the ToTable call placed last is the one
    /// that takes effect.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Relationships with more than one candidate inverse are declared explicitly.
        AmbiguousRelationshipConfig.Apply(modelBuilder);

        // Each ApplyConfiguration runs that class's Configure against this builder. Their order
        // among themselves only matters where two of them set the same thing on the same entity.
        modelBuilder.ApplyConfiguration(new OutboxEntryConfiguration());
        modelBuilder.ApplyConfiguration(new CatalogSyncCursorConfiguration());
        modelBuilder.ApplyConfiguration(new ParkedSaleConfiguration());
        modelBuilder.ApplyConfiguration(new CurrentSaleConfiguration());
        modelBuilder.ApplyConfiguration(new StockLevelConfiguration());
        modelBuilder.ApplyConfiguration(new CashEventApprovalConfiguration());
        modelBuilder.ApplyConfiguration(new ManualCardEntryConfiguration());
        modelBuilder.ApplyConfiguration(new PendingAuditEventConfiguration());
        modelBuilder.ApplyConfiguration(new RefundExtraConfiguration());
        modelBuilder.ApplyConfiguration(new TrainingCashEventConfiguration());
        // TillSettingConfiguration makes Key the primary key. TillSetting.SetAsync relies on that
        // to keep one row per setting.
        modelBuilder.ApplyConfiguration(new TillSettingConfiguration());
        modelBuilder.ApplyConfiguration(new OpenPriceProductConfiguration());
        modelBuilder.ApplyConfiguration(new SaleLineExtraConfiguration());
        modelBuilder.ApplyConfiguration(new TimePunchRecordConfiguration());

        modelBuilder.ApplyConfiguration(new ShiftDenominationCountConfiguration());

        modelBuilder.ApplyConfiguration(new StoredValuePaymentConfiguration());

        // Customer maps to a singular table name rather than EF's default DbSet-based one.
        modelBuilder.Entity<Customer>().ToTable("Customer");
    }

    /// <summary>
    /// EF calls this before OnModelCreating, so conversions registered here are already in force
    /// for every property of the given CLR type when the entity configurations run.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);

        // Shared with the server.
        PosConventions.Register(configurationBuilder);

        // The Windows client's own rule, not shared: SQLite has no offset type, so every instant
        // is stored as UTC ticks (see UtcTicksDateTimeOffsetConverter) to sort and compare
        // correctly.
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<UtcTicksDateTimeOffsetConverter>();
        // The nullable form is registered as well, so optional instants get the same tick storage
        // and ordering as required ones.
        configurationBuilder.Properties<DateTimeOffset?>().HaveConversion<UtcTicksDateTimeOffsetConverter>();
    }
}
