namespace MeldeTix.Licensing;

/// <summary>Result of "Check license" (<see cref="LicenseService.CheckNowAsync"/>): outcome, server status, readable changes.</summary>
public sealed record LicenseCheckResult(LicenseCheckOutcome Outcome, LicenseStatus Status, IReadOnlyList<string> Changes, string? Message = null);
