namespace Belrorel.Pos.Client.Windows.Sales;

/// <summary>
/// One quick-key page as the selling screen renders it.
/// </summary>
public sealed record QuickKeyPageDisplay(string Id, string Name, IReadOnlyList<QuickKeyTile> Tiles, bool IsSelected);
