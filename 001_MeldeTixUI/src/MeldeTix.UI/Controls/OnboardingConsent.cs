namespace MeldeTix.UI.Controls;

/// <summary>
/// A question of <i>how much of the app to use</i> — a choice rather than a step.
/// </summary>
/// <param name="Get">Reads the current answer; null while nobody has been asked yet.</param>
/// <param name="Set">Stores the answer.</param>
public sealed record OnboardingConsent(
    string      Key,
    string      Title,
    string      Description,
    Func<bool?> Get,
    Action<bool> Set,
    bool        Recommended = false,
    string      Info        = null);
