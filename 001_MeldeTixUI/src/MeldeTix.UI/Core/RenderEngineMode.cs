namespace MeldeTix.UI.Core;

/// <summary>Which hardware draws the canvas; Automatic picks and measures it while you work.</summary>
public enum RenderEngineMode
{
    /// <summary>
    /// Automatic is member zero, so it is the default value.
    /// </summary>
    Automatic,
    Gpu,
    Software
}
