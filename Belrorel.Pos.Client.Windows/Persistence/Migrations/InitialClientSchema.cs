/*
 * Reverses the client schema by dropping each table with its own DropTable call, in a fixed
 * sequence. EF Core runs Down when the database is migrated back past this migration, and the
 * SQLite provider turns each call into a DROP TABLE statement. The one rule this code keeps is the
 * order: a table is dropped before any table it may reference, so that no drop leaves a key
 * pointing at a table that is already gone.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Belrorel.Pos.Client.Windows.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialClientSchema : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each name must match the table exactly as it was created, singular forms such as
            // AuditLog and Customer included, because SQLite rejects DROP TABLE for a table that
            // does not exist, and the rollback would stop at that call.
            migrationBuilder.DropTable(
                name: "AuditLog");

            migrationBuilder.DropTable(
                name: "BundleComponent");

            migrationBuilder.DropTable(
                name: "CashEventApprovals");

            migrationBuilder.DropTable(
                name: "CashEvents");

            migrationBuilder.DropTable(
                name: "CatalogSyncCursor");

            migrationBuilder.DropTable(
                name: "CurrentSale");

            migrationBuilder.DropTable(
                name: "CustomerAddress");

            migrationBuilder.DropTable(
                name: "CustomerTag");

            migrationBuilder.DropTable(
                name: "ManualCardEntries");

            migrationBuilder.DropTable(
                name: "OpenPriceProducts");

            migrationBuilder.DropTable(
                name: "OutboxEntries");

            migrationBuilder.DropTable(
                name: "ParkedSales");

            migrationBuilder.DropTable(
                name: "PendingAuditEvents");

            migrationBuilder.DropTable(
                name: "ProductBarcode");

            migrationBuilder.DropTable(
                name: "ProductImage");

            migrationBuilder.DropTable(
                name: "RefundExtras");

            migrationBuilder.DropTable(
                name: "RefundLineItems");

            migrationBuilder.DropTable(
                name: "RefundPayments");

            migrationBuilder.DropTable(
                name: "SaleLineExtras");

            migrationBuilder.DropTable(
                name: "ShiftDenominationCounts");

            migrationBuilder.DropTable(
                name: "StockLevels");

            migrationBuilder.DropTable(
                name: "StoreCreditLedger");

            migrationBuilder.DropTable(
                name: "StoredValuePayments");

            migrationBuilder.DropTable(
                name: "TaxClassRate");

            migrationBuilder.DropTable(
                name: "TillSettings");

            migrationBuilder.DropTable(
                name: "TimePunchRecords");

            migrationBuilder.DropTable(
                name: "TrainingCashEvents");

            migrationBuilder.DropTable(
                name: "TransactionAdjustment");

            migrationBuilder.DropTable(
                name: "TransactionDiscount");

            migrationBuilder.DropTable(
                name: "TransactionLineDiscount");

            migrationBuilder.DropTable(
                name: "TransactionLineModifier");

            migrationBuilder.DropTable(
                name: "TransactionLineTaxes");

            migrationBuilder.DropTable(
                name: "TransactionTaxes");

            // From here on come the tables that the entries above may point to, such as Tag after
            // CustomerTag and Products after ProductBarcode. Moving any of them higher could break
            // the dependents-first order.
            migrationBuilder.DropTable(
                name: "Tag");

            migrationBuilder.DropTable(
                name: "ProductVariants");

            migrationBuilder.DropTable(
                name: "TransactionPayments");

            migrationBuilder.DropTable(
                name: "TaxRate");

            migrationBuilder.DropTable(
                name: "Refunds");

            migrationBuilder.DropTable(
                name: "TransactionLineItems");

            migrationBuilder.DropTable(
                name: "Products");

            migrationBuilder.DropTable(
                name: "Transactions");

            migrationBuilder.DropTable(
                name: "Category");

            migrationBuilder.DropTable(
                name: "TaxClass");

            migrationBuilder.DropTable(
                name: "Customer");

            migrationBuilder.DropTable(
                name: "Shifts");

            migrationBuilder.DropTable(
                name: "Employees");

            migrationBuilder.DropTable(
                name: "Terminals");

            migrationBuilder.DropTable(
                name: "Locations");

            // Merchants is dropped last because it is the root of the sequence: every other table
            // has already been removed before this call.
            migrationBuilder.DropTable(
                name: "Merchants");
        }
    }
}
