/*
 * Holds one shared ToastManager for the whole app, created on first use of the class.
 */
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Core;

public static class MeldeTixApp
{
    public static ToastManager ToastManager { get; } = new();
}
