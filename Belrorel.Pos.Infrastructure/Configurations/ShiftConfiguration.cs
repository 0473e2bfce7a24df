/*
 * Adds two text columns to the shift table that the Shift class does not declare. Code reaches
 * them by name through the constants here. EF stores the JSON as plain strings and never parses
 * it; serializing and reading the denomination lists is left to the calling code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Shifts;

namespace Belrorel.Pos.Infrastructure.Configurations;

/// <summary>
/// EF mapping for <see cref="Shift"/>.
///
/// Wires the two denormalised JSON-array shadow columns holding the opening and closing cash denominations as plain
/// string columns alongside the row.
/// </summary>
public sealed class ShiftConfiguration : IEntityTypeConfiguration<Shift>
{
    /// <summary>Shadow property for the denormalised JSON-array '<c>OpeningDenominationsJson</c>' column kept outside <see cref="Shift"/>.</summary>
    public const string OpeningDenominationsJson = "OpeningDenominationsJson";

    /// <summary>Shadow property for the denormalised JSON-array '<c>ClosingDenominationsJson</c>' column.</summary>
    public const string ClosingDenominationsJson = "ClosingDenominationsJson";

    public void Configure(EntityTypeBuilder<Shift> builder)
    {
        // Capped at 2000 characters, so denomination JSON longer than that does not fit the
        // column.
        builder.Property<string>(OpeningDenominationsJson)
            .HasMaxLength(2000);
        // A string shadow property with no IsRequired call, so a shift can store NULL here.
        builder.Property<string>(ClosingDenominationsJson)
            .HasMaxLength(2000);
    }
}
