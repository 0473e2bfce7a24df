/*
 * Builds the context for EF Core design-time commands such as migrations. It ignores args and
 * opens a fixed relative SQLite file in the tool's working directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Belrorel.Pos.Client.Windows.Persistence;

/// <summary>
/// Lets EF Core tooling construct <see cref="ClientDbContext"/> without booting the WPF host.
/// </summary>
public sealed class ClientDbContextDesignTimeFactory : IDesignTimeDbContextFactory<ClientDbContext>
{
    public ClientDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<ClientDbContext>()
            .UseSqlite("Data Source=client-design.db")
            .Options;

        return new ClientDbContext(options);
    }
}
