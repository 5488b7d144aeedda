/*
 * Drives a license-code entry sheet: the user types a code or reuses a prefilled one, then presses
 * Activate or Enter, and the code is sent to LicenseService for explicit validation. OnLoaded
 * wires the code input events and a tunneled Enter handler, sets link visibility, shows a message
 * for the starting status, and after layout may keep a full prefilled code as a masked
 * placeholder. OnActivateClick picks the kept or typed code and replays a cached rejection for the
 * same code within one minute. Otherwise it validates, showing a loading alert only if the reply
 * takes longer than half a second. On success it shows a confirmation for two seconds and hands
 * the license to the service; on failure it stores the code, message and status for the replay
 * check.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeTix.Licensing;

public partial class LicenseSheet : UserControl
{
	public LicenseStatus? InitialStatus { get; set; }
	public string InitialCode { get; set; }
	public string BuyLicenseUrlOverride { get; set; }
	public string CatalogUrlOverride { get; set; }

	/// <summary>
	/// Window during which repeating a rejected code replays the cached message instead of calling
	/// the server.
	/// </summary>
	static readonly TimeSpan CooldownDuration = TimeSpan.FromMinutes(1);
	static readonly TimeSpan LoadingDelay = TimeSpan.FromMilliseconds(500);

	/// <summary>
	/// Cache of the last rejected validation; success sets this to null, which disables replay.
	/// </summary>
	string _lastValidatedCode;
	DateTime _lastValidatedAt;
	string _lastErrorMessage;
	LicenseStatus? _lastErrorStatus;
	/// <summary>
	/// Full code taken from InitialCode on load; it is used in place of typed input while the input
	/// box is empty.
	/// </summary>
	string _keptCode;
	/// <summary>
	/// Token source for the pending loading-alert timer; each activation cancels the previous one
	/// before creating its own.
	/// </summary>
	CancellationTokenSource _loadingDelayCts;

	public LicenseSheet()
	{
		InitializeComponent();
	}

	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		CodeInput.CodeCompleted += OnCodeCompleted;
		CodeInput.Submitted += (_, _) =>
		{
			if (ActivateButton.IsVisible && ActivateButton.IsEnabled)
				OnActivateClick(ActivateButton, new RoutedEventArgs());
		};
		CodeInput.CodeChanged += OnCodeChanged;

		// Tunneled so it fires before deeper handlers; lets us flip Handled
		// before OTP redirects the key into a slot.
		AddHandler(KeyDownEvent, OnSheetKeyDown, RoutingStrategies.Tunnel, true);

		UpdateLinksForStatus(InitialStatus);

		// These statuses show their message on load whether or not a code was supplied.
		bool isNonCacheableStatus = InitialStatus is
			LicenseStatus.Expired or
			LicenseStatus.Inactive or
			LicenseStatus.UserInactive or
			LicenseStatus.Error or
			LicenseStatus.DeviceCooldown or
			LicenseStatus.DemoOffline or
			LicenseStatus.DemoEnded or
			LicenseStatus.AppUpdateRequired or
			LicenseStatus.VerificationRequired;

		// Any other status shows a message only when a code was passed in and the status is not
		// ProductNotLicensed; with no status, nothing is shown.
		if (isNonCacheableStatus ||
			(InitialStatus.HasValue &&
			 InitialStatus != LicenseStatus.ProductNotLicensed &&
			 !string.IsNullOrWhiteSpace(InitialCode)))
		{
			ShowError(LicenseValidator.MessageFor(InitialStatus!.Value),
				InitialStatus == LicenseStatus.DemoEnded
					? AlertVariant.Warning
					: AlertVariant.Info);
		}

		// Deferred so the first layout pass has settled before we resize
		// the sheet to fit.
		Dispatcher.UIThread.Post(() =>
		{
			// The code is kept only if its length without dashes fills every slot, e.g. 4 groups
			// of 4 slots need 16 characters, so "ABCD-EFGH-IJKL-MNOP" qualifies.
			if (!string.IsNullOrWhiteSpace(InitialCode) &&
				InitialCode.Replace("-", string.Empty).Length ==
					CodeInput.SlotsPerGroup * CodeInput.GroupCount)
			{
				_keptCode = InitialCode;
				CodeInput.Placeholder = LicenseInfo.MaskCode(InitialCode);
				ActivateButton.IsEnabled = true;
			}

			this.FindAncestorOfType<SheetOverlay>()?.FitHeightToContent();
		}, DispatcherPriority.Loaded);
	}

	void OnSheetKeyDown(object sender, KeyEventArgs e)
	{
		// Only handle Enter, and only when modifier-less.
		if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;

		// Let buttons handle Enter themselves.
		if (e.Source is Button) return;

		// A complete, focused OTP input submits on its own.
		if (CodeInput.IsKeyboardFocusWithin && CodeInput.IsComplete) return;

		// Falls back to Activate under the same visible-and-enabled gate the Submitted handler
		// uses.
		if (!ActivateButton.IsVisible || !ActivateButton.IsEnabled) return;

		e.Handled = true;
		OnActivateClick(ActivateButton, new RoutedEventArgs());
	}

	void OnCodeChanged(object sender, string code)
	{
		// Activate is enabled by a complete typed code, or by an empty input while a kept code
		// exists.
		ActivateButton.IsEnabled = CodeInput.IsComplete || UsesKeptCode;
	}

	bool UsesKeptCode
	{
		// Typing any character switches away from the kept code.
		get { return _keptCode != null && string.IsNullOrEmpty(CodeInput.Code); }
	}

	void OnCodeCompleted(object sender, string code)
	{
		// Don't auto-validate; user clicks Activate
	}

	async void OnActivateClick(object sender, RoutedEventArgs e)
	{
		string code = UsesKeptCode ? _keptCode : CodeInput.Code;
		if (!UsesKeptCode)
		{
			if (string.IsNullOrWhiteSpace(code) || !CodeInput.IsComplete)
			{
				ShowError("Please enter a complete license code.");
				return;
			}
		}

		// Same code within the cooldown window has already been rejected as
		// an explicit result; replay the cached message rather than spending
		// a server round-trip.
		if (_lastValidatedCode != null &&
		    string.Equals(code, _lastValidatedCode, StringComparison.OrdinalIgnoreCase) &&
		    DateTime.UtcNow - _lastValidatedAt < CooldownDuration &&
		    _lastErrorStatus != LicenseStatus.NetworkError)
		{
			// NetworkError results are never replayed, so a retry after a connection failure
			// reaches the server; the code match ignores case.
			UpdateLinksForStatus(_lastErrorStatus);
			ShowError(_lastErrorMessage ?? "License validation failed.");
			return;
		}

		ErrorAlert.IsVisible = false;
		ActivateButton.IsEnabled = false;

		// The 500ms gate stops the loading alert flashing on quick responses.
		_loadingDelayCts?.Cancel();
		_loadingDelayCts = new CancellationTokenSource();
		// Local copy so this activation cancels its own timer even if a later click replaces the
		// field.
		var delayCts = _loadingDelayCts;

		_ = ShowLoadingAfterDelay(delayCts.Token);

		try
		{
			var result = await LicenseService.Instance.ValidateAsync(code, @explicit: true);

			// Cancelling before hiding stops a timer that has not fired from showing the loading
			// alert after the reply.
			delayCts.Cancel();
			LoadingAlert.IsVisible = false;

			if (result.HasLicense && result.License != null)
			{
				// With the cache cleared, any later attempt goes to the server.
				_lastValidatedCode = null;

				SuccessAlert.Message = "License activated successfully!";
				SuccessAlert.IsVisible = true;
				ActivateButton.IsVisible = false;

				// Keeps the success message on screen for two seconds before the service takes
				// over with the license.
				await Task.Delay(2000);

				LicenseService.Instance.CompleteWithLicense(result.License);
			}
			else
			{
				// Stored for the replay check: a rejection at time T is replayed for the same code
				// until T plus one minute.
				_lastValidatedCode = code;
				_lastValidatedAt = DateTime.UtcNow;
				_lastErrorMessage = result.ErrorMessage ?? "License validation failed.";
				_lastErrorStatus = result.Status;

				ActivateButton.IsEnabled = true;
				UpdateLinksForStatus(result.Status);
				ShowError(_lastErrorMessage,
					result.Status == LicenseStatus.DemoEnded
						? AlertVariant.Warning
						: AlertVariant.Error);
			}
		}
		catch (Exception ex)
		{
			// Exceptions are not cached, so the same code can be retried at once.
			delayCts.Cancel();
			LoadingAlert.IsVisible = false;
			ActivateButton.IsEnabled = true;
			ShowError($"An error occurred: {ex.Message}");
		}
	}

	async Task ShowLoadingAfterDelay(CancellationToken ct)
	{
		try
		{
			await Task.Delay(LoadingDelay, ct);
			// Cancellation is checked after the delay and again on the UI thread, since it can
			// arrive between these points.
			if (!ct.IsCancellationRequested)
			{
				// Timer callback may fire on a thread-pool thread; UI
				// mutations need to land on the UI thread.
				Dispatcher.UIThread.Post(() =>
				{
					if (!ct.IsCancellationRequested) LoadingAlert.IsVisible = true;
				});
			}
		}
		catch (TaskCanceledException) { }
	}

	void OnBuyLicenseClick(object sender, TappedEventArgs e)
	{
		// A non-null override wins, even an empty one.
		UrlOpener.Open(BuyLicenseUrlOverride ?? LicenseService.Instance.BuyLicenseUrl);
	}

	void OnCatalogClick(object sender, TappedEventArgs e)
	{
		UrlOpener.Open(CatalogUrlOverride ?? LicenseService.Instance.CatalogUrl);
	}

	void OnManageLicenseClick(object sender, TappedEventArgs e)
	{
		UrlOpener.Open(LicenseService.Instance.ManageLicenseUrl);
	}

	void OnContactClick(object sender, TappedEventArgs e)
	{
		UrlOpener.Open(LicenseService.Instance.ContactUrl);
	}

	void UpdateLinksForStatus(LicenseStatus? status)
	{
		var service = LicenseService.Instance;

		// Each link is hidden when its URL is empty.
		BuyLicenseLink.IsVisible = !string.IsNullOrEmpty(BuyLicenseUrlOverride ?? service.BuyLicenseUrl);
		CatalogLink.IsVisible = !string.IsNullOrEmpty(CatalogUrlOverride ?? service.CatalogUrl);
		ContactLink.IsVisible = !string.IsNullOrEmpty(service.ContactUrl);
		ManageLicenseLink.IsVisible = !string.IsNullOrEmpty(service.ManageLicenseUrl);

		// Links run Buy, Catalog, Manage, Contact; a separator shows only when the link before it
		// and at least one later link are visible.
		Sep1.IsVisible = BuyLicenseLink.IsVisible &&
			(CatalogLink.IsVisible || ManageLicenseLink.IsVisible || ContactLink.IsVisible);
		Sep2.IsVisible = CatalogLink.IsVisible &&
			(ManageLicenseLink.IsVisible || ContactLink.IsVisible);
		Sep3.IsVisible = ManageLicenseLink.IsVisible && ContactLink.IsVisible;
	}

	void ShowError(string message, AlertVariant variant = AlertVariant.Error)
	{
		// Posted to the UI thread, so both the load path and the code after an await can call it;
		// the variant defaults to Error.
		Dispatcher.UIThread.Post(() =>
		{
			ErrorAlert.Variant = variant;
			ErrorAlert.Message = message;
			ErrorAlert.IsVisible = true;
		});
	}
}
