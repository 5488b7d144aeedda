using Avalonia.Controls;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls
{
    /// <summary>
    /// Drives <see cref="OnboardingSheet"/> — which page is showing and what
    /// the buttons do.
    ///
    /// It only sees <see cref="OnboardingStep"/>, so the list of pages can
    /// change without touching it.
    /// </summary>
    public sealed class OnboardingViewModel : ObservableBase
    {
        private readonly IReadOnlyList<OnboardingStep> _steps;
        /// <summary>
        /// The index starts at 0 even when the first step is skipped.
        /// </summary>
        private int _index;

        public OnboardingViewModel(IReadOnlyList<OnboardingStep> steps)
        {
            // An empty list is rejected here; ShowAsync returns before it gets this far with no
            // steps.
            if (steps == null || steps.Count == 0)
                throw new ArgumentException("At least one page is required.", nameof(steps));

            _steps = steps;

            foreach (var s in steps)
            {
                // foreach gives each pass its own s, so every handler compares its own step with
                // Current.
                s.CanContinueChanged += () =>
                {
                    // Only the page being looked at changes what <i>Continue</i>
                    // does.
                    if (ReferenceEquals(s, Current)) OnPropertyChanged(nameof(CanContinue));
                };

                // A step may change its header after this view-model exists;
                // refresh what the sheet shows for the current page.
                s.HeaderChanged += () =>
                {
                    if (!ReferenceEquals(s, Current)) return;
                    OnPropertyChanged(nameof(Title));
                    OnPropertyChanged(nameof(Subtitle));
                    OnPropertyChanged(nameof(ContinueText));
                    RaiseFooterNote();
                };
            }
        }

        /// <summary>Every page, first to last, for the numbered indicator.</summary>
        public IReadOnlyList<OnboardingStep> Steps => _steps;

        /// <summary>
        /// True when any page draws a worksheet. Answered for the whole flow
        /// rather than the current page, so the sheet keeps the same width
        /// for as long as it is open.
        /// </summary>
        public bool HasWorksheet => _steps.Any(s => s.IsWorksheet);

        /// <summary>Raised when <see cref="Next"/> is pressed on the final page.</summary>
        public event System.Action Completed;

        public OnboardingStep Current => _steps[_index];

        /// <summary>
        /// The pages' own views, built once per step and then reused.
        /// </summary>
        private readonly Dictionary<OnboardingStep, Control> _content = new();

        public Control ContentFor(OnboardingStep step)
        {
            // Steps are looked up by reference, so a step instance maps to exactly one control for
            // the life of this view-model.
            if (!_content.TryGetValue(step, out var c))
            {
                c = step.CreateContent();
                _content[step] = c;
            }
            return c;
        }

        public string Title    => Current.Title;
        public string Subtitle => Current.Subtitle;

        /// <summary>
        /// Skipped steps are not counted. For [A, B skipped, C], at index 0 Following() returns 2;
        /// at index 2, IsLast is true and CanGoBack leads back to 0.
        /// </summary>
        public bool CanGoBack => Previous() >= 0;
        public bool IsLast    => Following() < 0;

        public string ContinueText => Current.ContinueText
            ?? (IsLast ? "Start" : "Continue");

        /// <summary>Whether the current page can be moved past.</summary>
        public bool CanContinue => Current.CanContinue;

        public string FooterNote => Current.FooterNote;
        public MeldeTix.UI.Controls.BadgeVariant FooterNoteVariant => Current.FooterNoteVariant;
        public bool HasFooterNote => !string.IsNullOrEmpty(FooterNote);

        private void RaiseFooterNote()
        {
            OnPropertyChanged(nameof(FooterNote));
            OnPropertyChanged(nameof(FooterNoteVariant));
            OnPropertyChanged(nameof(HasFooterNote));
        }

        public void Back()
        {
            var prev = Previous();
            if (prev < 0) return;
            _index = prev;
            RaisePage();
        }

        public void Next()
        {
            // A step that cannot yet support going on is not advanced past —
            // and the press changes nothing, since nothing here has been saved.
            if (!CanContinue) return;

            // The step's Save runs before the shared Save, so its values get written. On the last
            // page both run before Completed.
            Current.Save();
            PreferencesService.Save();

            var next = Following();
            if (next < 0)
            {
                Completed?.Invoke();
                return;
            }
            _index = next;
            RaisePage();
        }

        // ---- step pager ---------------------------------------------------------

        /// <summary>
        /// Index of the next step after the current one that is not
        /// <see cref="OnboardingStep.IsSkipped"/>, or -1 when there is none.
        /// </summary>
        private int Following()
        {
            for (var i = _index + 1; i < _steps.Count; i++)
                if (!_steps[i].IsSkipped) return i;
            return -1;
        }

        private int Previous()
        {
            for (var i = _index - 1; i >= 0; i--)
                if (!_steps[i].IsSkipped) return i;
            return -1;
        }

        /// <summary>Used by the steps navigation to jump to a clicked step.</summary>
        internal void GoTo(int index)
        {
            // An index out of range, or the current index, is ignored without raising anything.
            if (index < 0 || index >= _steps.Count || index == _index) return;
            _index = index;
            RaisePage();
        }

        /// <summary>
        /// HasWorksheet and Steps are not raised because they don't change while the sheet is open.
        /// </summary>
        private void RaisePage()
        {
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(IsLast));
            OnPropertyChanged(nameof(ContinueText));
            OnPropertyChanged(nameof(CanContinue));
            RaiseFooterNote();
        }
    }
}
