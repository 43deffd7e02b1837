namespace Jalvitec.Windows;

/// <summary>
/// What the program keeps between runs; every string defaults to empty rather than null.
/// </summary>
public sealed record SavedState
{
    public string SelectedKey { get; init; } = "";
    public string SubscriptionUrl { get; init; } = "";
}
