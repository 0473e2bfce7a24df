/*
 * Holds how long network printer calls may take to connect, write and get a status reply.
 */
namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

/// <summary>
/// Network printer timeouts. <see cref="Default"/> allows 3 seconds to connect, 10 seconds
/// to write, and 1.5 seconds to wait for a status reply.
/// </summary>
public sealed record NetworkPrinterTimeouts
{
    public TimeSpan Connect { get; init; } = TimeSpan.FromSeconds(3);

    public TimeSpan Write { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long to wait for the printer to answer a status poll.</summary>
    public TimeSpan Status { get; init; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// One shared instance with the defaults; its init-only properties keep it from being changed
    /// after creation.
    /// </summary>
    public static readonly NetworkPrinterTimeouts Default = new();
}
