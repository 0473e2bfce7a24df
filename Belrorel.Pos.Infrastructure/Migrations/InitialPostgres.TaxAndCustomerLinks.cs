/*
 * Extends the tax and customer schema and seeds fixed reference rows. Up adds two columns, then
 * creates the customer–tag and tax class–rate link tables, each keyed on both ids with cascading
 * foreign keys. It then inserts the seed rows, fills the new JSON column for four existing tax
 * groups and indexes the second key column of each link table. The order matters: seeded links can
 * only be inserted once the table, their classes and the referenced rates all exist. Down undoes
 * this in reverse, dropping the link tables before deleting seeded rows and removing the added
 * columns last.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Belrorel.Pos.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261210183051_InitialPostgres")]
    public partial class InitialPostgres : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows take the declared default. The
            // UpdateData calls below store an empty JSON array for four known groups; any other
            // pre-existing group keeps the default.
            migrationBuilder.AddColumn<string>(
                name: "DefaultTaxRatesJson",
                table: "TaxGroups",
                type: "text",
                nullable: false,
                defaultValue: "");

            // Nullable, so existing tax classes get null and need no backfill; values are capped
            // at 500 characters.
            migrationBuilder.AddColumn<string>(
                name: "ReceiptMemo",
                table: "TaxClasses",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true);

            // A many-to-many link between customers and tags with no payload columns.
            migrationBuilder.CreateTable(
                name: "CustomerTags",
                columns: table => new
                {
                    CustomerId = table.Column<string>(type: "character varying(36)", maxLength: 36, nullable: false),
                    TagId = table.Column<string>(type: "character varying(36)", maxLength: 36, nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each tag at most once per customer. Because
                    // CustomerId leads the key, lookups by customer can use it, but lookups by tag
                    // need the separate TagId index created below.
                    table.PrimaryKey("PK_CustomerTags", x => new { x.CustomerId, x.TagId });
                    // Deleting a customer removes all of its tag links.
                    table.ForeignKey(
                        name: "FK_CustomerTags_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a tag likewise removes its links from every customer.
                    table.ForeignKey(
                        name: "FK_CustomerTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links tax classes to tax rates. Each link carries its own lock flag and sort
            // position, so the same rate can be ordered or locked differently under different
            // classes.
            migrationBuilder.CreateTable(
                name: "TaxClassRates",
                columns: table => new
                {
                    TaxClassId = table.Column<string>(type: "character varying(36)", maxLength: 36, nullable: false),
                    TaxRateId = table.Column<string>(type: "character varying(36)", maxLength: 36, nullable: false),
                    IsLocked = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // A rate can be attached to a given class only once.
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

            // A top-level category with no parent. Every timestamp is a fixed constant rather than
            // the current time, so the inserted values are the same on every run.
            migrationBuilder.InsertData(
                table: "Categories",
                columns: new[] { "Id", "Code", "ColorHex", "CreatedAt", "Description", "DisplayOrder", "EnablePrice", "IconKey", "IsActive", "MetadataJson", "Name", "ParentCategoryId", "ProductMasterGtin", "ProductMasterMpn", "UpdatedAt" },
                values: new object[] { "cat-nonfiscal", null, null, new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, 9997, true, null, true, "{}", "Non-Fiscal / Nicht-Steuerfinanziert", null, null, null, new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) });

            // An internal anonymous customer with all counters and TotalSpent at zero and no
            // group, so it starts with no purchase history.
            migrationBuilder.InsertData(
                table: "Customers",
                columns: new[] { "Id", "BirthDate", "City", "Company", "CompletedTaskCount", "CreatedAt", "CustomerGroupId", "Email", "FirstName", "IsVatLiable", "ItemsBought", "LastName", "LastPurchaseDate", "Notes", "Phone", "PostalCode", "Street", "TotalCancellations", "TotalReturns", "TotalSpent", "UpdatedAt", "UpdatedByUserId", "UpdatedByUserName", "ValidationStatus", "VatId", "VisitCount" },
                values: new object[] { "cust-bar-internal", null, null, null, 0, new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, null, "Internal POS", false, 0, "Anonymous", null, null, null, null, null, 0, 0, 0m, new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, null, 0, null, 0 });

            // ReceiptMemo must already exist here, which is why the column is added before this
            // insert.
            migrationBuilder.InsertData(
                table: "TaxClasses",
                columns: new[] { "Id", "CreatedAt", "Description", "Name", "ReceiptMemo", "UpdatedAt" },
                values: new object[,]
                {
                    { "class-international", new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, "International Goods (incl. non-EU / export)", "1:1_export", new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) },
                    { "class-nonfiscal", new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, "Non-Fiscal / Nicht-Steuerfinanziert", "0%", new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) },
                    { "class-service", new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, "Digital Services (incl. EU B2C)", "Steuerkennzeichen_Buchhaltung", new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) }
                });

            // These updates touch only rows that already exist under the listed ids; they replace
            // the column default with an empty JSON array.
            migrationBuilder.UpdateData(
                table: "TaxGroups",
                keyColumn: "Id",
                keyValue: "tg-eu-service",
                column: "DefaultTaxRatesJson",
                value: "[]");

            migrationBuilder.UpdateData(
                table: "TaxGroups",
                keyColumn: "Id",
                keyValue: "tg-export-intl",
                column: "DefaultTaxRatesJson",
                value: "[]");

            migrationBuilder.UpdateData(
                table: "TaxGroups",
                keyColumn: "Id",
                keyValue: "tg-nonfiscal",
                column: "DefaultTaxRatesJson",
                value: "[]");

            migrationBuilder.UpdateData(
                table: "TaxGroups",
                keyColumn: "Id",
                keyValue: "tg-primary-destination",
                column: "DefaultTaxRatesJson",
                value: "[]");

            // The new group supplies DefaultTaxRatesJson explicitly instead of relying on the
            // column default.
            migrationBuilder.InsertData(
                table: "TaxGroups",
                columns: new[] { "Id", "CreatedAt", "DefaultTaxRatesJson", "Description", "Name", "UpdatedAt" },
                values: new object[] { "tg-local-shop", new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), "[]", "Global Domestic Storefront Profile", "Local Shop Profile", new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) });

            // Each TaxRateId must already exist in TaxRates, otherwise the foreign key rejects the
            // insert. Ordering by SortOrder gives class-service the sequence eu-oss-fr (0,
            // unlocked) then dac7-de (1, locked). class-international gets one locked rate, and
            // class-nonfiscal gets no link.
            migrationBuilder.InsertData(
                table: "TaxClassRates",
                columns: new[] { "TaxClassId", "TaxRateId", "IsLocked", "SortOrder" },
                values: new object[,]
                {
                    { "class-international", "rate-export-zero", true, 0 },
                    { "class-service", "dac7-de", true, 1 },
                    { "class-service", "eu-oss-fr", false, 0 }
                });

            // Supports lookups by tag and the cascading delete from Tags, which the composite key
            // cannot serve.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerTags_TagId",
                table: "CustomerTags",
                column: "TagId");

            // Supports the same role for rates, so deleting a rate can find its links without a
            // full scan.
            migrationBuilder.CreateIndex(
                name: "IX_TaxClassRates_TaxRateId",
                table: "TaxClassRates",
                column: "TaxRateId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The link tables are dropped first, so no remaining rows reference the seeded
            // customer or classes when those are deleted below.
            migrationBuilder.DropTable(
                name: "CustomerTags");

            migrationBuilder.DropTable(
                name: "TaxClassRates");

            // Removes only the seeded category; other categories are untouched.
            migrationBuilder.DeleteData(
                table: "Categories",
                keyColumn: "Id",
                keyValue: "cat-nonfiscal");

            migrationBuilder.DeleteData(
                table: "Customers",
                keyColumn: "Id",
                keyValue: "cust-bar-internal");

            // This runs after TaxClassRates is gone, so it does not rely on the cascade to clear
            // the links.
            migrationBuilder.DeleteData(
                table: "TaxClasses",
                keyColumn: "Id",
                keyValue: "class-international");

            migrationBuilder.DeleteData(
                table: "TaxClasses",
                keyColumn: "Id",
                keyValue: "class-nonfiscal");

            migrationBuilder.DeleteData(
                table: "TaxClasses",
                keyColumn: "Id",
                keyValue: "class-service");

            // Only the inserted group is deleted. The four groups changed by UpdateData stay, and
            // their values disappear when the column is dropped next.
            migrationBuilder.DeleteData(
                table: "TaxGroups",
                keyColumn: "Id",
                keyValue: "tg-local-shop");

            // Dropping the column discards the stored empty arrays, so Down needs no reverse
            // UpdateData.
            migrationBuilder.DropColumn(
                name: "DefaultTaxRatesJson",
                table: "TaxGroups");

            // Runs after the seeded classes are deleted; any memo text on the remaining classes is
            // lost.
            migrationBuilder.DropColumn(
                name: "ReceiptMemo",
                table: "TaxClasses");
        }
    }
}
