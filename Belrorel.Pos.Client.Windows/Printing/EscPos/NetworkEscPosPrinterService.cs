/*
 * Prints a receipt by opening a TCP connection to the printer's host and port, optionally asking
 * for its real-time status on that same socket, then writing the whole job, half-closing the
 * socket and briefly draining replies before reporting success. SendAsync and GetStatusAsync share
 * ConnectAsync, which turns timeouts and socket errors into PrinterException with a cashier
 * message. They also share QueryStatusAsync, which builds a PrinterStatus from up to three
 * one-byte AskAsync replies. Every outcome, including cancellation and dropped connections, comes
 * back as a PrintResult or PrinterStatus rather than an exception, and each call opens and
 * disposes its own socket.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Belrorel.Pos.Client.Windows.Printing.EscPos;

/// <summary>
/// Sends ESC/POS jobs to an Ethernet (network) receipt printer over a raw TCP
/// socket — port 9100 is the usual "raw print" port that network receipt
/// printers listen on. Implements <see cref="IEscPosTransport"/> so it plugs
/// into the existing print pipeline.
/// </summary>
/// <remarks>
/// The device is identified by its address (host:port).
///
/// The real-time ESC/POS status bytes (DLE EOT) are the status check for a
/// TCP printer, queried on the same socket before the receipt is sent.
///
/// A connection that accepts but reports no status bytes is reported as
/// reachable with unknown paper status, and the job is still sent.
/// </remarks>
public sealed class NetworkEscPosPrinterService : IEscPosTransport
{
    private readonly ILogger? _logger;
    private readonly NetworkPrinterTimeouts _timeouts;
    /// <summary>
    /// Opens the socket for a host, port and token; it defaults to ConnectSocketAsync, and
    /// ConnectAsync always wraps it with the connect timeout.
    /// </summary>
    private readonly Func<string, int, CancellationToken, Task<Socket>> _connect;

    public NetworkEscPosPrinterService(
        string host,
        int port,
        ILogger? logger = null,
        NetworkPrinterTimeouts? timeouts = null)
        : this(host, port, logger, timeouts, null)
    {
    }

    /// <summary>Test seam: the seam supplies the connection (loopback fake).</summary>
    internal NetworkEscPosPrinterService(
        string host,
        int port,
        ILogger? logger,
        NetworkPrinterTimeouts? timeouts,
        Func<string, int, CancellationToken, Task<Socket>>? connect)
    {
        // Trimmed so stray spaces in a configured address don't end up in the connect call or in
        // DisplayName.
        Host = host.Trim();
        Port = port;
        _logger = logger;
        _timeouts = timeouts ?? NetworkPrinterTimeouts.Default;
        // Missing timeouts fall back to NetworkPrinterTimeouts.Default, and a missing connector
        // falls back to a real TCP connect.
        _connect = connect ?? ConnectSocketAsync;
    }

    public string Host { get; }
    public int Port { get; }
    public string DisplayName => $"{Host}:{Port}";

    /// <summary>
    /// The status check is on by default; the four-argument overload lets a caller skip it.
    /// </summary>
    public Task<PrintResult> SendAsync(byte[] job, string jobName, CancellationToken cancellationToken) =>
        SendAsync(job, jobName, true, cancellationToken);

    public async Task<PrintResult> SendAsync(byte[] job, string jobName, bool checkStatusFirst, CancellationToken cancellationToken)
    {
        Socket? socket = null;
        try
        {
            socket = await ConnectAsync(cancellationToken);

            // With checkStatusFirst false, status stays null and the job is sent without a check;
            // a null from QueryStatusAsync, meaning no status reply, also lets the job through.
            var status = checkStatusFirst ? await QueryStatusAsync(socket, cancellationToken) : null;
            // Only a reply saying the printer can't print blocks the job, and the message built by
            // QueryStatusAsync becomes the failure text.
            if (status is not null && !status.CanPrint)
            {
                _logger?.LogWarning(
                    "Printer {Printer} not ready for {Job}: {Status}", DisplayName, jobName, status.Message);
                return PrintResult.Failure(status.Message, status);
            }

            // Whole job, every byte — TCP is a stream, a short write would
            // silently truncate the receipt. SocketFlags.None send loop with a
            // hard ceiling in case the printer stops reading.
            using (var writeGuard = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // This limit covers the whole send loop, not each individual send.
                writeGuard.CancelAfter(_timeouts.Write);
                try
                {
                    var written = 0;
                    while (written < job.Length)
                    {
                        // SendAsync may accept fewer bytes than offered, so written advances by
                        // the actual count and the next send starts there; for example, a
                        // 5,000-byte job accepted as 4,096 and then 904 bytes takes two passes.
                        written += await socket.SendAsync(job.AsMemory(written), SocketFlags.None, writeGuard.Token);
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter separates the write timeout from caller cancellation; a caller
                    // cancellation falls through to the outer OperationCanceledException handler
                    // and is reported as cancelled.
                    throw new PrinterException(
                        $"The printer at {DisplayName} stopped taking the receipt (timed out after " +
                        $"{Seconds(_timeouts.Write)}). Check its paper and cover, then Retry.",
                        PrinterState.Offline);
                }
            }

            // Half-close and drain so the printer can consume the stream
            // before success is reported.
            try
            {
                // Closing only the send side tells the printer the job is complete while still
                // letting DrainAsync read its replies.
                socket.Shutdown(SocketShutdown.Send);
            }
            catch (SocketException)
            {
                // Printer already closed — the receipt still printed.
            }

            await DrainAsync(socket, cancellationToken);

            _logger?.LogInformation(
                "Sent {Bytes} bytes ({Job}) to printer {Printer}", job.Length, jobName, DisplayName);

            // Success carries the checked status, or a reachable-but-unknown status when no check
            // ran or the printer didn't reply.
            return PrintResult.Success(DisplayName) with { Status = status ?? Online(statusReplied: false) };
        }
        catch (PrinterException ex)
        {
            _logger?.LogWarning("Printing {Job} to {Printer} failed: {Message}", jobName, DisplayName, ex.Message);
            // The exception carries its own state, for example Offline after a connect timeout, so
            // the caller sees the precise cause.
            return PrintResult.Failure(ex.Message, new PrinterStatus(ex.State, ex.Message));
        }
        catch (OperationCanceledException)
        {
            // Connect and write timeouts are turned into PrinterException before they reach this
            // handler, so this case is the caller's own cancellation.
            return PrintResult.Failure("Printing was cancelled.");
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
        {
            // Socket, I/O and disposal errors during the job mean the connection dropped; they are
            // reported as Offline with the system message included.
            var message = $"Lost the connection to the printer at {DisplayName} while printing " +
                          $"({ex.Message}). Retry.";
            _logger?.LogWarning(ex, "Printing {Job} to {Printer} failed", jobName, DisplayName);
            return PrintResult.Failure(message, new PrinterStatus(PrinterState.Offline, message));
        }
        finally
        {
            // Each call owns its socket, and disposing it here closes it on every path, including
            // the early not-ready return.
            socket?.Dispose();
        }
    }

    public async Task<PrinterStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        Socket? socket = null;
        try
        {
            socket = await ConnectAsync(cancellationToken);
            // Runs the same connect and query as SendAsync without sending a job; a printer that
            // ignores status requests is reported online with unknown paper state.
            return await QueryStatusAsync(socket, cancellationToken) ?? Online(statusReplied: false);
        }
        catch (PrinterException ex)
        {
            return new PrinterStatus(ex.State, ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation maps to Unknown rather than Offline, since nothing was learned about
            // the printer.
            return PrinterStatus.Unknown;
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
        {
            return new PrinterStatus(PrinterState.Offline,
                $"The printer at {DisplayName} dropped the connection ({ex.Message}).");
        }
        finally
        {
            socket?.Dispose();
        }
    }

    /// <summary>
    /// Reads whatever the printer replies until it closes the connection or
    /// goes quiet. Bounded: this never blocks a print for longer than one second.
    /// </summary>
    private static async Task DrainAsync(Socket socket, CancellationToken cancellationToken)
    {
        try
        {
            using var quiet = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            quiet.CancelAfter(TimeSpan.FromSeconds(1));
            var buffer = new byte[64];
            // Loops until ReceiveAsync returns 0 because the printer closed its side, or until the
            // one-second token fires; the bytes read are discarded.
            while (await socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, quiet.Token) > 0)
            {
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // Quiet timeout or an idle printer keeping the socket open — the job
            // already went out whole; don't turn a printed receipt into an error.
        }
    }

    private async Task<Socket> ConnectAsync(CancellationToken cancellationToken)
    {
        using var connectGuard = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token fires on either the caller's cancellation or the connect timeout, and
        // the catch filter below tells the two apart.
        connectGuard.CancelAfter(_timeouts.Connect);

        try
        {
            return await _connect(Host, Port, connectGuard.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new PrinterException(
                $"The printer at {DisplayName} didn't answer within {Seconds(_timeouts.Connect)}. " +
                $"Check it's switched on and on the same network, then Retry.",
                PrinterState.Offline);
        }
        catch (SocketException ex)
        {
            // The socket error code selects a specific cashier message from DescribeConnectError.
            throw new PrinterException(DescribeConnectError(ex.SocketErrorCode), PrinterState.Offline);
        }
    }

    private static async Task<Socket> ConnectSocketAsync(string host, int port, CancellationToken cancellationToken)
    {
        // NoDelay turns off Nagle's algorithm, so small status requests go out at once instead of
        // waiting to be coalesced.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(host, port, cancellationToken);
            return socket;
        }
        catch
        {
            // The caller never receives a socket whose connect failed or was cancelled, so it is
            // disposed here.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Maps a connect failure to an actionable cashier message.</summary>
    internal string DescribeConnectError(SocketError error) => error switch
    {
        SocketError.ConnectionRefused =>
            $"The printer at {DisplayName} refused the connection. Check the port " +
            $"(receipt printers use 9100) and that this is the printer's address.",
        SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain =>
            $"No printer called \"{Host}\" was found on the network. Check the printer address.",
        SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.NetworkDown or SocketError.AddressNotAvailable =>
            $"Can't reach the printer at {DisplayName}. Check it's switched on, connected to the " +
            $"network, and the address is right.",
        SocketError.TimedOut =>
            $"The printer at {DisplayName} didn't answer. Check it's switched on and on the same " +
            $"network, then Retry.",
        _ => $"Couldn't connect to the printer at {DisplayName} ({error}).",
    };

    /// <summary>
    /// Queries the printer's real-time status over the socket. null = the printer
    /// didn't answer the ESC/POS status protocol.
    /// </summary>
    private async Task<PrinterStatus?> QueryStatusAsync(Socket socket, CancellationToken cancellationToken)
    {
        // Each AskAsync is a separate request and reply on the same socket, so replies arrive in
        // the order asked; no first reply means the printer doesn't answer the status protocol and
        // the check stops.
        var printer = await AskAsync(socket, EscPosCommands.StatusPrinter, cancellationToken);
        if (printer is not byte printerStatus)
        {
            return null;
        }

        if ((printerStatus & 0x08) != 0) // offline bit
        {
            // When offline, the n=2 reply is checked first: bit 0x04 gives CoverOpen, otherwise
            // bit 0x20 gives NoPaper, so the cover wins if both are set.
            var paper = await AskAsync(socket, EscPosCommands.StatusOfflineCause, cancellationToken);
            if (paper is { } p)
            {
                if ((p & 0x04) != 0)
                {
                    return new PrinterStatus(PrinterState.CoverOpen, $"The printer cover is open ({DisplayName}). Close it, then Retry.");
                }

                if ((p & 0x20) != 0)
                {
                    return NoPaper();
                }
            }

            // If the n=2 reply named no cause, any bit of 0x60 in the n=4 reply is read as out of
            // paper; otherwise a generic offline status is returned.
            var detail = await AskAsync(socket, EscPosCommands.StatusPaper, cancellationToken);
            if (detail is { } d && (d & 0x60) != 0)
            {
                return NoPaper();
            }

            return new PrinterStatus(PrinterState.Offline,
                $"The printer at {DisplayName} is offline (it reports an error). Check it, then Retry.");
        }

        // An online printer still gets the n=4 query: bits 0x60 mean no paper and bits 0x0C mean
        // low paper; for example, a reply of 0x1E has 0x60 clear and 0x0C set, giving PaperLow.
        var paperSections = await AskAsync(socket, EscPosCommands.StatusPaper, cancellationToken);
        if (paperSections is { } s)
        {
            if ((s & 0x60) != 0)
            {
                return NoPaper();
            }

            if ((s & 0x0C) != 0)
            {
                return new PrinterStatus(PrinterState.PaperLow, $"Paper is running low on the printer at {DisplayName}.");
            }
        }

        // Also reached when the n=4 reply was missing, so a first reply alone still counts as
        // online with a status reply.
        return Online(statusReplied: true);
    }

    private PrinterStatus NoPaper() => new(PrinterState.NoPaper,
        $"The printer at {DisplayName} is out of paper. Load a new roll, then Retry.");

    private PrinterStatus Online(bool statusReplied) => new(
        PrinterState.Online,
        statusReplied
            ? $"Printer online at {DisplayName}"
            : $"Printer reachable at {DisplayName} (it doesn't report paper status)");

    /// <summary>Sends one DLE EOT request and reads one confirming reply; null on timeout.</summary>
    private async Task<byte?> AskAsync(Socket socket, byte n, CancellationToken cancellationToken)
    {
        // The argument n selects which status byte the printer is asked to return.
        await socket.SendAsync(EscPosCommands.StatusRequest(n), SocketFlags.None, cancellationToken);

        // Poll takes microseconds as an int, so the timeout is clamped to int.MaxValue (about 35
        // minutes) instead of overflowing.
        var microseconds = (int)Math.Min(int.MaxValue, _timeouts.Status.TotalMicroseconds);
        // Poll blocks, so it runs on the thread pool to keep the caller's thread free; the token
        // only stops it from starting.
        var replied = await Task.Run(
            () => socket.Poll(microseconds, SelectMode.SelectRead), cancellationToken);
        // Poll also reports readable when the peer has closed, so Available == 0 tells a hang-up
        // apart from a real reply.
        if (!replied)
        {
            return null;
        }

        if (socket.Available == 0)
        {
            throw new PrinterException(
                $"The printer at {DisplayName} dropped the connection. Retry.", PrinterState.Offline);
        }

        var buffer = new byte[1];
        if (socket.Receive(buffer) == 0)
        {
            // printer hung up — treat as a dead connection, not a status
            throw new PrinterException(
                $"The printer at {DisplayName} dropped the connection. Retry.", PrinterState.Offline);
        }

        // Required bits: fixed 0x12 pattern. Anything else isn't a DLE EOT
        // confirmation (could be stray bytes) — not a usable status.
        var value = buffer[0];
        // Mask 0x93 keeps bits 0, 1, 4 and 7, which must read 0, 1, 1 and 0; for example, 0x16
        // passes (0x16 & 0x93 = 0x12), while 0x00 or 0xFF return null.
        return (value & 0b10010011) == 0b00010010 ? value : null;
    }

    /// <summary>
    /// Durations under a second are shown in milliseconds: 1.5 s gives "1.5 seconds" and 750 ms
    /// gives "750 ms".
    /// </summary>
    private static string Seconds(TimeSpan t) =>
        t.TotalSeconds >= 1 ? $"{t.TotalSeconds:0.#} seconds" : $"{t.TotalMilliseconds:0} ms";
}

/// <summary>
/// A print-path connectivity failure as a typed error so the messages stay precise.
/// </summary>
internal sealed class PrinterException(string message, PrinterState state) : Exception(message)
{
    /// <summary>
    /// Lets the catch blocks in SendAsync and GetStatusAsync return a PrinterStatus that matches
    /// the failure instead of a generic one.
    /// </summary>
    public PrinterState State { get; } = state;
}
