namespace LogCastle.Views;

/// <summary>Mutable burst state for a grouped pill.</summary>
internal sealed class BurstState
{
    /// <summary>
    /// The pill is fixed for the group. Only LastTime and the contents of Names change as arrivals
    /// come in.
    /// </summary>
    public required System.Windows.FrameworkElement Pill { get; init; }
    public DateTime LastTime { get; set; }
    /// <summary>Names in this group, in arrival order.</summary>
    public required List<string> Names { get; init; }
}

/// <summary>Pending pill awaiting a decision between a single and a grouped pill.
/// Mutable so re-arrivals can update fields before flush.</summary>
internal sealed class BurstPending
{
    /// <summary>
    /// UserName and Pill are fixed once set, and LastTime is refreshed on each re-arrival.
    /// </summary>
    public required System.Windows.FrameworkElement Pill { get; init; }
    public required string UserName { get; init; }
    public DateTime LastTime { get; set; }
}
