/*
 * Registers model-wide value conversions on EF Core's ModelConfigurationBuilder, so every property
 * of these types is converted without setup on each entity. Money, Currency and IdempotencyKey get
 * fixed converters. Typed IDs are found by reflection, and each gets a PrefixedIdConverter closed
 * over its own type. Register belongs in a DbContext's ConfigureConventions override, where EF
 * Core supplies the builder before the model is built.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Infrastructure.Conversions;

/// <summary>
/// Global EF Core conventions.
/// 
/// Rules enforced:
/// - Money → long (minor units, never decimal)
/// - Currency → string (ISO code)
/// - IdempotencyKey → its own converter
/// - All typed IDs → bytes via PrefixedIdConverter
/// </summary>
public static class PosConventions
{
    /// <summary>
    /// Only value types in the assembly that declares IPrefixedId are scanned, so an ID struct
    /// defined in another assembly gets no converter here.
    /// </summary>
    public static void Register(ModelConfigurationBuilder builder)
    {
        // Money → minor-unit bigint
        builder.Properties<Money>()
            .HaveConversion<MoneyToLongConverter>();

        // Currency → ISO string
        builder.Properties<Currency>()
            .HaveConversion<CurrencyToStringConverter>();

        // Idempotency keys → their own converter
        builder.Properties<IdempotencyKey>()
        .HaveConversion<IdempotencyKeyConverter>();

        // All typed IDs: each concrete struct implementing IPrefixedId
        // is registered at its own type.
        foreach (var idType in typeof(IPrefixedId).Assembly.GetTypes()
            .Where(t => t.IsValueType && !t.IsAbstract && typeof(IPrefixedId).IsAssignableFrom(t)))
        {
            // Build the converter with the value type as its TModel
            var converterType =
                typeof(PrefixedIdConverter<>).MakeGenericType(idType);

            // Register with ModelConfigurationBuilder at the exact ID type
            builder.Properties(idType)
                .HaveConversion(converterType);
        }
    }
}
