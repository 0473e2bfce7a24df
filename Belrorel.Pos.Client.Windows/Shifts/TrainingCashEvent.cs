/*
 * Records, in the local database, which cash event identifiers were made in training, as one key
 * column that its configuration class maps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Shifts;

/// <summary>
/// A local cash event from the training data set, so a trainee enters a training shift's count
/// once — from a withdrawal or deposit — rather than from both. The cached cash_events row
/// carries no training flag, so an event made while rehearsing a different run is remembered
/// here, until the day it was logged is closed. Keyed the way later in practice: a batch
/// discarded before the cash up is then rehearsed again, re-using its identifiers.
/// </summary>
public sealed class TrainingCashEvent
{
    public required CashEventId CashEventId { get; init; }
}

public sealed class TrainingCashEventConfiguration : IEntityTypeConfiguration<TrainingCashEvent>
{
    public void Configure(EntityTypeBuilder<TrainingCashEvent> builder)
    {
        // The identifier itself is the key, so each event is held at most once, and saving a
        // second insert of the same identifier fails.
        builder.HasKey(e => e.CashEventId);
    }
}
