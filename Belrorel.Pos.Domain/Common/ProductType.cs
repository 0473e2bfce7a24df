/*
 * Kinds of product. Bundle marks the products that carry BundleComponent rows.
 */
namespace Belrorel.Pos.Domain.Common;

public enum ProductType
{
    Physical = 1,
    Service = 2,
    Digital = 3,
    Bundle = 4,
}
