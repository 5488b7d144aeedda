namespace MeldeTix.UI.Controls;

/// <summary>
/// Presentation contract for a login attempt.
/// </summary>
public record LoginResult(
    bool Success,
    string Username,
    string Password,
    bool RememberMe,
    bool Cancelled);
