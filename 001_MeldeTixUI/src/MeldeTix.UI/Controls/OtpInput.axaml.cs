/*
 * Builds a row of single-character text boxes for entering a confirmation code, with a dash
 * between groups, and reads them back as a grouped, upper-cased code. The slots are created on
 * load from SlotsPerGroup times GroupCount. Key, text-input, focus and paste handlers on each box
 * move focus between slots, replace a slot's existing character and spread multi-character input
 * over the following slots. Bulk writes (Clear, DistributeCode, type-over, spreading) set
 * _isProcessing so OnSlotTextChanged ignores them, then raise CodeChanged once, plus CodeCompleted
 * if every slot is filled. Submitted comes only from Enter on a complete code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Controls
{
    /// <summary>
    /// Reusable OTP / confirmation-code input.
    /// </summary>
    public partial class OtpInput : UserControl
    {
        public static readonly StyledProperty<int> SlotsPerGroupProperty =
            AvaloniaProperty.Register<OtpInput, int>(nameof(SlotsPerGroup), 4);

        public static readonly StyledProperty<int> GroupCountProperty =
            AvaloniaProperty.Register<OtpInput, int>(nameof(GroupCount), 4);

        public static readonly StyledProperty<string?> PlaceholderProperty =
            AvaloniaProperty.Register<OtpInput, string?>(nameof(Placeholder));

        /// <summary>
        /// Slot boxes in display order, so a box's index here is its character position in the
        /// code. The dash separators are not in this list.
        /// </summary>
        private readonly List<TextBox> _slots;
        /// <summary>
        /// Re-entrancy guard: while true, OnSlotTextChanged and OnSlotTextInput return at once, so
        /// text the control writes itself is not handled as user input.
        /// </summary>
        private bool _isProcessing;

        /// <summary>Fires each time the code transitions from incomplete to complete.</summary>
        public event EventHandler<string>? CodeCompleted;

        /// <summary>Fires on every character change (including paste and backspace).</summary>
        public event EventHandler<string>? CodeChanged;

        /// <summary>Fires when Enter is pressed while the code is complete.</summary>
        public event EventHandler<string>? Submitted;

        public int SlotsPerGroup
        {
            get => GetValue(SlotsPerGroupProperty);
            set => SetValue(SlotsPerGroupProperty, value);
        }

        public int GroupCount
        {
            get => GetValue(GroupCountProperty);
            set => SetValue(GroupCountProperty, value);
        }

        public string? Placeholder
        {
            get => GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        /// <summary>
        /// With the defaults of 4 groups of 4 this is 16.
        /// </summary>
        private int TotalSlots => SlotsPerGroup * GroupCount;

        /// <summary>
        /// Dash-joined code, one ungrouped string per group (e.g. "AAAA-BBBB-CCCC-DDDD").
        /// </summary>
        public string Code
        {
            get
            {
                // Reads the slots group by group, upper-casing and trimming each one, and leaves
                // out groups that come out empty. With 16 slots holding A to P this gives
                // "ABCD-EFGH-IJKL-MNOP". With only the first six filled it gives "ABCD-EF".
                var groups = new List<string>();
                for (var g = 0; g < GroupCount; g++)
                {
                    var group = string.Empty;
                    for (var i = 0; i < SlotsPerGroup; i++)
                    {
                        var idx = g * SlotsPerGroup + i;
                        // Skips positions that were never built, for example before OnLoaded, when
                        // _slots is empty.
                        if (idx < _slots.Count)
                            group += _slots[idx].Text?.ToUpperInvariant().Trim() ?? string.Empty;
                    }
                    if (!string.IsNullOrEmpty(group))
                        groups.Add(group);
                }
                return string.Join("-", groups);
            }
        }

        /// <summary>True when every slot holds a character.</summary>
        public bool IsComplete => _slots.Count == TotalSlots &&
            _slots.All(s => !string.IsNullOrEmpty(s.Text?.Trim()));

        public OtpInput()
        {
            // Created before InitializeComponent so that a Placeholder change reaching
            // ApplyPlaceholder finds an empty list rather than null.
            _slots = new List<TextBox>();
            InitializeComponent();
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // BuildSlots clears the list and panel first, so a repeated load replaces the boxes
            // instead of adding more.
            BuildSlots();
            if (_slots.Count > 0)
                _slots[0].Focus();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == PlaceholderProperty) ApplyPlaceholder();
        }

        /// <summary>Applies <see cref="Placeholder"/> (no dashes) as per-slot watermarks. Empty slots only.</summary>
        private void ApplyPlaceholder()
        {
            // Dashes are removed so watermarks line up with slot positions: "AB-CD" becomes
            // "ABCD", which puts A to D on slots 0 to 3 and no watermark on later slots.
            var flat = (Placeholder ?? string.Empty).Replace("-", string.Empty);
            for (var i = 0; i < _slots.Count; i++)
                _slots[i].Watermark = i < flat.Length ? flat[i].ToString() : null;
        }

        /// <summary>
        /// Distributes a dash-joined (or raw) code across slots and fires the events.
        /// Accepts a clean flat code like "AAAABBBBCCCCDDDD".
        /// </summary>
        public void SetCode(string code)
        {
            // Null or whitespace input is ignored, so this cannot empty the slots; Clear does
            // that.
            if (string.IsNullOrWhiteSpace(code)) return;
            DistributeCode(code);
        }

        /// <summary>Clears all slots and focuses the first one. Does not fire CodeCompleted.</summary>
        public void Clear()
        {
            // With the guard set, the TextChanged from each emptied slot is ignored, so
            // CodeChanged does not fire either. The finally resets the guard even if a setter
            // throws.
            _isProcessing = true;
            try { foreach (var s in _slots) s.Text = string.Empty; }
            finally { _isProcessing = false; }
            if (_slots.Count > 0) _slots[0].Focus();
        }

        // SLOT BUILDING
        private void BuildSlots()
        {
            _slots.Clear();
            SlotsPanel.Children.Clear();

            // If the resource is missing or is not a ControlTheme, the cast yields null and the
            // boxes get no theme.
            var slotTheme = this.FindResource("OtpSlotTheme") as ControlTheme;

            for (var i = 0; i < TotalSlots; i++)
            {
                // A dash goes before the first slot of every group after the first, which is i =
                // 4, 8 and 12 for 4 by 4. With SlotsPerGroup 0, TotalSlots is 0 and this body
                // never runs, so the modulo by zero is not reached.
                if (i > 0 && i % SlotsPerGroup == 0)
                {
                    var dash = new TextBlock
                    {
                        Text = "-",
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("FontSizeLg"),
                        Classes = { "Muted" },
                        Margin = new global::Avalonia.Thickness(6, 0)
                    };
                    SlotsPanel.Children.Add(dash);
                }

                var indexInGroup = i % SlotsPerGroup;
                var box = new TextBox { MaxLength = 1, Theme = slotTheme };

                // With SlotsPerGroup of 1 every box is at index 0 in its group and gets only
                // otp-first.
                if (indexInGroup == 0)
                    box.Classes.Add("otp-first");
                else if (indexInGroup == SlotsPerGroup - 1)
                    box.Classes.Add("otp-last");

                InputMask.SetAlphanumericOnly(box, true);
                InputMask.SetMaxLength(box, 1);

                box.TextChanged += OnSlotTextChanged;
                // Tunnel routing runs these handlers before the TextBox's own key and text
                // handling. That lets a filled slot be emptied before MaxLength of 1 would reject
                // the new character.
                box.AddHandler(InputElement.KeyDownEvent, OnSlotKeyDown, RoutingStrategies.Tunnel);
                box.AddHandler(InputElement.TextInputEvent, OnSlotTextInput, RoutingStrategies.Tunnel);
                box.GotFocus += OnSlotGotFocus;
                box.PastingFromClipboard += OnSlotPaste;

                _slots.Add(box);
                SlotsPanel.Children.Add(box);
            }

            // Applied here because ApplyPlaceholder does nothing while _slots is empty.
            ApplyPlaceholder();
        }

        // TEXT CHANGED
        private void OnSlotTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_isProcessing || sender is not TextBox slot) return;

            var text = slot.Text ?? string.Empty;
            var upper = text.ToUpperInvariant();

            // Normalize case without a Length guard — covers lowercase paste too.
            if (text != upper)
            {
                // Rewrites the slot in upper case with the guard set, moves the caret to the end
                // and stops there.
                _isProcessing = true;
                slot.Text = upper;
                slot.CaretIndex = upper.Length;
                _isProcessing = false;
                return;
            }

            // Multi-character (paste event) — distribute across slots.
            if (text.Length > 1)
            {
                // Keeps the first character here and writes the rest one per following slot. "XYZ"
                // arriving in slot 5 leaves X in 5, Y in 6 and Z in 7. Characters past the last
                // slot are dropped.
                _isProcessing = true;
                var idx = _slots.IndexOf(slot);
                slot.Text = text[..1];
                slot.CaretIndex = 1;
                _isProcessing = false;

                var remaining = text[1..].ToUpperInvariant();
                for (var i = 0; i < remaining.Length && idx + 1 + i < _slots.Count; i++)
                {
                    _isProcessing = true;
                    _slots[idx + 1 + i].Text = remaining[i].ToString();
                    _isProcessing = false;
                }

                // Focus goes just past the last written slot, clamped to the last slot. For "ABCD"
                // in slot 14 of 16, Min(18, 15) gives 15.
                var focusIdx = Math.Min(idx + 1 + remaining.Length, _slots.Count - 1);
                _slots[focusIdx].Focus();
                _slots[focusIdx].CaretIndex = _slots[focusIdx].Text?.Length ?? 0;

                CodeChanged?.Invoke(this, Code);
                if (IsComplete) CodeCompleted?.Invoke(this, Code);
                return;
            }

            // Normal single-character typing — advance focus.
            if (text.Length == 1)
            {
                // A single character moves focus to the next slot unless this is the last one.
                var idx = _slots.IndexOf(slot);
                if (idx < _slots.Count - 1)
                {
                    _slots[idx + 1].Focus();
                    _slots[idx + 1].CaretIndex = _slots[idx + 1].Text?.Length ?? 0;
                }
            }

            // Reached after single-character entry and after a slot is emptied. CodeCompleted
            // fires whenever the change leaves every slot filled.
            CodeChanged?.Invoke(this, Code);
            if (IsComplete) CodeCompleted?.Invoke(this, Code);
        }

        // KEY DOWN — Enter submit, Backspace/Delete navigation, Left/Right arrows, type-over
        private void OnSlotKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not TextBox slot) return;

            var idx = _slots.IndexOf(slot);
            var text = slot.Text ?? string.Empty;

            // Enter — submit if complete
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                // Enter is marked handled whether or not the code is complete.
                e.Handled = true;
                if (IsComplete) Submitted?.Invoke(this, Code);
                return;
            }

            // Backspace on empty slot deletes previous slot AND its character.
            if (e.Key == Key.Back && idx > 0 && string.IsNullOrEmpty(text))
            {
                // The previous slot is cleared without the guard, so the change goes through
                // OnSlotTextChanged like a user edit. Backspace in the first slot matches no
                // branch and falls to the TextBox.
                _slots[idx - 1].Text = string.Empty;
                _slots[idx - 1].Focus();
                _slots[idx - 1].CaretIndex = 0;
                e.Handled = true;
                return;
            }

            // Backspace on filled slot — left to the TextBox's default handling.
            if (e.Key == Key.Back && !string.IsNullOrEmpty(text))
            {
                // Returning here also skips the type-over branch below, so the TextBox deletes the
                // character itself.
                return;
            }

            // Delete on empty slot — advance
            if (e.Key == Key.Delete && idx < _slots.Count - 1 && string.IsNullOrEmpty(text))
            {
                // Moves on without clearing the next slot. Delete on a filled slot, or in the last
                // slot, is left to the TextBox.
                _slots[idx + 1].Focus();
                _slots[idx + 1].CaretIndex = 0;
                e.Handled = true;
                return;
            }

            // Left arrow — go back
            if (e.Key == Key.Left && idx > 0)
            {
                // At the first or last slot the arrow checks fail and the key falls through to the
                // TextBox.
                _slots[idx - 1].Focus();
                _slots[idx - 1].CaretIndex = _slots[idx - 1].Text?.Length ?? 0;
                e.Handled = true;
                return;
            }

            // Right arrow — advance
            if (e.Key == Key.Right && idx < _slots.Count - 1)
            {
                _slots[idx + 1].Focus();
                _slots[idx + 1].CaretIndex = 0;
                e.Handled = true;
                return;
            }

            // Filled slot + new character key → type-over (replace without moving)
            if (!string.IsNullOrEmpty(text)
                && IsCharacterKey(e.Key)
                && e.KeyModifiers == KeyModifiers.None)
            {
                // Only unmodified letter, top-row digit and numpad digit keys match here.
                // OnSlotTextInput empties a filled slot the same way for any other input, such as
                // shifted characters.
                _isProcessing = true;
                try { slot.Text = string.Empty; slot.CaretIndex = 0; }
                finally { _isProcessing = false; }
            }
        }

        private static bool IsCharacterKey(Key key) =>
            key is >= Key.A and <= Key.Z
                or >= Key.D0 and <= Key.D9
                or >= Key.NumPad0 and <= Key.NumPad9;

        private void OnSlotGotFocus(object? sender, GotFocusEventArgs e)
        {
            // With the whole content selected, a typed character replaces it rather than being
            // blocked by MaxLength.
            if (sender is TextBox slot) slot.SelectAll();
        }

        private void OnSlotTextInput(object? sender, TextInputEventArgs e)
        {
            if (_isProcessing || sender is not TextBox slot) return;
            if (string.IsNullOrEmpty(e.Text)) return;
            if (!string.IsNullOrEmpty(slot.Text))
            {
                _isProcessing = true;
                try { slot.Text = string.Empty; slot.CaretIndex = 0; }
                finally { _isProcessing = false; }
            }
        }

        // PASTE
        private async void OnSlotPaste(object? sender, RoutedEventArgs e)
        {
            // Handled must be set before the first await, because the routed event finishes
            // routing when the handler reaches it. That stops the TextBox's own paste.
            e.Handled = true;
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is null) return;
                var raw = await clipboard.GetTextAsync();
                if (string.IsNullOrWhiteSpace(raw)) return;
                DistributeCode(raw);
            }
            catch { /* clipboard access can throw on some platforms; safe to ignore */ }
        }

        private void DistributeCode(string rawCode)
        {
            _isProcessing = true;
            try
            {
                // Keeps only letters and digits after upper-casing: "abcd-efgh 1234" becomes
                // "ABCDEFGH1234".
                var clean = new string(rawCode.Trim().ToUpperInvariant()
                    .Where(char.IsLetterOrDigit).ToArray());

                // Every slot is rewritten from position 0, whichever slot received the paste.
                // Slots past the cleaned length are emptied: twelve characters in 16 slots leave
                // slots 12 to 15 blank.
                for (var i = 0; i < _slots.Count; i++)
                    _slots[i].Text = i < clean.Length ? clean[i].ToString() : string.Empty;

                // Focus goes to the first empty slot, slot 12 in that example, or to the end of
                // the last slot when all are filled.
                var emptyIdx = _slots.FindIndex(
                    s => string.IsNullOrEmpty(s.Text?.Trim()));
                if (emptyIdx >= 0)
                {
                    _slots[emptyIdx].Focus();
                    _slots[emptyIdx].CaretIndex = 0;
                }
                else if (_slots.Count > 0)
                {
                    _slots[^1].Focus();
                    _slots[^1].CaretIndex = 1;
                }
            }
            finally { _isProcessing = false; }

            // Events are raised once, after the guard is reset, rather than once per slot.
            CodeChanged?.Invoke(this, Code);
            if (IsComplete) CodeCompleted?.Invoke(this, Code);
        }
    }
}
