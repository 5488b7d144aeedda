/*
 * Event data holding a license and a flag for whether it was activated just now, both fixed at
 * construction.
 */
using System;
using MeldeTix.Licensing;

namespace MeldeTix.Installer.Views.Pages;

public sealed class LicenseActivatedEventArgs : EventArgs
{
    public LicenseActivatedEventArgs(LicenseInfo license, bool activatedNow)
    {
        License = license;
        ActivatedNow = activatedNow;
    }

    public LicenseInfo License { get; }
    public bool ActivatedNow { get; }
}
