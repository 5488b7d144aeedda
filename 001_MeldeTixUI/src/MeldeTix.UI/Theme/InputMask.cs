using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MeldeTix.UI.Theme
{
    /// <summary>
    /// Input masking and validation attached properties for TextBox controls
    /// Enforces input constraints at the field level to prevent invalid data entry
    /// </summary>
    public static class InputMask
    {
        #region Attached Properties

        /// <summary>
        /// Only allow digits (0-9)
        /// </summary>
        public static readonly AttachedProperty<bool> DigitsOnlyProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, bool>(
                "DigitsOnly", typeof(InputMask), false);

        public static bool GetDigitsOnly(AvaloniaObject obj) => obj.GetValue(DigitsOnlyProperty);
        public static void SetDigitsOnly(AvaloniaObject obj, bool value) => obj.SetValue(DigitsOnlyProperty, value);

        /// <summary>
        /// Only allow letters (A-Z, a-z)
        /// </summary>
        public static readonly AttachedProperty<bool> LettersOnlyProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, bool>(
                "LettersOnly", typeof(InputMask), false);

        public static bool GetLettersOnly(AvaloniaObject obj) => obj.GetValue(LettersOnlyProperty);
        public static void SetLettersOnly(AvaloniaObject obj, bool value) => obj.SetValue(LettersOnlyProperty, value);

        /// <summary>
        /// Only allow alphanumeric (A-Z, a-z, 0-9)
        /// </summary>
        public static readonly AttachedProperty<bool> AlphanumericOnlyProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, bool>(
                "AlphanumericOnly", typeof(InputMask), false);

        public static bool GetAlphanumericOnly(AvaloniaObject obj) => obj.GetValue(AlphanumericOnlyProperty);
        public static void SetAlphanumericOnly(AvaloniaObject obj, bool value) => obj.SetValue(AlphanumericOnlyProperty, value);

        /// <summary>
        /// Disallow spaces
        /// </summary>
        public static readonly AttachedProperty<bool> NoSpacesProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, bool>(
                "NoSpaces", typeof(InputMask), false);

        public static bool GetNoSpaces(AvaloniaObject obj) => obj.GetValue(NoSpacesProperty);
        public static void SetNoSpaces(AvaloniaObject obj, bool value) => obj.SetValue(NoSpacesProperty, value);

        /// <summary>
        /// Maximum number of characters allowed (enforced during input)
        /// </summary>
        public static readonly AttachedProperty<int> MaxLengthProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, int>(
                "MaxLength", typeof(InputMask), int.MaxValue);

        public static int GetMaxLength(AvaloniaObject obj) => obj.GetValue(MaxLengthProperty);
        public static void SetMaxLength(AvaloniaObject obj, int value) => obj.SetValue(MaxLengthProperty, value);

        /// <summary>
        /// Maximum numeric value allowed (for DigitsOnly masked fields)
        /// </summary>
        public static readonly AttachedProperty<int> MaxValueProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, int>(
                "MaxValue", typeof(InputMask), int.MaxValue);

        public static int GetMaxValue(AvaloniaObject obj) => obj.GetValue(MaxValueProperty);
        public static void SetMaxValue(AvaloniaObject obj, int value) => obj.SetValue(MaxValueProperty, value);

        /// <summary>
        /// Convert text to uppercase
        /// </summary>
        public static readonly AttachedProperty<bool> UpperCaseProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, bool>(
                "UpperCase", typeof(InputMask), false);

        public static bool GetUpperCase(AvaloniaObject obj) => obj.GetValue(UpperCaseProperty);
        public static void SetUpperCase(AvaloniaObject obj, bool value) => obj.SetValue(UpperCaseProperty, value);

        /// <summary>
        /// Mark field as required - shows red border if empty
        /// </summary>
        public static readonly AttachedProperty<bool> IsRequiredProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, bool>(
                "IsRequired", typeof(InputMask), false);

        public static bool GetIsRequired(AvaloniaObject obj) => obj.GetValue(IsRequiredProperty);
        public static void SetIsRequired(AvaloniaObject obj, bool value) => obj.SetValue(IsRequiredProperty, value);

        /// <summary>
        /// Minimum length required - shows red border if too short
        /// </summary>
        public static readonly AttachedProperty<int> MinLengthProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, int>(
                "MinLength", typeof(InputMask), 0);

        public static int GetMinLength(AvaloniaObject obj) => obj.GetValue(MinLengthProperty);
        public static void SetMinLength(AvaloniaObject obj, int value) => obj.SetValue(MinLengthProperty, value);

        /// <summary>
        /// Custom validation error message
        /// </summary>
        public static readonly AttachedProperty<string?> ErrorMessageProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, string?>(
                "ErrorMessage", typeof(InputMask), null);

        public static string? GetErrorMessage(AvaloniaObject obj) => obj.GetValue(ErrorMessageProperty);
        public static void SetErrorMessage(AvaloniaObject obj, string? value) => obj.SetValue(ErrorMessageProperty, value);

        #endregion

        #region Static Constructor - Event Handlers

        static InputMask()
        {
            // Any change of these five, even to false, attaches the blocking handlers; each
            // handler reads the current property values, so masks that are off block nothing.
            DigitsOnlyProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnInputBlockingPropertyChanged(tb, e));
            LettersOnlyProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnInputBlockingPropertyChanged(tb, e));
            AlphanumericOnlyProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnInputBlockingPropertyChanged(tb, e));
            NoSpacesProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnInputBlockingPropertyChanged(tb, e));
            MaxLengthProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnInputBlockingPropertyChanged(tb, e));
            // MaxValue needs the key and text checks as well as the clamp on text change.
            MaxValueProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnMaxValuePropertyChanged(tb, e));
            // UpperCase attaches its handlers only for true and removes them for false.
            UpperCaseProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnUpperCasePropertyChanged(tb, e));
            IsRequiredProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnValidationPropertyChanged(tb, e));
            MinLengthProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnValidationPropertyChanged(tb, e));
        }

        #endregion

        #region Input Blocking Setup

        /// <summary>
        /// Setup key and text input blocking based on masking rules
        /// </summary>
        private static void OnInputBlockingPropertyChanged(TextBox textBox, AvaloniaPropertyChangedEventArgs e)
        {
            // Remove existing handlers
            textBox.RemoveHandler(InputElement.KeyDownEvent, OnPreviewKeyDown);
            // Remove then add, so repeated property changes leave exactly one subscription of each
            // handler.
            textBox.RemoveHandler(InputElement.TextInputEvent, OnPreviewTextInput);

            // Add new handlers
            textBox.AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
            // Tunnel routing puts these checks ahead of the TextBox's own input handling; setting
            // Handled there stops the input.
            textBox.AddHandler(InputElement.TextInputEvent, OnPreviewTextInput, RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Setup max value enforcement when the value changes
        /// </summary>
        private static void OnMaxValuePropertyChanged(TextBox textBox, AvaloniaPropertyChangedEventArgs e)
        {
            // First, ensure the base input blocking is set up
            OnInputBlockingPropertyChanged(textBox, e);

            // Unsubscribe immediately to prevent accumulating subscribers if property changes multiple times
            textBox.TextChanged -= OnTextChangedForMaxValue;
            // -= before += keeps a single subscription however often MaxValue changes.
            textBox.TextChanged += OnTextChangedForMaxValue;
        }

        /// <summary>
        /// Validate and clamp text input to MaxValue
        /// </summary>
        private static void OnTextChangedForMaxValue(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            int maxValue = GetMaxValue(textBox);
            // int.MaxValue is the default and means no limit, so that value cannot itself serve as
            // a limit.
            if (maxValue == int.MaxValue) return; // No limit set

            string? text = textBox.Text;
            if (string.IsNullOrEmpty(text)) return;

            // Try to parse the current value
            if (long.TryParse(text, out long currentValue))
            {
                // Parsed as long so values above the int range still compare; text that does not
                // parse is left alone. Example: MaxValue 100 and text "250" becomes "100". Setting
                // Text raises TextChanged again, and "100" then passes.
                if (currentValue > maxValue)
                {
                    // Clamp to max value
                    textBox.Text = maxValue.ToString();
                    // Fix cursor position
                    textBox.CaretIndex = textBox.Text.Length;
                }
            }
        }

        /// <summary>
        /// Setup automatic uppercase conversion based on UpperCase property
        /// </summary>
        private static void OnUpperCasePropertyChanged(TextBox textBox, AvaloniaPropertyChangedEventArgs e)
        {
            // Remove existing handlers
            textBox.RemoveHandler(InputElement.TextInputEvent, OnPreviewTextInputUpperCase);
            // Both handlers are removed first, so setting true again does not add them a second
            // time.
            textBox.TextChanged -= OnTextChangedForUpperCase;

            // If UpperCase is false, we're done (handlers removed above)
            if (e.NewValue is not bool isUpperCase || !isUpperCase) return;

            // Add new handlers for uppercase conversion
            textBox.AddHandler(InputElement.TextInputEvent, OnPreviewTextInputUpperCase, RoutingStrategies.Tunnel);
            textBox.TextChanged += OnTextChangedForUpperCase;
        }

        /// <summary>
        /// Convert individual keystroke to uppercase during text input
        /// </summary>
        private static void OnPreviewTextInputUpperCase(object? sender, TextInputEventArgs e)
        {
            if (sender is not TextBox) return;
            if (string.IsNullOrEmpty(e.Text)) return;

            // Convert to uppercase
            string upperText = e.Text.ToUpperInvariant();
            if (upperText != e.Text)
            {
                // Replacing e.Text makes the TextBox insert the uppercased characters.
                e.Text = upperText;
            }
        }

        /// <summary>
        /// Ensure entire text value is uppercase after text changes (catches paste operations)
        /// </summary>
        private static void OnTextChangedForUpperCase(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox || string.IsNullOrEmpty(textBox.Text)) return;

            string upperText = textBox.Text.ToUpperInvariant();
            if (upperText != textBox.Text)
            {
                // Preserve cursor position
                int caretIndex = textBox.CaretIndex;
                textBox.Text = upperText;
                // Setting Text moves the caret, so it is put back. The second TextChanged this
                // raises finds the text already uppercase and stops.
                textBox.CaretIndex = caretIndex;
            }
        }

        /// <summary>
        /// Setup validation when IsRequired or MinLength changes
        /// </summary>
        private static void OnValidationPropertyChanged(TextBox textBox, AvaloniaPropertyChangedEventArgs e)
        {
            // Unsubscribe first to prevent double-subscription if handler is called multiple times
            textBox.TextChanged -= OnTextChangedForValidation;
            // -= before += keeps one subscription when IsRequired and MinLength both change.
            textBox.TextChanged += OnTextChangedForValidation;

            // Also validate on lost focus
            textBox.LostFocus -= OnLostFocusForValidation;
            textBox.LostFocus += OnLostFocusForValidation;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Prevent key presses that violate masking rules
        /// </summary>
        private static void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            // The default of int.MaxValue never blocks.
            int maxLength = GetMaxLength(textBox);

            // Block if max length is reached (for non-control keys)
            if ((textBox.Text?.Length ?? 0) >= maxLength && !IsControlKey(e.Key) && e.Key != Key.Back && e.Key != Key.Delete &&
                textBox.SelectedText.Length == 0 && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0)
            {
                // A full field blocks only plain typing. Control and navigation keys, Ctrl or Cmd
                // shortcuts, and typing over a selection still get through.
                e.Handled = true;
                return;
            }

            // Block space key if NoSpaces is true
            if (GetNoSpaces(textBox) && e.Key == Key.Space)
            {
                // Space is also rejected at the text step, so both paths agree.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Prevent text input that violates masking rules
        /// </summary>
        private static void OnPreviewTextInput(object? sender, TextInputEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            if (string.IsNullOrEmpty(e.Text)) return;

            bool digitsOnly = GetDigitsOnly(textBox);
            bool lettersOnly = GetLettersOnly(textBox);
            bool alphanumericOnly = GetAlphanumericOnly(textBox);
            bool noSpaces = GetNoSpaces(textBox);
            int maxLength = GetMaxLength(textBox);

            // Check max length
            int selectedLength = textBox.SelectedText.Length;
            // The selection is replaced by the input. Example: length 8, 3 selected, 2 typed gives
            // 8 - 3 + 2 = 7, allowed when MaxLength is 8.
            if ((textBox.Text?.Length ?? 0) - selectedLength + e.Text.Length > maxLength)
            {
                e.Handled = true;
                return;
            }

            // Check max value for digits-only fields
            int maxValue = GetMaxValue(textBox);
            if (maxValue != int.MaxValue)
            {
                // Build the prospective new text
                string currentText = textBox.Text ?? "";
                // SelectionStart can exceed SelectionEnd for a backward selection; Min, Max and
                // the clamp give a valid range for Substring.
                int selectionStart = Math.Clamp(Math.Min(textBox.SelectionStart, textBox.SelectionEnd), 0, currentText.Length);
                int selectionEnd = Math.Clamp(Math.Max(textBox.SelectionStart, textBox.SelectionEnd), 0, currentText.Length);

                // Example: text "45" with the caret after "4" and input "9" gives "495".
                string prospectiveText = currentText
                    .Substring(0, selectionStart) +
                    e.Text +
                    currentText.Substring(selectionEnd);

                // Try to parse and check max value
                if (long.TryParse(prospectiveText, out long newValue))
                {
                    // Text that does not parse as a long, such as a lone "-", passes this check
                    // and goes on to the character masks.
                    if (newValue > maxValue)
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Check character masking
            foreach (char c in e.Text)
            {
                bool characterInvalid = false;

                // Digits-only also admits '.', ',' and '-', and char.IsDigit accepts any Unicode
                // decimal digit.
                if (digitsOnly && !char.IsDigit(c) && c != '.' && c != ',' && c != '-')
                    characterInvalid = true;

                if (lettersOnly && !char.IsLetter(c))
                    characterInvalid = true;

                if (alphanumericOnly && !char.IsLetterOrDigit(c))
                    characterInvalid = true;

                if (noSpaces && c == ' ')
                    characterInvalid = true;

                // Every enabled mask must accept every character; one failing character rejects
                // the whole input string.
                if (characterInvalid)
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Check if key is a control/navigation key that should always be allowed
        /// </summary>
        private static bool IsControlKey(Key key)
        {
            return key switch
            {
                Key.Back or Key.Delete or Key.Left or Key.Right or Key.Home or Key.End or
                Key.Tab or Key.Enter or Key.Escape or Key.Up or Key.Down => true,
                _ => false
            };
        }

        /// <summary>
        /// Validate field on text change
        /// </summary>
        private static void OnTextChangedForValidation(object? sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ValidateTextBox(textBox);
            }
        }

        /// <summary>
        /// Validate field on lost focus
        /// </summary>
        private static void OnLostFocusForValidation(object? sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ValidateTextBox(textBox);
            }
        }

        /// <summary>
        /// Validate textbox and set error state based on masking rules
        /// </summary>
        private static void ValidateTextBox(TextBox textBox)
        {
            bool isRequired = GetIsRequired(textBox);
            int minLength = GetMinLength(textBox);
            string? errorMessage = GetErrorMessage(textBox);

            string text = textBox.Text ?? "";

            string? validationError = null;

            // Check required
            if (isRequired && string.IsNullOrWhiteSpace(text))
            {
                // A custom ErrorMessage replaces both built-in messages. Whitespace-only text
                // counts as empty for IsRequired.
                validationError = errorMessage ?? "This field is required";
            }
            // Check minimum length
            else if (minLength > 0 && !string.IsNullOrEmpty(text) && text.Length < minLength)
            {
                // Empty text skips the length check, so an optional field may stay empty. Example:
                // MinLength 3 and "ab" gives an error, while "" does not unless the field is
                // required.
                validationError = errorMessage ?? $"Minimum {minLength} characters required";
            }

            // Use Avalonia's validation system to show red border and error tooltip
            if (validationError != null)
            {
                // ValidationException.ToString returns only the message, so the text shown carries
                // no type name or stack trace.
                DataValidationErrors.SetError(textBox, new ValidationException(validationError));
            }
            else
            {
                DataValidationErrors.ClearErrors(textBox);
            }
        }

        #endregion

        #region Validation Helper Methods

        /// <summary>
        /// Public method to manually trigger validation on a textbox.
        /// Useful for button handlers and dialog close events.
        /// </summary>
        public static bool ValidateNow(TextBox textBox)
        {
            ValidateTextBox(textBox);
            // True when the box has no errors after this check.
            return !DataValidationErrors.GetHasErrors(textBox);
        }

        /// <summary>
        /// Validate multiple textboxes and return overall validity.
        /// Useful for checking all fields before saving.
        /// </summary>
        public static bool ValidateAll(params TextBox[] textBoxes)
        {
            bool allValid = true;
            foreach (var textBox in textBoxes)
            {
                // No early exit, so every box gets validated and shows its own error.
                if (!ValidateNow(textBox))
                {
                    allValid = false;
                }
            }
            return allValid;
        }

        /// <summary>
        /// Clear validation errors from a textbox
        /// </summary>
        public static void ClearValidation(TextBox textBox)
        {
            // The next text change or focus loss validates again if IsRequired or MinLength set up
            // the handlers.
            DataValidationErrors.ClearErrors(textBox);
        }

        #endregion
    }

    /// <summary>
    /// Validation exception for input masking
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { }

        public override string ToString() => Message;
    }
}
