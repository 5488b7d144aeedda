using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Builds the product's first-launch setup. Reorder it by moving lines, or lay one
/// question out as a card with <see cref="OnboardingSetup.Card"/>.
/// </summary>
/// <remarks>
/// <para>
/// Each <see cref="OnboardingSetup"/> question is a row on a setup page. The company picker
/// is a page of its own, and an app's own steps are placed with <see cref="Page(OnboardingStep)"/>.
/// </para>
/// <para>
/// The keyed rows you can write: <see cref="OnboardingSetup.CopySettings"/> (<see cref="OnboardingFlow.YourSettingsKey"/>),
/// <see cref="OnboardingSetup.Units"/> (<see cref="OnboardingFlow.UnitsKey"/>),
/// <see cref="OnboardingSetup.Workgroup"/> (<see cref="OnboardingFlow.WorkgroupKey"/>),
/// <see cref="OnboardingSetup.Privacy"/> (<see cref="OnboardingFlow.PrivacyKey"/>), and
/// the company picker page (<see cref="OnboardingFlow.CompanyKey"/>).
/// Address one with <see cref="OnboardingSetup.Row"/> / <see cref="OnboardingFlow.Page(string)"/>.
/// </para>
/// <para>
/// <see cref="Default"/> is the product's setup — the units and your settings if there are any,
/// then the libraries and the consents, with the company picker if the app has companies.
/// It's a layout, not the mandatory set: a registered step with no home in it is appended.
/// </para>
/// </remarks>
public sealed class OnboardingFlow
{
	/// <summary>
	/// Your settings (<see cref="CopySettingsRow"/>) — <c>"your-settings"</c>.
	/// </summary>
	public const string YourSettingsKey = "your-settings";

	/// <summary>
	/// The workgroup (<see cref="WorkgroupRow"/>) — <c>"libraries"</c>.
	/// </summary>
	public const string WorkgroupKey = "libraries";

	/// <summary>The units (<see cref="UnitsRow"/>) — <c>"units"</c>.</summary>
	public const string UnitsKey = "units";

	/// <summary>The consents (<see cref="PrivacyRow"/>) — <c>"privacy"</c>.</summary>
	public const string PrivacyKey = "privacy";

	/// <summary>The company picker (<see cref="CompanySetupStep"/>) — <c>"company"</c>.</summary>
	public const string CompanyKey = "company";

	/// <summary>
	/// Keys may repeat here. Build keeps only the first entry for each key, compared ordinally, and
	/// ignores the rest.
	/// </summary>
	private readonly List<Entry> _entries = [];

	/// <summary>The product's first-launch setup — the units and your settings if there are any, then the libraries and the consents.</summary>
	public static OnboardingFlow Default => new OnboardingFlow()
		.Setup(s => s.Card("You", null, c => c.Units().CopySettings())
					 .Card("Your data", null, c => c.Workgroup().Privacy()))
		.Company();

	/// <summary>The entries as they stand, in order, duplicates included.</summary>
	public IReadOnlyList<string> Keys => _entries.Select(e => e.Key).ToList();

	/// <summary>
	/// Adds the first-launch questions as one page: the keyed rows it names
	/// (<see cref="OnboardingSetup.Workgroup"/>, <see cref="OnboardingSetup.Units"/>,
	/// <see cref="OnboardingSetup.Privacy"/>, <see cref="OnboardingSetup.Row(OnboardingRow)"/>)
	/// and <see cref="OnboardingSetup.Card"/>, for laying them out.
	/// </summary>
	public OnboardingFlow Setup(Action<OnboardingSetup> rows)
	{
		ArgumentNullException.ThrowIfNull(rows);
		var setup = new OnboardingSetup();
		rows(setup);
		// Every setup page shares SetupStep.StepKey, so only the first Setup call is shown and any
		// later one is dropped as a duplicate.
		_entries.Add(new Entry(Key: SetupStep.StepKey, Step: null, Setup: setup));
		return this;
	}

	/// <summary>Adds the company picker, where this app has companies.</summary>
	public OnboardingFlow Company()
	{
		// Recorded whatever the app has; Build decides whether the picker appears.
		_entries.Add(new Entry(Key: CompanyKey, Step: null, Setup: null, Company: true));
		return this;
	}

	/// <summary>Adds an app's own step.</summary>
	public OnboardingFlow Page(OnboardingStep step)
	{
		ArgumentNullException.ThrowIfNull(step);
		_entries.Add(new Entry(step.Key, step, Setup: null));
		return this;
	}

	/// <summary>
	/// Adds the <see cref="OnboardingStep.Key"/> of a registered step. An unfamiliar key is
	/// reported and left out.
	/// </summary>
	public OnboardingFlow Page(string key)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(key);
		// The key is not checked here. Build looks it up among the registered steps and passes an
		// unknown one to unknownKey.
		_entries.Add(new Entry(key, Step: null, Setup: null));
		return this;
	}

	/// <summary>
	/// What the flow shows: the entries in order (duplicates dropped), then the registered
	/// steps nothing placed. The company picker only counts where the app has companies.
	/// An unfamiliar key is handed to <paramref name="unknownKey"/>.
	/// </summary>
	internal IReadOnlyList<OnboardingStep> Build(
		IReadOnlyList<OnboardingStep> registered, bool hasCompanies,
		IReadOnlyList<OnboardingConsent> consents, Action<string>? unknownKey = null)
	{
		var steps = new List<OnboardingStep>();
		var seen = new HashSet<string>(StringComparer.Ordinal);

		foreach (var entry in _entries)
		{
			// A key counts as seen even when its entry shows nothing, such as an empty setup page,
			// the picker without companies, or an unknown key. A registered step with that key is
			// then not appended either. Row keys inside a setup page are never added to this set.
			if (!seen.Add(entry.Key)) continue;
			if (entry.Setup is { } setup)
			{
				var rows = setup.Build(hasCompanies, consents);
				// A setup page whose rows all resolved to nothing is left out rather than shown
				// empty.
				if (rows.Count > 0) steps.Add(new SetupStep(rows));
				continue;
			}
			if (entry.Company)
			{
				if (hasCompanies) steps.Add(new CompanySetupStep());
				continue;
			}
			if (entry.Step is { } ownStep)
			{
				steps.Add(ownStep);
				continue;
			}
			// Matched ordinally against the registered steps; the first step with that key wins.
			if (registered.FirstOrDefault(s => string.Equals(s.Key, entry.Key, StringComparison.Ordinal)) is { } known)
				steps.Add(known);
			else
				unknownKey?.Invoke(entry.Key);
		}

		// Whatever nothing was told about, asked once after the placed entries.
		foreach (var step in registered)
			if (seen.Add(step.Key))
				steps.Add(step);

		return steps;
	}

	private sealed record Entry(string Key, OnboardingStep? Step, OnboardingSetup? Setup, bool Company = false);
}

/// <summary>
/// The rows of one <see cref="OnboardingFlow.Setup"/> page — a form of questions, optionally
/// grouped into cards.
/// </summary>
public sealed class OnboardingSetup
{
	/// <summary>
	/// One entry per key on a page. The card is captured when the row is added, not when the page
	/// is built.
	/// </summary>
	private readonly List<(string Key, OnboardingRow? Row, OnboardingCard? Card)> _rows = [];
	/// <summary>
	/// Non-null only while a Card callback runs; rows added then land in that card.
	/// </summary>
	private OnboardingCard? _card;

	/// <summary>The product's keyed row — copies your settings from another app (<see cref="OnboardingFlow.YourSettingsKey"/>).</summary>
	public OnboardingSetup CopySettings() => Add(OnboardingFlow.YourSettingsKey, null);

	/// <summary>The product's keyed row — the units shown on the canvas (<see cref="OnboardingFlow.UnitsKey"/>).</summary>
	public OnboardingSetup Units() => Add(OnboardingFlow.UnitsKey, null);

	/// <summary>The product's keyed row — where the libraries live (<see cref="OnboardingFlow.WorkgroupKey"/>).</summary>
	public OnboardingSetup Workgroup() => Add(OnboardingFlow.WorkgroupKey, null);

	/// <summary>The product's keyed row — which features may record anonymous data (<see cref="OnboardingFlow.PrivacyKey"/>).</summary>
	public OnboardingSetup Privacy() => Add(OnboardingFlow.PrivacyKey, null);

	/// <summary>
	/// One of the app's own rows, in its place — and, like a keyed row, laid out where the
	/// setup puts it: in a <see cref="Card"/>, or outside of one.
	/// </summary>
	public OnboardingSetup Row(OnboardingRow row)
	{
		ArgumentNullException.ThrowIfNull(row);
		return Add(row.Key, row);
	}

	/// <summary>
	/// Groups rows into a settings card: a titled surface the children render inside, in the
	/// order they were added. Cards can't be nested.
	/// </summary>
	/// <param name="title">The card's heading.</param>
	/// <param name="description">An optional line under the heading.</param>
	/// <param name="rows">Fills the card with the rows — keyed rows or an app's <see cref="Row(OnboardingRow)"/>.</param>
	public OnboardingSetup Card(string title, string? description, Action<OnboardingSetup> rows)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(title);
		ArgumentNullException.ThrowIfNull(rows);
		// Cards are one level deep. Calling Card inside a Card callback throws.
		if (_card is not null) throw new InvalidOperationException("A card cannot hold another card.");
		_card = new OnboardingCard(title, description);
		// Reset in finally, so a throwing callback doesn't leave later rows inside this card.
		try { rows(this); } finally { _card = null; }
		return this;
	}

	/// <summary>The entries as they stand, in order.</summary>
	public IReadOnlyList<string> Keys => _rows.Select(r => r.Key).ToList();

	private OnboardingSetup Add(string key, OnboardingRow? row)
	{
		// A repeated key is ignored, and the first placement keeps its card. Units() followed by
		// Card(…, c => c.Units()) leaves units outside the card.
		if (_rows.All(r => r.Key != key)) _rows.Add((key, row, _card));
		return this;
	}

	/// <summary>
	/// The step's rows, in order, the keyed ones resolved to their rows. The consents row is
	/// left out when there are no consents, and an unfamiliar key is skipped.
	/// </summary>
	internal IReadOnlyList<OnboardingRow> Build(bool hasCompanies, IReadOnlyList<OnboardingConsent> consents)
	{
		var rows = new List<OnboardingRow>();
		foreach (var (key, ownRow, card) in _rows)
		{
			// An app's own row is used as given, even under a product key. Keyed rows are built
			// fresh on each Build.
			var row = ownRow ?? key switch
			{
				OnboardingFlow.YourSettingsKey => (OnboardingRow)new CopySettingsRow(),
				OnboardingFlow.UnitsKey => new UnitsRow(),
				OnboardingFlow.WorkgroupKey => new WorkgroupRow(),
				OnboardingFlow.PrivacyKey when consents.Count > 0 => new PrivacyRow([.. consents]),
				_ => null
			};
			if (row is not null)
			{
				// Set on the row instance itself, so building again reassigns an app's own row to
				// the card of this placement.
				row.Card = card;
				rows.Add(row);
			}
		}
		return rows;
	}
}

/// <summary>
/// A settings card: a titled surface the <see cref="OnboardingSetup"/> rows inside it render
/// within, in order.
/// </summary>
public sealed record OnboardingCard(string Title, string? Description);

/// <summary>
/// One question asked inside the first-launch setup. Implement this for a question the
/// product doesn't ask and place it with <see cref="OnboardingSetup.Row"/>; applying the
/// answer is <see cref="Save"/>'s job.
/// </summary>
public abstract class OnboardingRow
{
	/// <summary>The key the row is registered under — what the flow lists.</summary>
	public abstract string Key { get; }

	/// <summary>True when the row has nothing left to ask.</summary>
	public abstract bool IsDone { get; }

	/// <summary>True when the row has anything worth showing.</summary>
	public virtual bool IsShown => true;

	/// <summary>True when what the row has is acceptable and Continue may proceed.</summary>
	public virtual bool CanContinue => true;

	/// <summary>Raised when <see cref="CanContinue"/> could have changed — read it again.</summary>
	public event Action? CanContinueChanged;

	/// <summary>The row's control.</summary>
	public abstract Control CreateControl();

	/// <summary>Applies what the row's control says.</summary>
	public abstract void Save();

	/// <summary>Raises <see cref="CanContinueChanged"/>.</summary>
	protected void RaiseCanContinueChanged() => CanContinueChanged?.Invoke();

	/// <summary>
	/// The card the row sits in, when the setup grouped its rows; otherwise null.
	/// </summary>
	public OnboardingCard? Card { get; set; }

	/// <summary>
	/// Where <see cref="Save"/> runs against the other rows — lower values first. Zero by default.
	/// </summary>
	public virtual int SaveOrder => 0;
}
