/*
 * Creates a PosDbContext on the Npgsql provider without any host or dependency injection, and
 * picks the connection string from the environment on each call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Belrorel.Pos.Infrastructure;

/// <summary>
/// How `dotnet ef` builds the context at design time. The connection string
/// is read from BELROREL_POS_DESIGN_CONNECTION, falling back to a local
/// default when it is unset or blank.
/// </summary>
public sealed class PosDbContextDesignTimeFactory : IDesignTimeDbContextFactory<PosDbContext>
{
    private const string DefaultConnection =
        "Host=localhost;Port=5432;Database=belrorel_pos;Username=postgres;Password=postgres";

    public PosDbContext CreateDbContext(string[] args)
    {
        var connectionString =
            Environment.GetEnvironmentVariable("BELROREL_POS_DESIGN_CONNECTION");

        // IsNullOrWhiteSpace treats an unset variable, an empty value and one of only spaces
        // alike, so any of them selects DefaultConnection. The args array is not used.
        var options = new DbContextOptionsBuilder<PosDbContext>()
            .UseNpgsql(string.IsNullOrWhiteSpace(connectionString) ? DefaultConnection : connectionString)
            .Options;

        return new PosDbContext(options);
    }
}
