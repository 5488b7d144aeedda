using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls;

/// <summary>
/// The setup's copy-settings question — keyed as
/// <see cref="OnboardingFlow.YourSettingsKey"/>. Offered when another app on this machine
/// has stored user preferences; the most recently written one is the source.
/// </summary>
public sealed class CopySettingsRow : OnboardingRow
{
	private const string PreferencesFileName = "user_preferences.fpdata";

	// Apps whose preferences are never offered as a source.
	private static readonly string[] Skip = ["MeldeTix Installer", "MeldeTix Showcase", "MeldeTix UI Template", "My MeldeTix App"];
	/// <summary>
	/// Newest first; only the first entry is offered or copied.
	/// </summary>
	private readonly IReadOnlyList<(string Name, string Preferences)> _apps;
	private LabeledToggleSwitch? _toggle; // kept from CreateControl, for Save

	/// <summary>The setup's copy-settings row, with the other apps as sources.</summary>
	public CopySettingsRow() : this(OtherApps()) { }

	// Takes the sources as given.
	internal CopySettingsRow(IReadOnlyList<(string Name, string Preferences)> apps) => _apps = apps;

	/// <inheritdoc />
	public override string Key => OnboardingFlow.YourSettingsKey;

	/// <summary>
	/// Saved ahead of the workgroup row, since taking settings over may change where the
	/// libraries are recorded.
	/// </summary>
	public override int SaveOrder => -2;

	/// <inheritdoc />
	public override bool IsShown => _apps.Count > 0;

	/// <inheritdoc />
	public override bool IsDone => OnboardingService.IsMarkedDone(Key) || _apps.Count == 0;

	/// <inheritdoc />
	public override Control CreateControl()
	{
		// Needs at least one app. With none, IsShown is false and this index would throw.
		var name = _apps[0].Name;
		// Starts on unless the row was already marked done.
		_toggle = new LabeledToggleSwitch
		{
			Title = $"Copy settings from {name}",
			Description = "Theme, saving and the rest, as you set them there",
			IsChecked = !OnboardingService.IsMarkedDone(Key)
		};
		return _toggle;
	}

	/// <inheritdoc />
	public override void Save()
	{
		// Nothing is copied when CreateControl never ran (no toggle) or the toggle is off.
		if (_toggle?.IsChecked == true)
		{
			var (name, prefs) = _apps[0];
			AppLogger.Log(AppDataStore.CopyPreferencesFrom(prefs)
				? $"[Onboarding] settings taken over from {name}"
				: "[Onboarding] taking over settings failed; using the standard settings");
		}
		// Marked done whether settings were copied, the copy failed, or the user declined, so the
		// question isn't asked again.
		OnboardingService.MarkDone(Key);
	}

	/// <summary>
	/// The preferences files of the other apps under the shared Apps folder (newest first),
	/// except this app and the skipped ones.
	/// </summary>
	internal static IReadOnlyList<(string Name, string Preferences)> OtherApps()
	{
		try
		{
			var apps = Path.Combine(AppPaths.SharedFolder, "Apps");
			if (!Directory.Exists(apps)) return [];
			// Without AppInfo, self is null and no folder is excluded as this app.
			var self = AppInfo.IsInitialized ? AppInfo.AppName : null;
			// Each subfolder name is taken as an app name. Only folders holding a preferences file
			// are kept.
			return Directory.EnumerateDirectories(apps)
				.Select(dir => (Name: Path.GetFileName(dir), Preferences: Path.Combine(dir, PreferencesFileName)))
				.Where(a => !string.Equals(a.Name, self, StringComparison.OrdinalIgnoreCase)
					&& !Skip.Contains(a.Name, StringComparer.OrdinalIgnoreCase)
					&& File.Exists(a.Preferences))
				.OrderByDescending(a => File.GetLastWriteTimeUtc(a.Preferences))
				.ToList();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// No insight into other storages is not an error, and never a blocker.
			return [];
		}
	}
}

/// <summary>
/// The setup's units question — keyed as <see cref="OnboardingFlow.UnitsKey"/>.
/// </summary>
public sealed class UnitsRow : OnboardingRow
{
	private ComboBox _box = null!; // One control, built by the first CreateControl.

	/// <inheritdoc />
	public override string Key => OnboardingFlow.UnitsKey;

	/// <inheritdoc />
	public override bool IsDone => OnboardingService.IsMarkedDone(Key);

	/// <inheritdoc />
	public override Control CreateControl()
	{
		// A row that's done shows what's stored; otherwise the region's measurement system
		// picks the default.
		var key = IsDone ? PreferencesService.Preferences.DefaultCanvasUnit : RegionIsMetric() ? "Millimeters" : "Feet";
		// A stored unit not in the list, matched case-insensitively, falls back to Units[0],
		// millimeters.
		_box = new ComboBox { ItemsSource = Units, SelectedItem = Units.FirstOrDefault(u => string.Equals(u.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Units[0], Width = 220 };
		ItemsSort.SetRule(_box, ""); // unit labels in their listed order, not alphabetical
		return new LabeledContent { Title = "Units", Description = "How measurements are shown on the canvas", Info = "Positions are always stored in millimeters", Content = _box };
	}

	/// <inheritdoc />
	public override void Save()
	{
		// When CreateControl never ran, no unit is stored, but the row is still marked done.
		if (_box?.SelectedItem is UnitOption unit)
			PreferencesService.Preferences.DefaultCanvasUnit = unit.Key;
		OnboardingService.MarkDone(Key);
	}

	private static readonly UnitOption[] Units =
	[
		new("Millimeters", "Millimeters (mm)"),
		new("Centimeters", "Centimeters (cm)"),
		new("Meters", "Meters (m)"),
		new("Inches", "Inches (\")"),
		new("Feet", "Feet (')")
	];

	// Where the current region can't be read, metric is assumed.
	private static bool RegionIsMetric()
	{
		// RegionInfo.CurrentRegion can throw ArgumentException; metric is then assumed.
		try { return RegionInfo.CurrentRegion.IsMetric; }
		catch (ArgumentException) { return true; }
	}

	private sealed record UnitOption(string Key, string Label)
	{
		/// <summary>
		/// The ComboBox shows the label, while the key is what gets stored.
		/// </summary>
		public override string ToString() => Label;
	}
}

/// <summary>
/// The setup's library-path question — keyed as <see cref="OnboardingFlow.WorkgroupKey"/>,
/// with the full location view.
/// </summary>
public sealed class WorkgroupRow : OnboardingRow
{
	private WorkgroupLocationView? _view; // built by the first CreateControl, saved through

	/// <inheritdoc />
	public override string Key => OnboardingFlow.WorkgroupKey;

	/// <inheritdoc />
	public override int SaveOrder => -1;

	/// <inheritdoc />
	public override bool IsDone => LibraryLocation.IsConfigured;

	/// <inheritdoc />
	public override bool CanContinue => _view?.CanApply ?? true;

	/// <inheritdoc />
	public override Control CreateControl()
	{
		_view = new WorkgroupLocationView();
		// Re-raised so the flow re-reads CanContinue whenever the view's CanApply may have
		// changed.
		_view.CanApplyChanged += RaiseCanContinueChanged;
		return _view;
	}

	/// <inheritdoc />
	public override void Save() => _view?.Apply();
}

/// <summary>The setup's consent question, one toggle per consent — off unless already granted.</summary>
public sealed class PrivacyRow : OnboardingRow
{
	/// <summary>
	/// IsDone needs every consent answered. An empty list counts as done and is not shown.
	/// </summary>
	private readonly IReadOnlyList<OnboardingConsent> _consents;
	private readonly List<(OnboardingConsent Consent, LabeledToggleSwitch Toggle)> _toggles = [];

	/// <summary>The row with the consents to offer; the setup builds one with all of them.</summary>
	public PrivacyRow(IReadOnlyList<OnboardingConsent> consents) => _consents = consents;

	/// <inheritdoc />
	public override string Key => OnboardingFlow.PrivacyKey;

	/// <inheritdoc />
	public override bool IsShown => _consents.Count > 0;

	/// <inheritdoc />
	public override bool IsDone => _consents.All(c => c.Get() is not null);

	/// <inheritdoc />
	public override Control CreateControl()
	{
		var stack = new StackPanel();
		stack.Bind(StackPanel.SpacingProperty, stack.GetResourceObservable("SpacingFieldGap"));
		foreach (var consent in _consents)
		{
			// Only an explicit grant starts on; both unanswered and refused show off.
			var toggle = new LabeledToggleSwitch { Title = consent.Title, Description = consent.Description, Info = consent.Info, IsChecked = consent.Get() == true };
			_toggles.Add((consent, toggle));
			stack.Children.Add(toggle);
		}
		return stack;
	}

	/// <inheritdoc />
	public override void Save()
	{
		// Only consents with a toggle from CreateControl are set; without a control nothing is
		// written.
		foreach (var (consent, toggle) in _toggles)
			consent.Set(toggle.IsChecked);
	}
}
