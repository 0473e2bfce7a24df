/*
 * Registers the application services, currently one shared no-tax ITaxRates singleton, and returns
 * the collection so registration calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Belrorel.Pos.Application.Sales;

namespace Belrorel.Pos.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // Zero-rated tax registration by default.
        services.AddSingleton<ITaxRates>(NoTaxRates.Instance);
        return services;
    }
}
