/*
 * Defines the Entity Framework Core entity and mapping that store one shift's opening and closing
 * denomination counts as two nullable JSON strings. The table's key is the shift id, so each shift
 * has at most one row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Primitives;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Shifts;

/// <summary>
/// The cash-denomination breakdown attached to one shift: the bills and coins counted into the drawer at
/// open and out at close, stored as the JSON arrays the drawer view worked out. Kept beside the shift
/// rather than inside it, so a shift that was never denominated has no row at all rather than a row whose
/// two columns are empty.
/// </summary>
public sealed class ShiftDenominationCount
{
    public required ShiftId ShiftId { get; init; }

    public string? OpeningJson { get; set; }

    public string? ClosingJson { get; set; }
}

public sealed class ShiftDenominationCountConfiguration : IEntityTypeConfiguration<ShiftDenominationCount>
{
    public void Configure(EntityTypeBuilder<ShiftDenominationCount> builder)
    {
        // Because the shift id is the only key, adding a second row for the same shift breaks the
        // key's uniqueness rule instead of making a second breakdown.
        builder.HasKey(c => c.ShiftId);

        // Each column holds at most 2000 characters, so a serialized breakdown must fit inside
        // that length.
        builder.Property(c => c.OpeningJson).HasMaxLength(2000);
        builder.Property(c => c.ClosingJson).HasMaxLength(2000);
    }
}
