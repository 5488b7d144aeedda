/*
 * Collects a problem description, an optional email and a report kind, and submits them through
 * CrashReporter.SendReportAsync. Styled properties feed ApplyLayout, which reruns whenever one of
 * them changes and shows or hides the type radios, frame, note and send button, and sizes the
 * description. The email and any unsent draft are kept in PreferencesService: Loaded restores them
 * and subscribes to CrashReporter's auto-report event, and Unloaded saves the draft and
 * unsubscribes. CanSend and the send button are recomputed from the _sending flag and the
 * description after each edit and around each send. A badge reflects the last automatic report.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.UI.Core;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls;

/// <summary>
///     The problem-report form (bug, feature request, or feedback).
/// </summary>
public partial class ReportForm : UserControl
{
    /// <summary>
    ///     Remembered email address, so users don't have to retype it.
    /// </summary>
    private const string EmailKey = "bugreport.email";

    /// <summary>
    ///     Default framing note for embedded layouts.
    /// </summary>
    private const string DefaultNote = "We won't collect any personal information (such as email or real names).";
    /// <summary>
    /// Preferences key for the trimmed unsent description. SaveDraft writes or removes it together
    /// with DraftTypeKey.
    /// </summary>
    private const string DraftTextKey = "bugreport.draft.text";

    /// <summary>
    ///     Unsent report text and kind, kept across leaving and restarting so a typed
    ///     description is never silently lost.
    /// </summary>
    private const string DraftTypeKey = "bugreport.draft.type";

    /// <summary>
    /// Defaults to true. When false, the radios are hidden and SelectedType always yields Bug.
    /// </summary>
    public static readonly StyledProperty<bool> ShowTypesProperty =
        AvaloniaProperty.Register<ReportForm, bool>(nameof(ShowTypes), true);

    public static readonly StyledProperty<bool> FillsHeightProperty =
        AvaloniaProperty.Register<ReportForm, bool>(nameof(FillsHeight));

    public static readonly StyledProperty<bool> FramedProperty =
        AvaloniaProperty.Register<ReportForm, bool>(nameof(Framed));

    public static readonly StyledProperty<bool> ShowActionsProperty =
        AvaloniaProperty.Register<ReportForm, bool>(nameof(ShowActions), true);

    public static readonly StyledProperty<string?> NoteProperty =
        AvaloniaProperty.Register<ReportForm, string?>(nameof(Note), DefaultNote);

    /// <summary>
    /// Read-only direct property raised through SetAndRaise so bindings see changes. Only
    /// UpdateCanSend assigns it.
    /// </summary>
    public static readonly DirectProperty<ReportForm, bool> CanSendProperty =
        AvaloniaProperty.RegisterDirect<ReportForm, bool>(nameof(CanSend), f => f.CanSend);

    private bool _canSend;
    /// <summary>
    /// Set for the duration of a send so that a second click or external call returns without
    /// sending twice.
    /// </summary>
    private bool _sending;

    public ReportForm()
    {
        InitializeComponent();

        // The returned type is discarded here, but Sent still fires for listeners.
        SendButton.Click += async (_, _) => await SendAsync();
        DescriptionInput.TextChanged += (_, _) =>
        {
            UpdateCanSend();
            if (!string.IsNullOrEmpty(DescriptionInput.Text))
            {
                // Typing a new description hides the thank-you line left from the previous send.
                SentText.IsVisible = false;
            }
        };
        // Notification needs an address. SendAsync also forces notify off when the email is empty,
        // whatever the checkbox says.
        EmailInput.TextChanged += (_, _) => NotifyCheckBox.IsEnabled = !string.IsNullOrWhiteSpace(EmailInput.Text);
        Loaded += (_, _) => OnFormLoaded();
        Unloaded += (_, _) =>
        {
            SaveDraft();
            CrashReporter.AutoReportChanged -= OnAutoReportChanged;
        };
        // Applies the default property values before any change notification arrives.
        ApplyLayout();
    }

    public bool ShowTypes
    {
        get => GetValue(ShowTypesProperty);
        set => SetValue(ShowTypesProperty, value);
    }

    public bool FillsHeight
    {
        get => GetValue(FillsHeightProperty);
        set => SetValue(FillsHeightProperty, value);
    }

    public bool Framed
    {
        get => GetValue(FramedProperty);
        set => SetValue(FramedProperty, value);
    }

    public bool ShowActions
    {
        get => GetValue(ShowActionsProperty);
        set => SetValue(ShowActionsProperty, value);
    }

    public string? Note
    {
        get => GetValue(NoteProperty);
        set => SetValue(NoteProperty, value);
    }

    public bool CanSend
    {
        get => _canSend;
        private set => SetAndRaise(CanSendProperty, ref _canSend, value);
    }

    public event EventHandler<BugReportType>? Sent;

    /// <summary>
    /// Fills only an empty field, so a remembered or supplied address never overwrites one the user
    /// has typed.
    /// </summary>
    public void SetEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(EmailInput.Text) && !string.IsNullOrWhiteSpace(email))
        {
            EmailInput.Text = email;
        }
    }

    /// <summary>
    /// Returns null without sending when the trimmed description is empty or a send is running,
    /// otherwise the kind that was sent. If SendReportAsync throws, the exception propagates, the
    /// text stays in the field and the finally block still clears the busy state.
    /// </summary>
    public async Task<BugReportType?> SendAsync()
    {
        var description = DescriptionInput.Text?.Trim() ?? "";
        if (description.Length == 0 || _sending)
        {
            return null;
        }

        var type = SelectedType();
        var email = EmailInput.Text?.Trim();
        var notify = !string.IsNullOrEmpty(email) && NotifyCheckBox.IsChecked == true;

        // Set before the first await so that a re-entrant call sees it and returns null.
        _sending = true;
        UpdateCanSend();
        ControlAssist.SetShowProgress(SendButton, true);
        try
        {
            if (!string.IsNullOrEmpty(email))
            {
                // The email is stored before sending, so it is remembered even if the send then
                // fails.
                PreferencesService.Preferences.Set(EmailKey, email);
                PreferencesService.Save();
            }

            await CrashReporter.SendReportAsync(type, description, email, notify);

            // Clearing the text and the restored-draft hint means the next SaveDraft removes the
            // stored draft.
            DescriptionInput.Text = "";
            DescriptionInput.ClearValue(ControlAssist.HintProperty);
            SentText.Text = type switch
            {
                BugReportType.Feedback => "Thanks for your feedback.",
                BugReportType.FeatureRequest => "Thanks, your request was sent.",
                _ => "Thanks, your report was sent.",
            };
            SentText.IsVisible = true;

            Sent?.Invoke(this, type);
            return type;
        }
        finally
        {
            _sending = false;
            ControlAssist.SetShowProgress(SendButton, false);
            UpdateCanSend();
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only the layout properties trigger ApplyLayout. CanSend changes are ignored here.
        if (change.Property == ShowTypesProperty
            || change.Property == FillsHeightProperty
            || change.Property == FramedProperty
            || change.Property == ShowActionsProperty
            || change.Property == NoteProperty)
        {
            ApplyLayout();
        }
    }

    private void ApplyLayout()
    {
        TypePanel.IsVisible = ShowTypes;
        if (!ShowTypes)
        {
            // Resets the radios to Bug, so that turning ShowTypes back on shows the same kind
            // SelectedType used while they were hidden.
            BugRadio.IsChecked = true;
        }

        FieldsFrame.Classes.Set("Outline", Framed);
        SendButton.IsVisible = ShowActions;
        UpdateActionRow();

        NoteText.Text = Note;
        NoteText.IsVisible = !string.IsNullOrWhiteSpace(Note);

        DescriptionInput.Classes.Set("Fill", FillsHeight);
        // In fill mode the fixed height is cleared so the "Fill" class can stretch the box.
        // Otherwise the fixed DescriptionHeight applies.
        if (FillsHeight)
        {
            DescriptionInput.ClearValue(ControlAssist.HeightProperty);
        }
        else
        {
            ControlAssist.SetHeight(DescriptionInput, DescriptionHeight);
        }

        ApplyTypeLabels();
    }

    private void OnFormLoaded()
    {
        SetEmail(PreferencesService.Preferences.Get(EmailKey, ""));
        // Re-synced explicitly because SetEmail leaves the text unchanged, and so raises no
        // TextChanged, when a field already holds an address.
        NotifyCheckBox.IsEnabled = !string.IsNullOrWhiteSpace(EmailInput.Text);

        RestoreDraft();

        UpdateCanSend();
        // Removing before adding keeps the handler attached only once if Loaded fires again
        // without an Unloaded in between.
        CrashReporter.AutoReportChanged -= OnAutoReportChanged;
        CrashReporter.AutoReportChanged += OnAutoReportChanged;
        ShowAutoReport();
    }

    private void OnAutoReportChanged()
    {
        // Marshals onto the UI thread before ShowAutoReport touches any controls.
        Avalonia.Threading.Dispatcher.UIThread.Post(ShowAutoReport);
    }

    private void ShowAutoReport()
    {
        var report = CrashReporter.LastAutoReport;
        AutoReportBadge.IsVisible = report != null;

        // Three states: sent from the last session, sent in this session with a 24-hour time such
        // as 14:05, or not yet sent, which shows a warning.
        if (report != null)
        {
            var at = report.At.ToString("HH:mm", CultureInfo.InvariantCulture);
            (AutoReportBadge.Variant, AutoReportBadge.Text, var tip) = report.Sent
                ? report.LastSession
                    ? (BadgeVariant.Success, "Last session's problem sent",
                        "A problem in your last session was reported automatically. Add details here if you like.")
                    : (BadgeVariant.Success, $"Problem sent automatically · {at}",
                        "This problem was already reported automatically. Add details here if you like.")
                : (BadgeVariant.Warning, "Problem report pending",
                    "A problem was recorded and will be sent when you're online.");
            ToolTip.SetTip(AutoReportBadge, tip);
        }

        // The badge visibility may have changed, and it decides whether the action row shows.
        UpdateActionRow();
    }

    private void UpdateActionRow()
    {
        // The row stays visible for the badge even when ShowActions hides the send button.
        ActionRow.IsVisible = ShowActions || AutoReportBadge.IsVisible;
    }

    private void UpdateCanSend()
    {
        // For example, "   " gives false. Any text that is not all whitespace enables sending
        // while idle, matching SendAsync's trim check.
        SendButton.IsEnabled = CanSend = !_sending && !string.IsNullOrWhiteSpace(DescriptionInput.Text);
    }

    /// <summary>
    ///     Restores an unsent report area text so a close or restart never discards what
    ///     the user typed. Only runs when the field is empty, so it never stomps live input.
    /// </summary>
    private void RestoreDraft()
    {
        if (!string.IsNullOrWhiteSpace(DescriptionInput.Text))
        {
            return;
        }

        var text = PreferencesService.Preferences.Get(DraftTextKey, "");
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        DescriptionInput.Text = text;

        // The kind is restored only while the radios are shown. A stored name that matches no case
        // falls back to Bug.
        if (ShowTypes)
        {
            switch (PreferencesService.Preferences.Get(DraftTypeKey, nameof(BugReportType.Bug)))
            {
                case nameof(BugReportType.FeatureRequest):
                    FeatureRadio.IsChecked = true;
                    break;
                case nameof(BugReportType.Feedback):
                    FeedbackRadio.IsChecked = true;
                    break;
                default:
                    BugRadio.IsChecked = true;
                    break;
            }

            ApplyTypeLabels();
        }

        ControlAssist.SetHint(DescriptionInput, "Restored your unsent text. It stays here until you send it.");
    }

    /// <summary>
    /// Whitespace-only or empty text removes both keys and saves only if something was actually
    /// removed. Otherwise it stores the trimmed text and the enum name that RestoreDraft compares
    /// against nameof.
    /// </summary>
    private void SaveDraft()
    {
        var preferences = PreferencesService.Preferences;
        var text = DescriptionInput.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(text))
        {
            var removedText = preferences.Remove(DraftTextKey);
            var removedType = preferences.Remove(DraftTypeKey);
            if (removedText || removedType)
            {
                PreferencesService.Save();
            }

            return;
        }

        preferences.Set(DraftTextKey, text);
        preferences.Set(DraftTypeKey, SelectedType().ToString());
        PreferencesService.Save();
    }

    private void OnTypeChanged(object? sender, RoutedEventArgs e)
    {
        // Keeps the description's label and watermark in step with the selected radio.
        ApplyTypeLabels();
    }

    private void ApplyTypeLabels()
    {
        (string Label, string Watermark) texts = SelectedType() switch
        {
            BugReportType.Feedback => ("What would you like to share?", "Your feedback..."),
            BugReportType.FeatureRequest => ("What would you like to see?", "Describe the feature..."),
            _ => ("What went wrong?", "Describe the problem..."),
        };

        ControlAssist.SetLabel(DescriptionInput, texts.Label);
        DescriptionInput.Watermark = texts.Watermark;
    }

    private BugReportType SelectedType()
    {
        // Returns Bug whenever the types are hidden. Otherwise it checks FeatureRequest, then
        // Feedback, and falls back to Bug when neither is checked.
        return !ShowTypes
            ? BugReportType.Bug
            : FeatureRadio.IsChecked == true
                ? BugReportType.FeatureRequest
                : FeedbackRadio.IsChecked == true
                    ? BugReportType.Feedback
                    : BugReportType.Bug;
    }
}
