/*
 * Matches an entered PIN to an active employee from the local database by checking each
 * candidate's salted hash in memory.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Application.Identity;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Domain.Identity;

namespace Belrorel.Pos.Client.Windows.Auth;

/// <summary>
/// PIN sign-in. The active roster is read from the local employee snapshot; each row's hash is
/// verified against the entry with the per-employee salt. The roster is small, so candidates are
/// read in memory and the right one found by hash verification — there is no PIN index.
/// </summary>
public sealed class PinAuthenticator
{
    private readonly ClientDbContext _context;

    public PinAuthenticator(ClientDbContext context)
    {
        _context = context;
    }

    /// <summary>The employee whose PIN matches, or null for a wrong or retired code (the caller
    /// reports both identically — the specific failure must not be distinguishable on screen).</summary>
    public async Task<Employee?> AuthenticateAsync(string pin, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only entries return null before any database read.
        if (string.IsNullOrWhiteSpace(pin))
        {
            return null;
        }

        // AsNoTracking returns detached rows, so the employee handed back is not tracked by this
        // context.
        var candidates = await _context.Employees.AsNoTracking()
            .Where(e => e.IsActive)
            .ToListAsync(cancellationToken);

        // Candidates are tried in query order and the first whose hash verifies is returned; if
        // none matches, the result is null.
        return candidates.FirstOrDefault(e => PinHasher.Verify(pin, e.PinHash, e.PinSalt));
    }
}
