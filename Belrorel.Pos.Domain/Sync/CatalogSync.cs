/*
 * Names the entity kinds and the upsert-or-delete operations for catalog change records, numbered
 * from 1.
 */
namespace Belrorel.Pos.Domain.Sync;

public enum CatalogEntityType
{
    Product = 1,
    ProductVariant = 2,
    ProductBarcode = 3,
    Category = 4,
    TaxRate = 5,
    TaxClass = 6,
    Employee = 7,
    StoreSettings = 8,
    Customer = 9,
    QuickKeys = 10,
}

public enum CatalogChangeOperation
{
    Upsert = 1,
    Delete = 2,
}
