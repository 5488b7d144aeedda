/*
 * Lists four install actions: a fresh install, an update, a reinstall or a downgrade.
 */
using Avalonia.Threading;
using Avalonia;
using Avalonia.Media.Imaging;
using MeldeTix.Installer.Services;
using MeldeTix.Licensing;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text.Json;

namespace MeldeTix.Installer.ViewModels;

public enum InstallAction { Install, Update, Reinstall, Downgrade }
