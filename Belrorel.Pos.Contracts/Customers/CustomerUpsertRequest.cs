/*
 * The wire payload the till posts when it creates a customer; ids are in their prefixed form.
 */
namespace Belrorel.Pos.Contracts.Customers;

public sealed record CustomerUpsertRequest
{
    public required string Id { get; init; }

    public required string MerchantId { get; init; }

    public string? FirstName { get; init; }

    public string? LastName { get; init; }

    public string? Phone { get; init; }

    public string? Email { get; init; }
}
