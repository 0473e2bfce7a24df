/*
 * Up creates the whole schema of the model (generated with the EF tools; the snapshot of that model
 * is in InitialPostgres.Designer.cs).
 * Tears down the whole schema by issuing one DROP TABLE per table inside Down, which Entity
 * Framework Core runs when a database is migrated back past this migration. The calls run strictly
 * in the order written, and PostgreSQL refuses a plain DROP TABLE while another table still holds
 * a foreign key to it, so the sequence itself is what lets the rollback finish. Nothing is
 * renamed, copied or kept, so every row in every listed table is lost. The MigrationBuilder only
 * collects these operations for the Npgsql provider to turn into SQL, and no other state is
 * shared.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Belrorel.Pos.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialPostgres : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:citext", ",,");

            migrationBuilder.CreateTable(
                name: "BelrorelAccountDeletionNotices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountId = table.Column<int>(type: "integer", nullable: false),
                    ErasedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ReceivedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    MerchantsClosed = table.Column<int>(type: "integer", nullable: false),
                    EmployeesUnlinked = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BelrorelAccountDeletionNotices", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "CatalogChangeLog",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Sequence = table.Column<long>(type: "bigint", nullable: false),
                    EntityType = table.Column<int>(type: "integer", nullable: false),
                    EntityId = table.Column<byte[]>(type: "bytea", maxLength: 16, nullable: false),
                    Operation = table.Column<int>(type: "integer", nullable: false),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CatalogChangeLog", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Inventory",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: false),
                    VariantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    QuantityOnHand = table.Column<int>(type: "integer", nullable: false),
                    QuantityReserved = table.Column<int>(type: "integer", nullable: false),
                    LowStockThreshold = table.Column<int>(type: "integer", nullable: true),
                    LastCountedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Inventory", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Merchants",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    BelrorelAccountId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    DefaultCurrency = table.Column<string>(type: "text", nullable: false),
                    TimeZone = table.Column<string>(type: "text", nullable: false),
                    SubscriptionStatus = table.Column<string>(type: "text", nullable: false),
                    SubscriptionGraceUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Merchants", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SyncIdempotencyRecords",
                columns: table => new
                {
                    Key = table.Column<string>(type: "text", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: true),
                    Endpoint = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    RequestHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ResponseStatusCode = table.Column<int>(type: "integer", nullable: false),
                    ResponseBody = table.Column<string>(type: "text", nullable: true),
                    ResponseHeadersJson = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncIdempotencyRecords", x => x.Key);
                });

            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ParentCategoryId = table.Column<byte[]>(type: "bytea", nullable: true),
                    Position = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IconKey = table.Column<string>(type: "text", nullable: true),
                    ColorHex = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Categories", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Categories_Categories_ParentCategoryId",
                        column: x => x.ParentCategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Categories_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    FirstName = table.Column<string>(type: "text", nullable: true),
                    LastName = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    CompanyName = table.Column<string>(type: "text", nullable: true),
                    IsTaxExempt = table.Column<bool>(type: "boolean", nullable: false),
                    TaxExemptionNumber = table.Column<string>(type: "text", nullable: true),
                    MarketingOptIn = table.Column<bool>(type: "boolean", nullable: false),
                    LifetimeValue = table.Column<long>(type: "bigint", nullable: true),
                    LifetimeOrderCount = table.Column<int>(type: "integer", nullable: false),
                    LastPurchaseAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    BooksOnlineCustomerId = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Customers_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    Email = table.Column<string>(type: "text", nullable: true),
                    BelrorelAccountUserId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    PinHash = table.Column<string>(type: "text", nullable: false),
                    PinSalt = table.Column<string>(type: "text", nullable: false),
                    RefundLimitMinorUnits = table.Column<long>(type: "bigint", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    FailedLoginAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastLoginAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Employees", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Employees_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Locations",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    AddressLine1 = table.Column<string>(type: "text", nullable: true),
                    AddressLine2 = table.Column<string>(type: "text", nullable: true),
                    City = table.Column<string>(type: "text", nullable: true),
                    Region = table.Column<string>(type: "text", nullable: true),
                    PostalCode = table.Column<string>(type: "text", nullable: true),
                    CountryCode = table.Column<string>(type: "text", nullable: false),
                    TimeZone = table.Column<string>(type: "text", nullable: false),
                    LogoUrl = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CustomItemRenameRole = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    ReceiptFooter = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    ReceiptHeader = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    StripeTerminalLocationId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    TaxNumber = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Locations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Locations_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "MerchantSubscriptions",
                columns: table => new
                {
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    LapsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PlanId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MerchantSubscriptions", x => x.MerchantId);
                    table.ForeignKey(
                        name: "FK_MerchantSubscriptions_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "ModifierGroups",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    MinSelections = table.Column<int>(type: "integer", nullable: false),
                    MaxSelections = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModifierGroups", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ModifierGroups_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ColorHex = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Tags_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TaxClasses",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxClasses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaxClasses_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TaxRates",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    RateBasisPoints = table.Column<int>(type: "integer", nullable: false),
                    Jurisdiction = table.Column<string>(type: "text", nullable: false),
                    JurisdictionCode = table.Column<string>(type: "text", nullable: true),
                    IsCompound = table.Column<bool>(type: "boolean", nullable: false),
                    EffectiveFrom = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    EffectiveUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    BooksOnlineTaxRateId = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxRates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaxRates_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "CustomerAddresses",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    CustomerId = table.Column<byte[]>(type: "bytea", nullable: false),
                    AddressType = table.Column<string>(type: "text", nullable: false),
                    Recipient = table.Column<string>(type: "text", nullable: true),
                    Line1 = table.Column<string>(type: "text", nullable: false),
                    Line2 = table.Column<string>(type: "text", nullable: true),
                    City = table.Column<string>(type: "text", nullable: false),
                    Region = table.Column<string>(type: "text", nullable: false),
                    PostalCode = table.Column<string>(type: "text", nullable: false),
                    CountryCode = table.Column<string>(type: "text", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerAddresses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CustomerAddresses_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "StoreCreditAccounts",
                columns: table => new
                {
                    CustomerId = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    BalanceMinor = table.Column<long>(type: "bigint", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StoreCreditAccounts", x => x.CustomerId);
                    table.ForeignKey(
                        name: "FK_StoreCreditAccounts_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StoreCreditAccounts_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: true),
                    TerminalId = table.Column<byte[]>(type: "bytea", nullable: true),
                    ActorEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    ActorBelrorelAccountUserId = table.Column<string>(type: "text", nullable: true),
                    ApproverEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    EventType = table.Column<string>(type: "text", nullable: false),
                    EventCategory = table.Column<int>(type: "integer", nullable: false),
                    Severity = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    TargetEntityType = table.Column<string>(type: "text", nullable: true),
                    TargetEntityId = table.Column<string>(type: "text", nullable: true),
                    BeforeSnapshotJson = table.Column<string>(type: "text", nullable: true),
                    AfterSnapshotJson = table.Column<string>(type: "text", nullable: true),
                    MetadataJson = table.Column<string>(type: "text", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    UserAgent = table.Column<string>(type: "text", nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ServerRecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AuditLogs_Employees_ActorEmployeeId",
                        column: x => x.ActorEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_AuditLogs_Employees_ApproverEmployeeId",
                        column: x => x.ApproverEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "GiftCards",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Number = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Last4 = table.Column<string>(type: "character varying(4)", maxLength: 4, nullable: true),
                    InitialBalance = table.Column<long>(type: "bigint", nullable: false),
                    CurrentBalance = table.Column<long>(type: "bigint", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    IssuedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IssuedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GiftCards", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GiftCards_Employees_IssuedByEmployeeId",
                        column: x => x.IssuedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_GiftCards_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "QuickKeyPages",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QuickKeyPages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_QuickKeyPages_Locations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "Locations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_QuickKeyPages_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Terminals",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Number = table.Column<int>(type: "integer", nullable: true),
                    DeviceId = table.Column<string>(type: "text", nullable: false),
                    Platform = table.Column<string>(type: "text", nullable: false),
                    HardwareConfigJson = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    StripeReaderId = table.Column<string>(type: "text", nullable: true),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ActivatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    FailedPinAttempts = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    PinLockedUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Terminals", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Terminals_Locations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "Locations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Terminals_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Modifiers",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    GroupId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    PriceAdjustment = table.Column<long>(type: "bigint", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Modifiers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Modifiers_ModifierGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "ModifierGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "CustomerTags",
                columns: table => new
                {
                    CustomerId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TagId = table.Column<byte[]>(type: "bytea", nullable: false),
                    AssignedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerTags", x => new { x.CustomerId, x.TagId });
                    table.ForeignKey(
                        name: "FK_CustomerTags_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CustomerTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Sku = table.Column<string>(type: "citext", nullable: false),
                    BasePrice = table.Column<long>(type: "bigint", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    TrackInventory = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    TaxClassId = table.Column<byte[]>(type: "bytea", nullable: true),
                    CategoryId = table.Column<byte[]>(type: "bytea", nullable: true),
                    BooksOnlineProductId = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsOpenPrice = table.Column<bool>(type: "boolean", nullable: false),
                    OpenPriceMaxMinor = table.Column<long>(type: "bigint", nullable: true),
                    OpenPriceMinMinor = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Products", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Products_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Products_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Products_TaxClasses_TaxClassId",
                        column: x => x.TaxClassId,
                        principalTable: "TaxClasses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TaxClassRates",
                columns: table => new
                {
                    TaxClassId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TaxRateId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxClassRates", x => new { x.TaxClassId, x.TaxRateId });
                    table.ForeignKey(
                        name: "FK_TaxClassRates_TaxClasses_TaxClassId",
                        column: x => x.TaxClassId,
                        principalTable: "TaxClasses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaxClassRates_TaxRates_TaxRateId",
                        column: x => x.TaxRateId,
                        principalTable: "TaxRates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    Token = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TerminalId = table.Column<byte[]>(type: "bytea", nullable: false),
                    EmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RevokedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Sessions_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Sessions_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Shifts",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TerminalId = table.Column<byte[]>(type: "bytea", nullable: false),
                    OpenedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ClosedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    OpeningFloat = table.Column<long>(type: "bigint", nullable: false),
                    CountedClosingAmount = table.Column<long>(type: "bigint", nullable: true),
                    ExpectedClosingAmount = table.Column<long>(type: "bigint", nullable: true),
                    VarianceAmount = table.Column<long>(type: "bigint", nullable: true),
                    OpenedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ClosedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    OpeningNote = table.Column<string>(type: "text", nullable: true),
                    ClosingNote = table.Column<string>(type: "text", nullable: true),
                    ClosingDenominationsJson = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    OpeningDenominationsJson = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Shifts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Shifts_Employees_ClosedByEmployeeId",
                        column: x => x.ClosedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Shifts_Employees_OpenedByEmployeeId",
                        column: x => x.OpenedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Shifts_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Shifts_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TenderHolds",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TerminalId = table.Column<byte[]>(type: "bytea", nullable: false),
                    EmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    GiftCardId = table.Column<byte[]>(type: "bytea", nullable: true),
                    CustomerId = table.Column<byte[]>(type: "bytea", nullable: true),
                    AmountMinor = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ReleasedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ConsumedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ConsumedByTransactionId = table.Column<byte[]>(type: "bytea", nullable: true),
                    ConsumedByPaymentId = table.Column<byte[]>(type: "bytea", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenderHolds", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TenderHolds_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TenderHolds_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TenderHolds_GiftCards_GiftCardId",
                        column: x => x.GiftCardId,
                        principalTable: "GiftCards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TenderHolds_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TenderHolds_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TerminalCredentials",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    TerminalId = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ActivatedByBelrorelAccountId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RevokedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TerminalCredentials", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TerminalCredentials_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TerminalCredentials_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TimePunches",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TerminalId = table.Column<byte[]>(type: "bytea", nullable: true),
                    EmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Source = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    EditedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    EditedByBelrorelAccountId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DeletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TimePunches", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TimePunches_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TimePunches_Locations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "Locations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TimePunches_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TimePunches_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "ProductImages",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    ProductId = table.Column<byte[]>(type: "bytea", nullable: false),
                    BlobUrl = table.Column<string>(type: "text", nullable: false),
                    ContentHash = table.Column<string>(type: "text", nullable: false),
                    Width = table.Column<int>(type: "integer", nullable: false),
                    Height = table.Column<int>(type: "integer", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductImages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProductImages_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProductVariants",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    ProductId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Sku = table.Column<string>(type: "citext", nullable: false),
                    PriceOverride = table.Column<long>(type: "bigint", nullable: true),
                    OptionValuesJson = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductVariants", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProductVariants_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "CashEvents",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    ShiftId = table.Column<byte[]>(type: "bytea", nullable: false),
                    EventType = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    EmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ApprovedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    IsTrainingMode = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CashEvents_Employees_ApprovedByEmployeeId",
                        column: x => x.ApprovedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_CashEvents_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_CashEvents_Shifts_ShiftId",
                        column: x => x.ShiftId,
                        principalTable: "Shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Transactions",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TerminalId = table.Column<byte[]>(type: "bytea", nullable: false),
                    EmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ShiftId = table.Column<byte[]>(type: "bytea", nullable: true),
                    CustomerId = table.Column<byte[]>(type: "bytea", nullable: true),
                    ReceiptNumber = table.Column<long>(type: "bigint", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Subtotal = table.Column<long>(type: "bigint", nullable: false),
                    DiscountTotal = table.Column<long>(type: "bigint", nullable: false),
                    TaxTotal = table.Column<long>(type: "bigint", nullable: false),
                    TipTotal = table.Column<long>(type: "bigint", nullable: false),
                    Total = table.Column<long>(type: "bigint", nullable: false),
                    IsTaxInclusive = table.Column<bool>(type: "boolean", nullable: false),
                    IsTrainingMode = table.Column<bool>(type: "boolean", nullable: false),
                    ClientRecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ServerRecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    BooksOnlineJournalEntryId = table.Column<string>(type: "text", nullable: true),
                    SyncStatus = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Transactions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Transactions_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Transactions_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Transactions_Locations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "Locations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Transactions_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Transactions_Shifts_ShiftId",
                        column: x => x.ShiftId,
                        principalTable: "Shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Transactions_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "BundleComponents",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    BundleProductId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ComponentVariantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BundleComponents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_BundleComponents_ProductVariants_ComponentVariantId",
                        column: x => x.ComponentVariantId,
                        principalTable: "ProductVariants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_BundleComponents_Products_BundleProductId",
                        column: x => x.BundleProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProductBarcodes",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    VariantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Barcode = table.Column<string>(type: "citext", nullable: false),
                    Symbology = table.Column<int>(type: "integer", nullable: false),
                    IsPrimary = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductBarcodes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProductBarcodes_ProductVariants_VariantId",
                        column: x => x.VariantId,
                        principalTable: "ProductVariants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "QuickKeys",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    PageId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Slot = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<byte[]>(type: "bytea", nullable: false),
                    VariantId = table.Column<byte[]>(type: "bytea", nullable: true),
                    Label = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: true),
                    Color = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QuickKeys", x => x.Id);
                    table.ForeignKey(
                        name: "FK_QuickKeys_ProductVariants_VariantId",
                        column: x => x.VariantId,
                        principalTable: "ProductVariants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_QuickKeys_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_QuickKeys_QuickKeyPages_PageId",
                        column: x => x.PageId,
                        principalTable: "QuickKeyPages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "CardPaymentIntentUses",
                columns: table => new
                {
                    PaymentIntentId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    TransactionId = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CardPaymentIntentUses", x => x.PaymentIntentId);
                    table.ForeignKey(
                        name: "FK_CardPaymentIntentUses_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_CardPaymentIntentUses_Transactions_TransactionId",
                        column: x => x.TransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Refunds",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TerminalId = table.Column<byte[]>(type: "bytea", nullable: false),
                    EmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ShiftId = table.Column<byte[]>(type: "bytea", nullable: true),
                    CustomerId = table.Column<byte[]>(type: "bytea", nullable: true),
                    OriginalTransactionId = table.Column<byte[]>(type: "bytea", nullable: true),
                    RefundType = table.Column<int>(type: "integer", nullable: false),
                    RefundNumber = table.Column<long>(type: "bigint", nullable: false),
                    Subtotal = table.Column<long>(type: "bigint", nullable: false),
                    TaxTotal = table.Column<long>(type: "bigint", nullable: false),
                    Total = table.Column<long>(type: "bigint", nullable: false),
                    RestockItems = table.Column<bool>(type: "boolean", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    ApprovedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    ClientRecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ServerRecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    BooksOnlineJournalEntryId = table.Column<string>(type: "text", nullable: true),
                    SyncStatus = table.Column<int>(type: "integer", nullable: false),
                    IsTrainingMode = table.Column<bool>(type: "boolean", nullable: false),
                    ReasonCode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Refunds", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Refunds_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Refunds_Employees_ApprovedByEmployeeId",
                        column: x => x.ApprovedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Refunds_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Refunds_Locations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "Locations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Refunds_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Refunds_Shifts_ShiftId",
                        column: x => x.ShiftId,
                        principalTable: "Shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Refunds_Terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalTable: "Terminals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Refunds_Transactions_OriginalTransactionId",
                        column: x => x.OriginalTransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TransactionDiscounts",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    TransactionId = table.Column<byte[]>(type: "bytea", nullable: false),
                    DiscountType = table.Column<int>(type: "integer", nullable: false),
                    PercentageBasisPoints = table.Column<int>(type: "integer", nullable: true),
                    FixedAmount = table.Column<long>(type: "bigint", nullable: true),
                    AmountApplied = table.Column<long>(type: "bigint", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    PromoCode = table.Column<string>(type: "text", nullable: true),
                    ApprovedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionDiscounts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransactionDiscounts_Employees_ApprovedByEmployeeId",
                        column: x => x.ApprovedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TransactionDiscounts_Transactions_TransactionId",
                        column: x => x.TransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TransactionLineItems",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    TransactionId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ProductId = table.Column<byte[]>(type: "bytea", nullable: false),
                    VariantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false),
                    ProductNameSnapshot = table.Column<string>(type: "text", nullable: false),
                    VariantSkuSnapshot = table.Column<string>(type: "text", nullable: false),
                    TaxClassIdSnapshot = table.Column<byte[]>(type: "bytea", nullable: true),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    UnitPrice = table.Column<long>(type: "bigint", nullable: false),
                    LineSubtotal = table.Column<long>(type: "bigint", nullable: false),
                    LineDiscountTotal = table.Column<long>(type: "bigint", nullable: false),
                    LineTaxTotal = table.Column<long>(type: "bigint", nullable: false),
                    LineTotal = table.Column<long>(type: "bigint", nullable: false),
                    Note = table.Column<string>(type: "text", nullable: true),
                    GiftCardId = table.Column<byte[]>(type: "bytea", nullable: true),
                    OriginalUnitPriceMinor = table.Column<long>(type: "bigint", nullable: true),
                    PriceOverrideApprovedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    PriceOverrideReason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    RenamedFromName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionLineItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransactionLineItems_Employees_PriceOverrideApprovedByEmplo~",
                        column: x => x.PriceOverrideApprovedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TransactionLineItems_GiftCards_GiftCardId",
                        column: x => x.GiftCardId,
                        principalTable: "GiftCards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TransactionLineItems_Transactions_TransactionId",
                        column: x => x.TransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TransactionPayments",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    TransactionId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TenderType = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    TipAmount = table.Column<long>(type: "bigint", nullable: false),
                    ChangeGiven = table.Column<long>(type: "bigint", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    ProcessorReference = table.Column<string>(type: "text", nullable: true),
                    CardBrandSnapshot = table.Column<string>(type: "text", nullable: true),
                    CardLast4Snapshot = table.Column<string>(type: "text", nullable: true),
                    CardEntryMethod = table.Column<int>(type: "integer", nullable: false),
                    GiftCardId = table.Column<byte[]>(type: "bytea", nullable: true),
                    CheckNumber = table.Column<string>(type: "text", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ApprovedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    ManualEntry = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionPayments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransactionPayments_Employees_ApprovedByEmployeeId",
                        column: x => x.ApprovedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TransactionPayments_Transactions_TransactionId",
                        column: x => x.TransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TransactionTaxes",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    TransactionId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TaxRateIdSnapshot = table.Column<byte[]>(type: "bytea", nullable: false),
                    TaxNameSnapshot = table.Column<string>(type: "text", nullable: false),
                    RateBasisPointsSnapshot = table.Column<int>(type: "integer", nullable: false),
                    TaxAmount = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionTaxes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransactionTaxes_Transactions_TransactionId",
                        column: x => x.TransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "BooksOutbox",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    MerchantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TransactionId = table.Column<byte[]>(type: "bytea", nullable: false),
                    RefundId = table.Column<byte[]>(type: "bytea", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    AttemptCount = table.Column<int>(type: "integer", nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastAttemptedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastError = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    BooksInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    BooksPaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    BooksCreditMemoId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BooksOutbox", x => x.Id);
                    table.ForeignKey(
                        name: "FK_BooksOutbox_Merchants_MerchantId",
                        column: x => x.MerchantId,
                        principalTable: "Merchants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_BooksOutbox_Refunds_RefundId",
                        column: x => x.RefundId,
                        principalTable: "Refunds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_BooksOutbox_Transactions_TransactionId",
                        column: x => x.TransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "GiftCardLedger",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    GiftCardId = table.Column<byte[]>(type: "bytea", nullable: false),
                    EntryType = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    BalanceAfter = table.Column<long>(type: "bigint", nullable: false),
                    RelatedTransactionId = table.Column<byte[]>(type: "bytea", nullable: true),
                    RelatedRefundId = table.Column<byte[]>(type: "bytea", nullable: true),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GiftCardLedger", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GiftCardLedger_GiftCards_GiftCardId",
                        column: x => x.GiftCardId,
                        principalTable: "GiftCards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_GiftCardLedger_Refunds_RelatedRefundId",
                        column: x => x.RelatedRefundId,
                        principalTable: "Refunds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_GiftCardLedger_Transactions_RelatedTransactionId",
                        column: x => x.RelatedTransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "StockMovements",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    LocationId = table.Column<byte[]>(type: "bytea", nullable: false),
                    VariantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    MovementType = table.Column<int>(type: "integer", nullable: false),
                    QuantityChange = table.Column<int>(type: "integer", nullable: false),
                    QuantityBefore = table.Column<int>(type: "integer", nullable: false),
                    QuantityAfter = table.Column<int>(type: "integer", nullable: false),
                    RelatedTransactionId = table.Column<byte[]>(type: "bytea", nullable: true),
                    RelatedRefundId = table.Column<byte[]>(type: "bytea", nullable: true),
                    RecordedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockMovements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StockMovements_Employees_RecordedByEmployeeId",
                        column: x => x.RecordedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StockMovements_Refunds_RelatedRefundId",
                        column: x => x.RelatedRefundId,
                        principalTable: "Refunds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StockMovements_Transactions_RelatedTransactionId",
                        column: x => x.RelatedTransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "StoreCreditLedger",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    CustomerId = table.Column<byte[]>(type: "bytea", nullable: false),
                    EntryType = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    BalanceAfter = table.Column<long>(type: "bigint", nullable: false),
                    RelatedTransactionId = table.Column<byte[]>(type: "bytea", nullable: true),
                    RelatedRefundId = table.Column<byte[]>(type: "bytea", nullable: true),
                    Note = table.Column<string>(type: "text", nullable: true),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StoreCreditLedger", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StoreCreditLedger_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StoreCreditLedger_Refunds_RelatedRefundId",
                        column: x => x.RelatedRefundId,
                        principalTable: "Refunds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StoreCreditLedger_Transactions_RelatedTransactionId",
                        column: x => x.RelatedTransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TransactionAdjustments",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    TransactionId = table.Column<byte[]>(type: "bytea", nullable: false),
                    AdjustmentType = table.Column<int>(type: "integer", nullable: false),
                    AmountChange = table.Column<long>(type: "bigint", nullable: false),
                    RefundId = table.Column<byte[]>(type: "bytea", nullable: true),
                    RecordedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ApprovedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionAdjustments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransactionAdjustments_Employees_ApprovedByEmployeeId",
                        column: x => x.ApprovedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TransactionAdjustments_Employees_RecordedByEmployeeId",
                        column: x => x.RecordedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TransactionAdjustments_Refunds_RefundId",
                        column: x => x.RefundId,
                        principalTable: "Refunds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TransactionAdjustments_Transactions_TransactionId",
                        column: x => x.TransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "RefundLineItems",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    RefundId = table.Column<byte[]>(type: "bytea", nullable: false),
                    OriginalLineItemId = table.Column<byte[]>(type: "bytea", nullable: true),
                    ProductId = table.Column<byte[]>(type: "bytea", nullable: false),
                    VariantId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ProductNameSnapshot = table.Column<string>(type: "text", nullable: false),
                    VariantSkuSnapshot = table.Column<string>(type: "text", nullable: false),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    UnitPrice = table.Column<long>(type: "bigint", nullable: false),
                    LineSubtotal = table.Column<long>(type: "bigint", nullable: false),
                    LineTaxTotal = table.Column<long>(type: "bigint", nullable: false),
                    LineTotal = table.Column<long>(type: "bigint", nullable: false),
                    Restocked = table.Column<bool>(type: "boolean", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RefundLineItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RefundLineItems_Refunds_RefundId",
                        column: x => x.RefundId,
                        principalTable: "Refunds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RefundLineItems_TransactionLineItems_OriginalLineItemId",
                        column: x => x.OriginalLineItemId,
                        principalTable: "TransactionLineItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TransactionLineDiscounts",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    LineItemId = table.Column<byte[]>(type: "bytea", nullable: false),
                    DiscountType = table.Column<int>(type: "integer", nullable: false),
                    PercentageBasisPoints = table.Column<int>(type: "integer", nullable: true),
                    FixedAmount = table.Column<long>(type: "bigint", nullable: true),
                    AmountApplied = table.Column<long>(type: "bigint", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    ApprovedByEmployeeId = table.Column<byte[]>(type: "bytea", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionLineDiscounts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransactionLineDiscounts_Employees_ApprovedByEmployeeId",
                        column: x => x.ApprovedByEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TransactionLineDiscounts_TransactionLineItems_LineItemId",
                        column: x => x.LineItemId,
                        principalTable: "TransactionLineItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TransactionLineModifiers",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    LineItemId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ModifierId = table.Column<byte[]>(type: "bytea", nullable: false),
                    ModifierNameSnapshot = table.Column<string>(type: "text", nullable: false),
                    PriceAdjustmentSnapshot = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionLineModifiers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransactionLineModifiers_TransactionLineItems_LineItemId",
                        column: x => x.LineItemId,
                        principalTable: "TransactionLineItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TransactionLineTaxes",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    LineItemId = table.Column<byte[]>(type: "bytea", nullable: false),
                    TaxRateIdSnapshot = table.Column<byte[]>(type: "bytea", nullable: false),
                    TaxNameSnapshot = table.Column<string>(type: "text", nullable: false),
                    RateBasisPointsSnapshot = table.Column<int>(type: "integer", nullable: false),
                    IsCompoundSnapshot = table.Column<bool>(type: "boolean", nullable: false),
                    TaxAmount = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionLineTaxes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransactionLineTaxes_TransactionLineItems_LineItemId",
                        column: x => x.LineItemId,
                        principalTable: "TransactionLineItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RefundPayments",
                columns: table => new
                {
                    Id = table.Column<byte[]>(type: "bytea", nullable: false),
                    RefundId = table.Column<byte[]>(type: "bytea", nullable: false),
                    OriginalPaymentId = table.Column<byte[]>(type: "bytea", nullable: true),
                    TenderType = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    ProcessorReference = table.Column<string>(type: "text", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    GiftCardId = table.Column<byte[]>(type: "bytea", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RefundPayments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RefundPayments_GiftCards_GiftCardId",
                        column: x => x.GiftCardId,
                        principalTable: "GiftCards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_RefundPayments_Refunds_RefundId",
                        column: x => x.RefundId,
                        principalTable: "Refunds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RefundPayments_TransactionPayments_OriginalPaymentId",
                        column: x => x.OriginalPaymentId,
                        principalTable: "TransactionPayments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AuditLogs_ActorEmployeeId",
                table: "AuditLogs",
                column: "ActorEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_AuditLogs_ApproverEmployeeId",
                table: "AuditLogs",
                column: "ApproverEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_BelrorelAccountDeletionNotices_AccountId",
                table: "BelrorelAccountDeletionNotices",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_BooksOutbox_MerchantId",
                table: "BooksOutbox",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_BooksOutbox_RefundId",
                table: "BooksOutbox",
                column: "RefundId",
                unique: true,
                filter: "\"RefundId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_BooksOutbox_Status_NextAttemptAt",
                table: "BooksOutbox",
                columns: new[] { "Status", "NextAttemptAt" });

            migrationBuilder.CreateIndex(
                name: "IX_BooksOutbox_TransactionId",
                table: "BooksOutbox",
                column: "TransactionId",
                unique: true,
                filter: "\"RefundId\" IS NULL");

            migrationBuilder.CreateIndex(
                name: "IX_BundleComponents_BundleProductId",
                table: "BundleComponents",
                column: "BundleProductId");

            migrationBuilder.CreateIndex(
                name: "IX_BundleComponents_ComponentVariantId",
                table: "BundleComponents",
                column: "ComponentVariantId");

            migrationBuilder.CreateIndex(
                name: "IX_CardPaymentIntentUses_MerchantId",
                table: "CardPaymentIntentUses",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_CardPaymentIntentUses_TransactionId",
                table: "CardPaymentIntentUses",
                column: "TransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_CashEvents_ApprovedByEmployeeId",
                table: "CashEvents",
                column: "ApprovedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_CashEvents_EmployeeId",
                table: "CashEvents",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_CashEvents_ShiftId",
                table: "CashEvents",
                column: "ShiftId");

            migrationBuilder.CreateIndex(
                name: "IX_CatalogChangeLog_MerchantCursor",
                table: "CatalogChangeLog",
                columns: new[] { "MerchantId", "Sequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Categories_MerchantId",
                table: "Categories",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_Categories_ParentCategoryId",
                table: "Categories",
                column: "ParentCategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerAddresses_CustomerId",
                table: "CustomerAddresses",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_MerchantId",
                table: "Customers",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerTags_TagId",
                table: "CustomerTags",
                column: "TagId");

            migrationBuilder.CreateIndex(
                name: "IX_Employees_BelrorelAccountUserId",
                table: "Employees",
                column: "BelrorelAccountUserId");

            migrationBuilder.CreateIndex(
                name: "IX_Employees_MerchantId",
                table: "Employees",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_GiftCardLedger_GiftCardId_RecordedAt",
                table: "GiftCardLedger",
                columns: new[] { "GiftCardId", "RecordedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_GiftCardLedger_RelatedRefundId",
                table: "GiftCardLedger",
                column: "RelatedRefundId");

            migrationBuilder.CreateIndex(
                name: "IX_GiftCardLedger_RelatedTransactionId",
                table: "GiftCardLedger",
                column: "RelatedTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_GiftCards_IssuedByEmployeeId",
                table: "GiftCards",
                column: "IssuedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_GiftCards_MerchantId_Number",
                table: "GiftCards",
                columns: new[] { "MerchantId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Inventory_LocationId_VariantId",
                table: "Inventory",
                columns: new[] { "LocationId", "VariantId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Locations_MerchantId",
                table: "Locations",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_Merchants_BelrorelAccountId",
                table: "Merchants",
                column: "BelrorelAccountId",
                unique: true,
                filter: "\"BelrorelAccountId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_ModifierGroups_MerchantId",
                table: "ModifierGroups",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_Modifiers_GroupId",
                table: "Modifiers",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductBarcodes_VariantId",
                table: "ProductBarcodes",
                column: "VariantId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductImages_ProductId",
                table: "ProductImages",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_CategoryId",
                table: "Products",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_MerchantId_Sku",
                table: "Products",
                columns: new[] { "MerchantId", "Sku" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Products_TaxClassId",
                table: "Products",
                column: "TaxClassId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductVariants_ProductId",
                table: "ProductVariants",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_QuickKeyPages_LocationId_Position",
                table: "QuickKeyPages",
                columns: new[] { "LocationId", "Position" });

            migrationBuilder.CreateIndex(
                name: "IX_QuickKeyPages_MerchantId",
                table: "QuickKeyPages",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_QuickKeys_PageId_Slot",
                table: "QuickKeys",
                columns: new[] { "PageId", "Slot" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_QuickKeys_ProductId",
                table: "QuickKeys",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_QuickKeys_VariantId",
                table: "QuickKeys",
                column: "VariantId");

            migrationBuilder.CreateIndex(
                name: "IX_RefundLineItems_OriginalLineItemId",
                table: "RefundLineItems",
                column: "OriginalLineItemId");

            migrationBuilder.CreateIndex(
                name: "IX_RefundLineItems_RefundId",
                table: "RefundLineItems",
                column: "RefundId");

            migrationBuilder.CreateIndex(
                name: "IX_RefundPayments_GiftCardId",
                table: "RefundPayments",
                column: "GiftCardId");

            migrationBuilder.CreateIndex(
                name: "IX_RefundPayments_OriginalPaymentId",
                table: "RefundPayments",
                column: "OriginalPaymentId");

            migrationBuilder.CreateIndex(
                name: "IX_RefundPayments_RefundId",
                table: "RefundPayments",
                column: "RefundId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_ApprovedByEmployeeId",
                table: "Refunds",
                column: "ApprovedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_CustomerId",
                table: "Refunds",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_EmployeeId",
                table: "Refunds",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_LocationId",
                table: "Refunds",
                column: "LocationId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_MerchantId",
                table: "Refunds",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_OriginalTransactionId",
                table: "Refunds",
                column: "OriginalTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_ShiftId",
                table: "Refunds",
                column: "ShiftId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_TerminalId",
                table: "Refunds",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_EmployeeId",
                table: "Sessions",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_TerminalId",
                table: "Sessions",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_Token",
                table: "Sessions",
                column: "Token",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Shifts_ClosedByEmployeeId",
                table: "Shifts",
                column: "ClosedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_Shifts_MerchantId",
                table: "Shifts",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_Shifts_OpenedByEmployeeId",
                table: "Shifts",
                column: "OpenedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_Shifts_TerminalId",
                table: "Shifts",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_RecordedByEmployeeId",
                table: "StockMovements",
                column: "RecordedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_RelatedRefundId",
                table: "StockMovements",
                column: "RelatedRefundId");

            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_RelatedTransactionId",
                table: "StockMovements",
                column: "RelatedTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_StoreCreditAccounts_MerchantId",
                table: "StoreCreditAccounts",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_StoreCreditLedger_CustomerId_RecordedAt",
                table: "StoreCreditLedger",
                columns: new[] { "CustomerId", "RecordedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_StoreCreditLedger_RelatedRefundId",
                table: "StoreCreditLedger",
                column: "RelatedRefundId");

            migrationBuilder.CreateIndex(
                name: "IX_StoreCreditLedger_RelatedTransactionId",
                table: "StoreCreditLedger",
                column: "RelatedTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_SyncIdempotencyRecords_ExpiresAt",
                table: "SyncIdempotencyRecords",
                column: "ExpiresAt");

            migrationBuilder.CreateIndex(
                name: "IX_Tags_MerchantId",
                table: "Tags",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_TaxClasses_MerchantId",
                table: "TaxClasses",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_TaxClassRates_TaxRateId",
                table: "TaxClassRates",
                column: "TaxRateId");

            migrationBuilder.CreateIndex(
                name: "IX_TaxRates_MerchantId",
                table: "TaxRates",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_TenderHolds_ConsumedByTransactionId",
                table: "TenderHolds",
                column: "ConsumedByTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_TenderHolds_CustomerId",
                table: "TenderHolds",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_TenderHolds_EmployeeId",
                table: "TenderHolds",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_TenderHolds_GiftCardId",
                table: "TenderHolds",
                column: "GiftCardId");

            migrationBuilder.CreateIndex(
                name: "IX_TenderHolds_MerchantId",
                table: "TenderHolds",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_TenderHolds_TerminalId",
                table: "TenderHolds",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_TerminalCredentials_MerchantId",
                table: "TerminalCredentials",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_TerminalCredentials_TerminalId",
                table: "TerminalCredentials",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_TerminalCredentials_TokenHash",
                table: "TerminalCredentials",
                column: "TokenHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Terminals_LocationId",
                table: "Terminals",
                column: "LocationId");

            migrationBuilder.CreateIndex(
                name: "IX_Terminals_MerchantId_Number",
                table: "Terminals",
                columns: new[] { "MerchantId", "Number" },
                unique: true,
                filter: "\"Number\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_TimePunches_EmployeeId_OccurredAt",
                table: "TimePunches",
                columns: new[] { "EmployeeId", "OccurredAt" });

            migrationBuilder.CreateIndex(
                name: "IX_TimePunches_LocationId",
                table: "TimePunches",
                column: "LocationId");

            migrationBuilder.CreateIndex(
                name: "IX_TimePunches_MerchantId_OccurredAt",
                table: "TimePunches",
                columns: new[] { "MerchantId", "OccurredAt" });

            migrationBuilder.CreateIndex(
                name: "IX_TimePunches_TerminalId",
                table: "TimePunches",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionAdjustments_ApprovedByEmployeeId",
                table: "TransactionAdjustments",
                column: "ApprovedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionAdjustments_RecordedByEmployeeId",
                table: "TransactionAdjustments",
                column: "RecordedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionAdjustments_RefundId",
                table: "TransactionAdjustments",
                column: "RefundId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionAdjustments_TransactionId",
                table: "TransactionAdjustments",
                column: "TransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionDiscounts_ApprovedByEmployeeId",
                table: "TransactionDiscounts",
                column: "ApprovedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionDiscounts_TransactionId",
                table: "TransactionDiscounts",
                column: "TransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionLineDiscounts_ApprovedByEmployeeId",
                table: "TransactionLineDiscounts",
                column: "ApprovedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionLineDiscounts_LineItemId",
                table: "TransactionLineDiscounts",
                column: "LineItemId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionLineItems_GiftCardId",
                table: "TransactionLineItems",
                column: "GiftCardId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionLineItems_PriceOverrideApprovedByEmployeeId",
                table: "TransactionLineItems",
                column: "PriceOverrideApprovedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionLineItems_TransactionId",
                table: "TransactionLineItems",
                column: "TransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionLineModifiers_LineItemId",
                table: "TransactionLineModifiers",
                column: "LineItemId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionLineTaxes_LineItemId",
                table: "TransactionLineTaxes",
                column: "LineItemId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionPayments_ApprovedByEmployeeId",
                table: "TransactionPayments",
                column: "ApprovedByEmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionPayments_TransactionId",
                table: "TransactionPayments",
                column: "TransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_CustomerId",
                table: "Transactions",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_EmployeeId",
                table: "Transactions",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_LocationId",
                table: "Transactions",
                column: "LocationId");

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_MerchantId",
                table: "Transactions",
                column: "MerchantId");

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_ShiftId",
                table: "Transactions",
                column: "ShiftId");

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_TerminalId",
                table: "Transactions",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionTaxes_TransactionId",
                table: "TransactionTaxes",
                column: "TransactionId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables near the top are dropped first. Moving a table above one that still
            // references it makes that drop fail with a dependency error, and the rollback stops
            // at that statement.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "BooksOutbox");

            migrationBuilder.DropTable(
                name: "BundleComponents");

            migrationBuilder.DropTable(
                name: "CardPaymentIntentUses");

            migrationBuilder.DropTable(
                name: "CashEvents");

            migrationBuilder.DropTable(
                name: "CatalogChangeLog");

            migrationBuilder.DropTable(
                name: "CustomerAddresses");

            migrationBuilder.DropTable(
                name: "CustomerTags");

            migrationBuilder.DropTable(
                name: "GiftCardLedger");

            migrationBuilder.DropTable(
                name: "Inventory");

            migrationBuilder.DropTable(
                name: "MerchantSubscriptions");

            migrationBuilder.DropTable(
                name: "Modifiers");

            migrationBuilder.DropTable(
                name: "BelrorelAccountDeletionNotices");

            migrationBuilder.DropTable(
                name: "ProductBarcodes");

            migrationBuilder.DropTable(
                name: "ProductImages");

            migrationBuilder.DropTable(
                name: "QuickKeys");

            migrationBuilder.DropTable(
                name: "RefundLineItems");

            migrationBuilder.DropTable(
                name: "RefundPayments");

            migrationBuilder.DropTable(
                name: "Sessions");

            migrationBuilder.DropTable(
                name: "StockMovements");

            migrationBuilder.DropTable(
                name: "StoreCreditAccounts");

            migrationBuilder.DropTable(
                name: "StoreCreditLedger");

            migrationBuilder.DropTable(
                name: "SyncIdempotencyRecords");

            migrationBuilder.DropTable(
                name: "TaxClassRates");

            migrationBuilder.DropTable(
                name: "TenderHolds");

            migrationBuilder.DropTable(
                name: "TerminalCredentials");

            migrationBuilder.DropTable(
                name: "TimePunches");

            migrationBuilder.DropTable(
                name: "TransactionAdjustments");

            migrationBuilder.DropTable(
                name: "TransactionDiscounts");

            migrationBuilder.DropTable(
                name: "TransactionLineDiscounts");

            migrationBuilder.DropTable(
                name: "TransactionLineModifiers");

            migrationBuilder.DropTable(
                name: "TransactionLineTaxes");

            migrationBuilder.DropTable(
                name: "TransactionTaxes");

            // A new table added to the schema needs its drop placed above every table it points to
            // and below every table that points to it. Placing it anywhere else only works while
            // no such keys exist.
            migrationBuilder.DropTable(
                name: "Tags");

            migrationBuilder.DropTable(
                name: "ModifierGroups");

            migrationBuilder.DropTable(
                name: "ProductVariants");

            migrationBuilder.DropTable(
                name: "QuickKeyPages");

            migrationBuilder.DropTable(
                name: "TransactionPayments");

            migrationBuilder.DropTable(
                name: "TaxRates");

            migrationBuilder.DropTable(
                name: "Refunds");

            migrationBuilder.DropTable(
                name: "TransactionLineItems");

            migrationBuilder.DropTable(
                name: "Products");

            migrationBuilder.DropTable(
                name: "GiftCards");

            migrationBuilder.DropTable(
                name: "Transactions");

            migrationBuilder.DropTable(
                name: "Categories");

            migrationBuilder.DropTable(
                name: "TaxClasses");

            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "Shifts");

            migrationBuilder.DropTable(
                name: "Employees");

            migrationBuilder.DropTable(
                name: "Terminals");

            migrationBuilder.DropTable(
                name: "Locations");

            // Merchants is dropped last, so by this point every other table in this list is
            // already gone and none of them can block this drop.
            migrationBuilder.DropTable(
                name: "Merchants");
        }
    }
}
