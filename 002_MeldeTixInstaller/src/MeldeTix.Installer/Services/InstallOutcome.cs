/*
 * Enumerates the possible results of an install attempt and of a switch operation.
 */
using System.IO.Compression;
using MeldeTix.Licensing;
using Microsoft.Win32;

namespace MeldeTix.Installer.Services;

public enum InstallOutcome { Installed, Cancelled, Skipped, Failed }

public enum SwitchOutcome { Done, StillRunning, Failed }
