using Belrorel.Pos.Client.Windows.Staff;

namespace Belrorel.Pos.Client.Windows.ViewModels;

/// <summary>
/// One choice on the time-clock screen — clock in, start break, and so on — paired with the label to
/// show. A small value object rather than piping a <see cref="PunchType"/> straight into the view,
/// so the labels and their order are decided in the one place (<see cref="TimeClock.OptionsFor"/>)
/// and the ViewModel never re-derives them.
/// </summary>
public sealed record PunchOption(PunchType Type, string Label);
