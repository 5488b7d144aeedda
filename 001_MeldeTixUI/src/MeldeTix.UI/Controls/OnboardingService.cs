using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls
{
    /// <summary>
    /// Shows the first-run overlay when at least one registered step still has
    /// work to do.
    ///
    /// Completion is asked of each step itself, so the check is state-based:
    /// a step added in a later release still gets shown once, and a finished
    /// one is not shown again.
    ///
    /// One overlay at a time: while one is open, a further request does nothing.
    /// </summary>
    public static class OnboardingService
    {
        /// <summary>
        /// Gate guards the three collections below; IsOpen is read and written outside it.
        /// </summary>
        private static readonly object Gate = new();

        // Steps and consent questions registered by the app, replaced by key.
        // A name in the flow without a registered step is skipped and logged once.
        private static readonly List<OnboardingStep> AppSteps = new();
        private static readonly List<OnboardingConsent> ConsentItems = new();
        private static readonly HashSet<string> LoggedUnknown = new(StringComparer.Ordinal);

        /// <summary>
        /// The order and layout of the steps and the analytics questions.
        /// Set once during startup, before the first call.
        /// </summary>
        public static OnboardingFlow Flow { get; set; } = OnboardingFlow.Default;

        public static bool IsEnabled { get; set; }
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// The registered consent questions — choices rather than steps.
        /// </summary>
        public static IReadOnlyList<OnboardingConsent> Consents
        {
            // This hands out a copy, so a caller can iterate while another thread registers a
            // question.
            get { lock (Gate) return ConsentItems.ToList(); }
        }

        public static void RegisterStep(OnboardingStep step)
        {
            ArgumentNullException.ThrowIfNull(step);
            lock (Gate)
            {
                // A second step with the same key (compared ordinally) replaces the first and
                // moves to the end of the list.
                AppSteps.RemoveAll(s => string.Equals(s.Key, step.Key, StringComparison.Ordinal));
                AppSteps.Add(step);
            }
        }

        public static void RegisterConsent(OnboardingConsent consent)
        {
            ArgumentNullException.ThrowIfNull(consent);
            lock (Gate)
            {
                // Replacement by key works the same way as for steps: the newer question wins and
                // goes last.
                ConsentItems.RemoveAll(c => string.Equals(c.Key, consent.Key, StringComparison.Ordinal));
                ConsentItems.Add(consent);
            }
        }

        // ---- completion state --------------------------------------------

        private const string DonePrefix = "onboarding.done.";

        /// <summary>
        /// The flag is stored per key under a fixed prefix; for the "setup" key that is
        /// "onboarding.done.setup". An unset key reads as not done.
        /// </summary>
        public static bool IsMarkedDone(string key) =>
            PreferencesService.Preferences.Get(DonePrefix + key, false);

        public static void MarkDone(string key) =>
            PreferencesService.Preferences.Set(DonePrefix + key, true);

        // ---- resolution --------------------------------------------------

        /// <summary>
        /// The steps this flow shows right now, built by <see cref="Flow"/> from
        /// the registered steps and consent questions.
        ///
        /// A name in the flow with no step registered behind it is skipped and
        /// logged once.
        /// </summary>
        public static IReadOnlyList<OnboardingStep> AllSteps()
        {
            List<OnboardingStep> steps;
            List<OnboardingConsent> questions;
            lock (Gate)
            {
                // These are snapshots, so Flow.Build and every step's callbacks run without
                // holding Gate.
                steps = AppSteps.ToList();
                questions = ConsentItems.ToList();
            }

            return Flow.Build(steps, CompanyService.IsEnabled, questions,
                key =>
                {
                    // HashSet.Add returns false for a key already seen, so each unknown name is
                    // logged once per process, not once per build.
                    lock (Gate)
                        if (!LoggedUnknown.Add(key)) return;
                    AppLogger.Log($"[Onboarding] step '{key}' is in the flow but not registered; skipped");
                });
        }

        public static IReadOnlyList<OnboardingStep> PendingSteps() =>
            AllSteps().Where(s => !s.IsDone).ToList();

        public static Task ShowIfNeededAsync()
        {
            IReadOnlyList<OnboardingStep> pending;
            // If a step throws while the list is being built, the failure is logged and no overlay
            // is shown, so nothing reaches the caller.
            try { pending = PendingSteps(); }
            catch (Exception ex)
            {
                AppLogger.Log("[Onboarding] could not determine pending steps: " + ex.Message);
                return Task.CompletedTask;
            }
            if (pending.Count == 0) return Task.CompletedTask;

            AppLogger.Log($"[Onboarding] showing {pending.Count} page(s): {string.Join(", ", pending.Select(s => s.Key))}");
            return ShowAsync(pending, closable: false);
        }

        /// <summary>
        /// Reopens the whole flow from Settings.
        /// Nothing is reset, so a finished step keeps its answer; the setup
        /// page shows every row again, finished ones included, and the sheet
        /// can be dismissed.
        /// </summary>
        public static Task ShowAgainAsync()
        {
            var steps = AllSteps();
            foreach (var s in steps.OfType<SetupStep>())
                s.ShowAll = true;
            return ShowAsync(steps, closable: true);
        }

        private static Task ShowAsync(IReadOnlyList<OnboardingStep> steps, bool closable)
        {
            // A request while a sheet is open completes at once; the returned task does not wait
            // for the open sheet.
            if (IsOpen || steps.Count == 0) return Task.CompletedTask;

            // Without this option, code awaiting the task would run inline inside the OnClosed
            // callback.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            var vm = new OnboardingViewModel(steps);
            var view = new OnboardingSheet(vm, closable);

            var builder = SheetService.Instance.ShowSheet(view)
                .OnClosed(() =>
                {
                    IsOpen = false;
                    tcs.TrySetResult();
                });

            // The first-run sheet can't be dismissed, so finishing the last page is the only way
            // to close it.
            builder = closable ? builder.Dismissible(true) : builder.CannotBeDismissed();

            // The flag is set before Show, so a request raised during Show already sees the sheet
            // as open.
            IsOpen = true;

            // The handle closes it; OnClosed above clears the "is it still
            // open" flag once the sheet has been shown.
            var handle = builder.Show();

            if (handle is null)
            {
                // A null handle means the sheet is not visible; since OnClosed won't fire now —
                // the flag must be reset here, not left set.
                IsOpen = false;
                tcs.TrySetResult();
                return tcs.Task;
            }

            // Finishing the last page closes the sheet.
            vm.Completed += () =>
            {
                AppLogger.Log("[Onboarding] finished");
                // Closing through the handle runs OnClosed, which clears IsOpen and completes the
                // task.
                handle.Close();
            };

            return tcs.Task;
        }
    }
}
