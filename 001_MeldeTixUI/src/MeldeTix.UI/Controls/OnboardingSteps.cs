using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls
{
    /// <summary>
    /// <see cref="OnboardingStep"/> for the <b>Setup</b> group: one shared
    /// page, one row per action.
    /// </summary>
    public sealed class SetupStep : OnboardingStep
    {
        /// <summary>
        /// This holds every row, including ones not shown this run; IsDone looks at all rows that
        /// are shown.
        /// </summary>
        private readonly IReadOnlyList<OnboardingRow> _rows;
        // Fixed when the page is laid out — see CreateContent.
        private List<OnboardingRow> _shown;

        /// <summary>The <c>Key</c> of the shared setup page.</summary>
        public const string StepKey = "setup";

        public SetupStep(IReadOnlyList<OnboardingRow> rows)
        {
            _rows = rows;
            // Any row's change is raised as the page's change, including rows that are not on the
            // page.
            foreach (var row in rows)
                row.CanContinueChanged += RaiseCanContinueChanged;
        }

        public override string Key          => StepKey;
        public override string IconKey      => "SettingsIcon";

        public override string Title =>
            "Set up " + (AppInfo.IsInitialized ? AppInfo.AppName : "MeldeTix");

        public override string Subtitle => "Check these; change them later in Settings";

        /// <summary>
        /// Every row of the Setup page — all actions and choices on one page.
        /// </summary>
        public IReadOnlyList<OnboardingRow> Rows => _rows;

        /// <summary>
        /// True while the flow was reopened to show every row again
        /// (<see cref="OnboardingService.ShowAgainAsync"/>) — finished rows
        /// are then shown too.
        /// </summary>
        internal bool ShowAll { get; set; }

        /// <summary>
        /// Complete once no row that is shown is still unfinished.
        /// </summary>
        public override bool IsDone =>
            !_rows.Any(r => r.IsShown && !r.IsDone);

        /// <summary>
        /// Draws every row that is expected to show, then never changes again:
        /// a row that finishes mid-way would otherwise vanish by itself.
        /// </summary>
        public override Control CreateContent()
        {
            // The first layout freezes the list. Until then, CanContinue and Save compute
            // Visible() fresh on each call.
            _shown = Visible();
            return new SetupStepView(_shown);
        }

        /// <summary>
        /// Every row on the page has to allow going on before the page does.
        /// </summary>
        public override bool CanContinue =>
            (_shown ?? Visible()).All(r => r.CanContinue);

        public override void Save()
        {
            // SaveOrder lets a row that depends on another save after the one
            // that decides it.
            foreach (var row in (_shown ?? Visible()).OrderBy(r => r.SaveOrder))
                row.Save();
        }

        /// <summary>
        /// Rows offered this run: those that are shown and, usually, not
        /// already complete — a finished row is shown only when the flow is
        /// reopened with <see cref="ShowAll"/>.
        /// </summary>
        private List<OnboardingRow> Visible() =>
            _rows.Where(r => r.IsShown && (ShowAll || !r.IsDone)).ToList();
    }
}
