/*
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
