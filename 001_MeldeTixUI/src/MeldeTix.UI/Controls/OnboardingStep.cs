using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MeldeTix.UI.Controls
{
    /// <summary>
    /// One page of the welcome overlay.
    ///
    /// Adding a page is: write a class deriving from this one and register it
    /// with <see cref="OnboardingService.RegisterStep"/>.
    ///
    /// A step has to be able to:
    ///   1. say whether it is finished         → <see cref="IsDone"/>
    ///   2. make its own content               → <see cref="CreateContent"/>
    ///   3. store its choices when Next is hit → <see cref="Save"/>
    ///   4. appear in the steps navigation     → <c>Key</c> / <c>Title</c>
    ///
    /// Anything beyond that is virtual with a sensible default.
    /// </summary>
    public abstract class OnboardingStep
    {
        /// <summary>
        /// Stable identifier, unique within one flow. Not localised — it is an
        /// identifier.
        /// </summary>
        public abstract string Key { get; }

        /// <summary>Name shown in the steps navigation.</summary>
        public abstract string Title { get; }

        /// <summary>One-line description shown under the sheet title while this step is open.</summary>
        public virtual string Subtitle => null;

        /// <summary>
        /// Icon key drawn next to <see cref="Title"/> (<c>SettingsIcon</c>…).
        /// Null draws no icon.
        /// </summary>
        public virtual string IconKey => null;

        /// <summary>
        /// False keeps the step from being moved past — a question the user
        /// still has to answer. True, the default, is a step that never blocks.
        /// </summary>
        public virtual bool CanContinue => true;

        /// <summary>
        /// Raised when <see cref="CanContinue"/> changes, so the sheet can
        /// grey <i>Continue</i>.
        /// </summary>
        public event System.Action CanContinueChanged;

        /// <summary>
        /// A derived step calls this whenever its CanContinue result may have changed. The
        /// view-model only reacts when this step is the current page, and SetupStep forwards every
        /// row's change through here.
        /// </summary>
        protected void RaiseCanContinueChanged() => CanContinueChanged?.Invoke();

        /// <summary>
        /// The label of the primary button on this page, or null for the default
        /// ("Continue" / "Start" on the last page).
        /// </summary>
        public virtual string ContinueText => null;

        /// <summary>
        /// True for a step that draws a worksheet. The sheet uses this to
        /// decide whether to open wide enough for the worksheet to fit.
        /// </summary>
        public virtual bool IsWorksheet => false;

        /// <summary>
        /// An optional note pinned above the page's own buttons, or null for
        /// none. Declared on the step rather than drawn by each view so every
        /// page puts it in the same place.
        /// </summary>
        public virtual string FooterNote => null;

        /// <summary>The colour <see cref="FooterNote"/> is drawn in.</summary>
        public virtual MeldeTix.UI.Controls.BadgeVariant FooterNoteVariant =>
            MeldeTix.UI.Controls.BadgeVariant.Info;

        /// <summary>
        /// The title, subtitle, button label or footer note changed after
        /// construction, so the sheet refreshes them.
        /// </summary>
        public event System.Action HeaderChanged;

        /// <summary>
        /// Call this after changing Title, Subtitle, ContinueText or the footer note. Only the
        /// current page is refreshed; IconKey is not re-read by the view-model, and a page that is
        /// not showing picks up its new values when it becomes current.
        /// </summary>
        protected void RaiseHeaderChanged() => HeaderChanged?.Invoke();

        /// <summary>
        /// True while the step does not apply. Back and Next pass over a
        /// skipped step.
        /// </summary>
        public virtual bool IsSkipped => false;

        /// <summary>
        /// Whether the step is finished. Evaluated fresh each time — a step
        /// only appears while it returns false.
        /// </summary>
        public abstract bool IsDone { get; }

        /// <summary>
        /// Builds this step's body. The view-model calls it once and reuses
        /// the control, so whatever the user typed survives navigating away
        /// and back.
        /// </summary>
        public abstract Control CreateContent();

        /// <summary>
        /// Called when the user presses Next/Start. Persist everything this
        /// step collected. The view-model calls <c>PreferencesService.Save()</c>
        /// afterwards, so do not do it yourself.
        /// </summary>
        public abstract void Save();
    }
}
