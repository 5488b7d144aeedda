/*
 * Gives the two choices an uninstall can take: keep the data in place, or remove it too.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MeldeTix.Installer.Services;
using MeldeTix.Licensing;

namespace MeldeTix.Installer.Views;

public enum UninstallChoice { KeepData, RemoveData }
