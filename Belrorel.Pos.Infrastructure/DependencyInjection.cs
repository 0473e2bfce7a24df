/*
 * Registers PosDbContext with a scoped context and scoped options. It picks Npgsql when the "Pos"
 * connection string is non-blank and the in-memory provider otherwise. The blank check runs once
 * up front to fail at startup. It runs again inside the options callback, which builds each
 * scope's options. The caller decides, through allowInMemoryFallback, whether the in-memory path
 * is permitted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Belrorel.Pos.Infrastructure;

/// <summary>
/// Registration of all infrastructure services. Bundles EF Core, the PostgreSQL provider
/// and the DbContext lifetime under one entry point consumed by the API host.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Name of the configuration key that holds the connection string
    /// (<c>ConnectionStrings:Pos</c> in appsettings).
    /// </summary>
    public const string PosConnectionStringName = "Pos";

    /// <summary>
    /// Registers EF Core against PostgreSQL when <c>ConnectionStrings:Pos</c> is
    /// configured, otherwise falls back to the EF Core in-memory provider — but
    /// ONLY when <paramref name="allowInMemoryFallback"/> is <c>true</c> (i.e. the
    /// host is in the Development environment).
    /// </summary>
    /// <remarks>
    /// Throws when PostgreSQL is not configured and the fallback is not allowed,
    /// so a production deployment can never silently run against the non-transactional
    /// in-memory store.
    /// </remarks>
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration,
        bool allowInMemoryFallback)
    {
        // GetConnectionString reads the ConnectionStrings section, so this is
        // ConnectionStrings:Pos, and it is null when the key is absent.
        string? connectionString = configuration.GetConnectionString(PosConnectionStringName);

        // A whitespace-only string counts as missing. So "  " with the fallback disallowed throws
        // here, before any context is resolved.
        if (string.IsNullOrWhiteSpace(connectionString) && !allowInMemoryFallback)
        {
            throw new System.InvalidOperationException(
                $"ConnectionStrings:{PosConnectionStringName} is not configured. "
                + "The in-memory database fallback is only available in the Development environment.");
        }

        services.AddDbContext<PosDbContext>(
            options =>
            {
                // This uses the captured string and the same test as the guard, so a blank value
                // can only reach this branch when the fallback was allowed.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    // Every context built with this name in the process shares one store, so data
                    // persists across scopes until the process ends.
                    options.UseInMemoryDatabase(InMemoryDatabaseName);
                }
                else
                {
                    options.UseNpgsql(connectionString);
                }
            },
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);

        // The same collection is returned so registrations can be chained.
        return services;
    }

    /// <summary>
    /// Shared name for the fallback in-memory database so the host and tests hit the
    /// same store by default.
    /// </summary>
    public const string InMemoryDatabaseName = "pos-dev";
}
