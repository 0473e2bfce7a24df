/*
 * Fetches the full catalogue, the catalogue changes since a cursor, and the stock levels as JSON
 * over HTTP. Each call creates the same named client from the factory, so the base address and
 * handlers come from that client's registration. The snapshot and delta calls turn a null body
 * into an exception, while the stock call passes null through.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Belrorel.Pos.Contracts.Inventory;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Sync;

public interface ICatalogApiClient
{
    Task<CatalogSyncResponse> GetSnapshotAsync(MerchantId merchantId, CancellationToken cancellationToken);

    /// <summary>
    /// The cursor, the merchant id and the page size are put into the query string as they are.
    /// </summary>
    Task<CatalogSyncResponse> GetDeltaAsync(
        MerchantId merchantId, string sinceCursor, int pageSize, CancellationToken cancellationToken);

    /// <summary>
    /// The shop's stock levels, for the catalogue's availability overlay.
    /// Optional: service doubles that know nothing of stock rely on this
    /// null default — availability then simply mirrors the catalogue flag.
    /// </summary>
    Task<StockLevelsResponse?> GetStockLevelsAsync(CancellationToken cancellationToken)
        => Task.FromResult<StockLevelsResponse?>(null);
}

public sealed class CatalogApiClient : ICatalogApiClient
{
    private readonly IHttpClientFactory _httpClientFactory;

    public CatalogApiClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<CatalogSyncResponse> GetSnapshotAsync(MerchantId merchantId, CancellationToken cancellationToken)
    {
        // The relative path resolves against the base address set for this named client.
        var client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        // GetFromJsonAsync throws HttpRequestException on a non-success status and returns null
        // for a JSON null body.
        var response = await client.GetFromJsonAsync<CatalogSyncResponse>(
            $"/api/v1/sync/snapshot?merchantId={merchantId}",
            cancellationToken);

        // Callers therefore never receive null from this method.
        return response ?? throw new InvalidOperationException("Snapshot response was empty.");
    }

    public async Task<CatalogSyncResponse> GetDeltaAsync(
        MerchantId merchantId, string sinceCursor, int pageSize, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        var response = await client.GetFromJsonAsync<CatalogSyncResponse>(
            $"/api/v1/sync/delta?merchantId={merchantId}&since={sinceCursor}&pageSize={pageSize}",
            cancellationToken);

        return response ?? throw new InvalidOperationException("Delta response was empty.");
    }

    public async Task<StockLevelsResponse?> GetStockLevelsAsync(CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("Belrorel.Pos.Sync");
        // Unlike the catalogue calls, a null body is returned as null here, the same as the
        // interface default.
        return await client.GetFromJsonAsync<StockLevelsResponse>(
            "/api/v1/inventory/levels",
            cancellationToken);
    }
}
