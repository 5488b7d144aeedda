using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using MeldeTix.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MeldeTix.UI.Helpers;

/// <summary>
/// Toetsenbord-sneltoetsen voor de app. Een gesture is een tekst zoals "Ctrl+S", "Ctrl+Shift+T",
/// "Alt+Q", "F1" of "F11". De laatste deel is de key, de delen ervoor zijn modifiers; bij het
/// matchen moet de modifierset exact overeenkomen.
///
/// Dezelfde key kan op verschillende plaatsen iets anders betekenen. Daarom registreer je per actie
/// niet alleen de gesture en de beschrijving, maar ook — optioneel — een <b>owner</b>: het
/// visual dat eigenaar is van de sneltoets (meestal een view of grid). Tijdens
/// <see cref="TryHandleAsync(KeyEventArgs, Visual)"/> wordt elke kandidaat gefilterd op het
/// venster en de focusketen vanaf het venster dat de key kreeg; de kandidaat waarvan de eigenaar
/// het dichtst bij het gefocuste element zit, wint.
///
/// Een sneltoets die alleen uit één letter bestaat (bijvoorbeeld "S"), geldt <b>niet</b> wanneer
/// een invoervak (TextBox) op het moment van indrukken focus heeft. Met
/// <c>alwaysActive: true</c> telt een sneltoets ook mee als er een dialoog of sheet open staat.
/// </summary>
public sealed class ShortcutService
{
    /// <summary>
    /// Single shared instance; the constructor is private, so every registration lives in this one
    /// list.
    /// </summary>
    public static ShortcutService Instance { get; } = new();

    // Op macOS gebruiken apps de Command-toets ("Cmd") voor wat Windows Ctrl heet. Registraties
    // schrijven gewoon "Ctrl"; op Mac tonen en matchen we daarvoor de Command-modifier.
    private static bool IsMac => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Zet een gesture-tekst ("Ctrl+Shift+T", "OemMinus") om naar de weergavetekst die de
    /// gebruiker moet zien — ⌘+⇧+T op macOS, Ctrl+Shift+T elders; toetsnamen als "OemPlus" of
    /// "OemMinus" worden als leesbaar teken getoond.
    /// </summary>
    public static string GetDisplayText(string gesture)
    {
        var parts = gesture.Split('+');
        return string.Join("+", parts.Select(part =>
        {
            var lower = part.Trim().ToLowerInvariant();
            return lower switch
            {
                "ctrl" or "control" => IsMac ? "⌘" : "Ctrl",
                "shift" => IsMac ? "⇧" : "Shift",
                "alt" => IsMac ? "⌥" : "Alt",
                "meta" or "windows" or "cmd" or "win" => (IsMac ? "^" : "Win"),
                _ => KeyLabel(part.Trim())
            };
        }));
    }

    /// <summary>
    /// Geeft de leesbare naam van een key-naam ("OemPlus", "OemMinus", "Add", "Subtract", een
    /// cijfer "D7" of een Numpad-cijfer "NumPad3") in plaats van de enum-naam.
    /// </summary>
    private static string KeyLabel(string key)
    {
        // "D7" staat voor het toetsenbordcijfer; laat alleen het cijfer over, zonder de D.
        if (key is ['D', var digit] && char.IsDigit(digit))
            return digit.ToString();

        // "NumPad3" becomes "Numpad 3". The length check keeps a bare "NumPad" out of this branch,
        // so the suffix is never empty.
        if (key.Length > 6 && key.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase))
            return "Numpad " + key[6..];

        return key switch
        {
            "Escape" => "Esc",
            "OemPeriod" => ".",
            "OemComma" => ",",
            "OemPlus" => "+",
            "OemMinus" => "-",
            "Add" => "Numpad +",
            "Subtract" => "Numpad -",
            _ => key
        };
    }

    private readonly List<ShortcutDefinition> _shortcuts = [];

    public IReadOnlyList<ShortcutDefinition> All => _shortcuts.AsReadOnly();

    private ShortcutService() { }

    public void Register(string gesture, string description, Action action, Visual? owner = null, bool alwaysActive = false, Func<bool>? canExecute = null, string? category = null)
    {
        // Synchronous actions are wrapped so every definition stores a Func<Task>, and
        // TryHandleAsync awaits all of them the same way.
        RegisterInternal(gesture, description, () => { action(); return Task.CompletedTask; }, true, owner, alwaysActive, canExecute, category);
    }

    public void Register(string gesture, string description, Func<Task> action, Visual? owner = null, bool alwaysActive = false, Func<bool>? canExecute = null, string? category = null)
    {
        RegisterInternal(gesture, description, action, true, owner, alwaysActive, canExecute, category);
    }

    /// <summary>
    /// Registreert een sneltoets voor een menu-item. Zo'n sneltoets verschijnt niet in de
    /// sneltoetsenlijst. Zonder eigenaar wordt hij overgeslagen als er al een zichtbare sneltoets
    /// met dezelfde gesture geregistreerd is.
    /// </summary>
    public void RegisterMenuShortcut(string gesture, string description, Action action, Visual? owner = null, Func<bool>? canExecute = null, string? category = null)
    {
        // Als een zichtbare sneltoets met dezelfde gesture al geregistreerd is, voert die dezelfde
        // actie al uit; het menu-item mag dan niet nog eens worden geactiveerd.
        if (BlockedByAppLevel(gesture, owner)) return;
        // Menu shortcuts are stored with showInList and alwaysActive both false, so an open sheet
        // or dialog blocks an ownerless one.
        RegisterInternal(gesture, description, () => { action(); return Task.CompletedTask; }, false, owner, false, canExecute, category);
    }

    public void RegisterMenuShortcut(string gesture, string description, Func<Task> action, Visual? owner = null, Func<bool>? canExecute = null, string? category = null)
    {
        if (BlockedByAppLevel(gesture, owner)) return;
        RegisterInternal(gesture, description, action, false, owner, false, canExecute, category);
    }

    // Een menu-sneltoets zonder eigenaar wijkt voor een zichtbare registratie met dezelfde gesture.
    private bool BlockedByAppLevel(string gesture, Visual? owner) =>
        owner == null && _shortcuts.Any(s => s.GestureText.Equals(gesture, StringComparison.OrdinalIgnoreCase) && s.ShowInList);

    private void RegisterInternal(string gesture, string description, Func<Task> action, bool showInList, Visual? owner, bool alwaysActive, Func<bool>? canExecute = null, string? category = null)
    {
        // Vervang een eventuele eerdere registratie met dezelfde gesture én eigenaar — zo kan een
        // actie bij elk activeren van een tabblad/view opnieuw worden geregistreerd zonder dubbelingen.
        _shortcuts.RemoveAll(s => s.GestureText.Equals(gesture, StringComparison.OrdinalIgnoreCase) && ReferenceEquals(s.Owner, owner));
        // Re-registering moves the definition to the end of the list. On equal focus depth the
        // earlier entry wins in TryHandleAsync, so this order decides ties.
        _shortcuts.Add(new ShortcutDefinition(gesture, description, action, showInList, owner, alwaysActive, canExecute, category));
    }

    public void Unregister(string gesture, Visual? owner = null)
    {
        // Owners are compared by reference; passing null removes only the ownerless registration
        // of this gesture.
        _shortcuts.RemoveAll(s => s.GestureText.Equals(gesture, StringComparison.OrdinalIgnoreCase) && ReferenceEquals(s.Owner, owner));
    }

    public void UnregisterOwner(Visual owner)
    {
        _shortcuts.RemoveAll(s => ReferenceEquals(s.Owner, owner));
    }

    public void Clear()
    {
        _shortcuts.Clear();
    }

    /// <summary>
    /// Probeert een sneltoets af te handelen. Kandidaten worden eerst op hun venster-context en
    /// focusketen gefilterd; we kiezen de kandidaat waarvan de eigenaar het dichtst bij het
    /// gefocuste element zit. Eén-letter-sneltoetsen tellen niet mee terwijl een invoervak focus
    /// heeft, en sneltoetsen waarvan de canExecute-check false geeft worden overgeslagen.
    /// </summary>
    public async Task<bool> TryHandleAsync(KeyEventArgs e, Visual? source = null)
    {
        // A key event that another handler already marked as handled is never run as a shortcut.
        if (e.Handled) return false;

        var scope = BuildScope(source);

        ShortcutDefinition? best = null;
        // Start one above int.MaxValue - 1, the depth FocusDepth gives to ownerless or
        // out-of-chain owners, so such a candidate can still win when nothing closer exists.
        int bestDepth = int.MaxValue;
        foreach (var def in _shortcuts)
        {
            if (!Matches(def.GestureText, e)) continue;
            if (!IsInScope(def, scope)) continue;
            // Een sneltoets zonder modifier, zoals "S", mag niet afgaan terwijl de gebruiker
            // een "s" typt in een invoervak.
            if (scope.TextEntryFocused && IsBareLetter(def.GestureText)) continue;
            // canExecute is only called for candidates that already passed the gesture, scope and
            // text-entry checks.
            if (def.CanExecute is { } canExecute && !canExecute()) continue;
            var depth = FocusDepth(def.Owner, scope);
            // Strict less-than keeps the first candidate at a given depth. Depth 0 means the owner
            // is the focused element itself, which nothing can beat, so the loop stops there.
            if (depth < bestDepth) { best = def; bestDepth = depth; if (depth == 0) break; }
        }

        if (best == null) return false;
        // Marked handled before awaiting, so the key does not reach other handlers while the
        // action runs.
        e.Handled = true;
        await best.Execute();
        return true;
    }

    private static int FocusDepth(Visual? owner, KeyScope scope)
    {
        // Ownerless and out-of-chain owners share one depth, so list order decides between them.
        if (owner == null) return int.MaxValue - 1;
        for (int i = 0; i < scope.FocusChain.Count; i++)
            if (ReferenceEquals(scope.FocusChain[i], owner)) return i;
        return int.MaxValue - 1;
    }

    private readonly record struct KeyScope(Visual? Window, bool ModalOpen, IReadOnlyList<Visual> FocusChain, bool TextEntryFocused);

    private static KeyScope BuildScope(Visual? source)
    {
        var modalOpen = SheetService.Instance.HasOpenSheet() || DialogService.Instance.HasOpenDialog;
        var focusChain = new List<Visual>();
        // Only a TopLevel source yields a focus chain. For any other source the chain is empty, no
        // owner counts as focused and TextEntryFocused is false.
        if (source is TopLevel topLevel)
        {
            var focused = topLevel.FocusManager?.GetFocusedElement() as Visual;
            // Index 0 is the focused element and each next entry is its visual parent, which is
            // why FocusDepth can use the index as a distance.
            for (var visual = focused; visual != null; visual = visual.GetVisualParent())
                focusChain.Add(visual);
        }

        // A TextBox anywhere from the focused element upwards counts, which also covers focus on
        // an element inside a TextBox.
        return new KeyScope(source, modalOpen, focusChain, focusChain.Any(v => v is TextBox));
    }

    private static bool IsBareLetter(string gestureText)
    {
        var trimmed = gestureText.Trim();
        // Only a single letter with no modifier counts; "F1", "1" and "Ctrl+S" are not bare
        // letters.
        return trimmed.Length == 1 && char.IsLetter(trimmed[0]);
    }

    /// <summary>
    /// Sneltoetsen met <c>alwaysActive</c> gelden altijd. Sneltoetsen zonder eigenaar gelden alleen
    /// als er geen sheet of dialoog open staat. Sneltoetsen met eigenaar gelden alleen in het venster
    /// van hun eigenaar, en bij een open sheet of dialoog alleen als de eigenaar in de focusketen zit.
    /// Dat is het venster waar de eigenaar logisch bij hoort: een item in een submenu heeft er zelf geen.
    /// </summary>
    private static bool IsInScope(ShortcutDefinition def, KeyScope scope)
    {
        if (def.AlwaysActive) return true;
        if (def.Owner == null) return !scope.ModalOpen;
        // With a null source the window check is skipped. The owner's window is found through the
        // logical tree, including the owner itself, so popup content maps to the window it belongs
        // to.
        if (scope.Window != null
            && def.Owner.FindLogicalAncestorOfType<TopLevel>(true) != TopLevel.GetTopLevel(scope.Window))
            return false;
        return !scope.ModalOpen || scope.FocusChain.Any(v => ReferenceEquals(v, def.Owner));
    }

    private static bool Matches(string gestureText, KeyEventArgs e)
    {
        var parts = gestureText.Split('+');
        if (parts.Length == 0) return false;

        // The key name parses case-insensitively against the Key enum; a gesture whose last part
        // is no Key name never matches.
        if (!Enum.TryParse<Key>(parts[^1].Trim(), true, out var key)) return false;

        var modifiers = KeyModifiers.None;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            modifiers |= parts[i].Trim().ToLowerInvariant() switch
            {
                "ctrl" or "control" => IsMac ? KeyModifiers.Meta : KeyModifiers.Control,
                "shift" => KeyModifiers.Shift,
                "alt" => KeyModifiers.Alt,
                "meta" or "cmd" => IsMac ? KeyModifiers.Control : KeyModifiers.Meta,
                "win" or "windows" => KeyModifiers.Meta,
                _ => KeyModifiers.None
            };
        }

        // Modifiers must match exactly: "Ctrl+S" does not fire for Ctrl+Shift+S, and "S" does not
        // fire while Shift is held.
        return e.Key == key && e.KeyModifiers == modifiers;
    }
}
