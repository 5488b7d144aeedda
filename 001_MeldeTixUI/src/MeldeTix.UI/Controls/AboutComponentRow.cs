namespace MeldeTix.UI.Controls;

/// <summary>A row of <see cref="OpenSourceControl"/>; the last one has no separator after it.</summary>
public record AboutComponentRow(string Name, string License, string Url, bool IsLast);
