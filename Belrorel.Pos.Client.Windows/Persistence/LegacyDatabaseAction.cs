/*
 * Names what was done with a legacy database: nothing, deleted, or backed up and then deleted.
 */
using Microsoft.Data.Sqlite;

namespace Belrorel.Pos.Client.Windows.Persistence;

internal enum LegacyDatabaseAction
{
    None,
    Deleted,
    BackedUpAndDeleted,
}
