/*
 * PIN login exchange: the terminal sends merchant, terminal and PIN, and gets back a token with
 * the employee's identity, role and expiry time.
 */
namespace Belrorel.Pos.Contracts.Identity;

public sealed record PinLoginRequest
{
    public required string MerchantId { get; init; }
    public required string TerminalId { get; init; }
    public required string Pin { get; init; }
}

public sealed record PinLoginResponse
{
    public required string Token { get; init; }
    public required string EmployeeId { get; init; }
    public required string DisplayName { get; init; }
    public required string Role { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}
