/*
 * Holds the idle-lock timeout in minutes and loads or saves it through the till-setting store
 * under one key. Minutes starts at the default, and LoadAsync replaces it with the stored text.
 * SaveAsync writes the setting first and updates Minutes only after the save succeeds.
 */
using System.Globalization;
using Belrorel.Pos.Client.Windows.Persistence;

namespace Belrorel.Pos.Client.Windows.Auth;

/// <summary>
/// The inactivity-lock timeout, persisted as a till setting so it survives restarting the POS.
/// </summary>
/// <remarks>
/// Opens a short-lived context of its own for each load and save.
/// </remarks>
public sealed class InactivityLockSettings
{
    /// <summary>
    /// Used until a load succeeds, and whenever the stored value is missing, unreadable or out of
    /// range.
    /// </summary>
    public const int DefaultMinutes = 5;

    /// <summary>Generous for a busy day, but bounded.</summary>
    public const int MaxMinutes = 240;

    private readonly Func<ClientDbContext> _contextFactory;

    public InactivityLockSettings(Func<ClientDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>Zero means the lock is off.</summary>
    public int Minutes { get; private set; } = DefaultMinutes;

    /// <summary><see cref="TimeSpan.Zero"/> when the lock is off.</summary>
    public TimeSpan Timeout => Minutes > 0 ? TimeSpan.FromMinutes(Minutes) : TimeSpan.Zero;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var db = _contextFactory();
            var value = await TillSetting.GetAsync(db, "lock.inactivityMinutes", cancellationToken);
            // NumberStyles.None accepts only plain digits, so "-3", " 5" or "1,000" fail to parse;
            // a value above 240 also falls back to 5.
            Minutes = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                      && n is not < 0 and <= MaxMinutes
                ? n
                : DefaultMinutes;
        }
        catch (Exception)
        {
            // Any failure while reading the setting, such as the database being unavailable,
            // leaves the lock at the default instead of throwing to the caller.
            Minutes = DefaultMinutes;
        }
    }

    public async Task SaveAsync(int minutes, CancellationToken cancellationToken = default)
    {
        // Uses the same 0 to 240 range that LoadAsync accepts, so any value saved here always
        // reads back unchanged.
        if (minutes is < 0 or > MaxMinutes)
        {
            throw new ArgumentOutOfRangeException(nameof(minutes), $"0 to {MaxMinutes} minutes.");
        }

        await using var db = _contextFactory();
        await TillSetting.SetAsync(db, "lock.inactivityMinutes",
            minutes.ToString(CultureInfo.InvariantCulture), cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        // Set last, so a failed write leaves the in-memory value as it was.
        Minutes = minutes;
    }
}
