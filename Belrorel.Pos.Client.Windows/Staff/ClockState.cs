/*
 * Models the employee's punch-clock state and turns it into a one-sentence status line, with the
 * local start time when it is known.
 */
namespace Belrorel.Pos.Client.Windows.Staff;

/// <summary>Whether the signed-in employee has a punch clock running (PRD §4.2 — "when the employee is not punched in, they cannot take sales").</summary>
public enum ClockState
{
    ClockedOut,
    ClockedIn,
    /// <summary>Clocked in, on a break.</summary>
    OnBreak,
}

/// <summary>Where the current clock-running period began, if there is one.</summary>
public sealed record ClockStatus(ClockState State, DateTimeOffset? Since)
{
    /// <summary>
    /// A shared value for the clocked-out state, which has no start time.
    /// </summary>
    public static readonly ClockStatus Out = new(ClockState.ClockedOut, null);

    public string Describe(string name) => State switch
    {
        ClockState.ClockedIn => $"{name} is clocked in{Time(" since ")}.",
        ClockState.OnBreak => $"{name} is on a break{Time(" since ")}.",
        _ => $"{name} is clocked out.",
    };

    /// <summary>
    /// Returns an empty string when Since is null, so the sentence ends right after the state.
    /// Otherwise it appends the local time with its prefix.
    /// </summary>
    private string Time(string prefix) => Since is { } since
        ? $"{prefix}{since.ToLocalTime(),-0:h:mm tt}"
        : string.Empty;
}
