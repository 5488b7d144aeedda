using System.Text.Json.Serialization;

namespace MeldeTix.UI.Core;

/// <summary>One remembered window: position and size in pixels, or maximized.</summary>
public class WindowSettings
{
    /// <summary>
    /// These JSON names are the stored keys; renaming one stops existing saved positions from
    /// loading into it.
    /// </summary>
    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("isMaximized")]
    public bool IsMaximized { get; set; }
}
