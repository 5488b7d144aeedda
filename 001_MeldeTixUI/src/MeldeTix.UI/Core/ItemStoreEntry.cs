namespace MeldeTix.UI.Core;

/// <summary>One entry in the item store: the item's summary plus where its file lives and (when
/// known) when it was last used.</summary>
public sealed class ItemStoreEntry<TSummary>
{
    public required string Id { get; init; }
    public required TSummary Summary { get; init; }
    public required string FilePath { get; init; }
    /// <summary>
    /// Not required, so it stays at DateTime.MinValue unless set at creation.
    /// </summary>
    public DateTime ModifiedUtc { get; init; }
    public DateTime? LastUsed { get; init; }
    public int UseCount { get; init; }
}
