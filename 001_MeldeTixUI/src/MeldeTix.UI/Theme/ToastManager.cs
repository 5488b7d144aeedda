using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Theme;

/// <summary>
/// Shows toasts in the window the user works in (the <see cref="ToastHost"/> every
/// <see cref="FpWindow"/> carries) and keeps each finished message in <see cref="ToastHistory"/>.
/// Safe to call from any thread; without a window the toast only lands in the history.
/// </summary>
public class ToastManager
{
    private readonly List<ToastHost> _hosts = [];

    internal void AddHost(ToastHost host) => _hosts.Add(host);

    internal void RemoveHost(ToastHost host) => _hosts.Remove(host);

    internal ToastHandle Show(string title, string? content, Notification variant, bool loading, bool track)
    {
        var handle = new ToastHandle(title, content, variant, loading);
        if (track)
            AppLogger.Log($"[TOAST] {variant}: {title}{(string.IsNullOrEmpty(content) ? "" : " - " + content)}");
        // A loading toast is a "busy" sign, not a message anyone could have missed.
        if (!loading)
            ToastHistory.Add(new ToastHistoryEntry { Title = title, Content = content, Variant = variant, Time = DateTime.Now });

        if (Dispatcher.UIThread.CheckAccess())
            Present(handle);
        else
            Dispatcher.UIThread.Post(() => Present(handle));
        return handle;
    }

    private void Present(ToastHandle handle)
    {
        if (!handle.IsDismissed)
            PickHost()?.Add(handle);
    }

    // The active window first, then the main window, then the newest one.
    private ToastHost? PickHost()
    {
        var main = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        return _hosts.FirstOrDefault(h => TopLevel.GetTopLevel(h) is Window { IsActive: true })
               ?? _hosts.FirstOrDefault(h => main != null && TopLevel.GetTopLevel(h) == main)
               ?? _hosts.LastOrDefault();
    }
}

/// <summary>Fluent toast set-up that <see cref="ToastBuilderExtensions.CreateToast"/> starts.</summary>
public class ToastBuilder
{
    private readonly ToastManager _manager;
    private readonly string _title;
    private string? _content;
    private bool _track;

    internal ToastBuilder(ToastManager manager, string title)
    {
        _manager = manager;
        _title = title;
    }

    public ToastBuilder WithContent(string content)
    {
        _content = content;
        return this;
    }

    /// <summary>Also writes the toast to the app log, so it travels with a bug or crash report.</summary>
    public ToastBuilder Track()
    {
        _track = true;
        return this;
    }

    public ToastHandle ShowSuccess() => _manager.Show(_title, _content, Notification.Success, false, _track);

    public ToastHandle ShowError() => _manager.Show(_title, _content, Notification.Error, false, _track);

    public ToastHandle ShowWarning() => _manager.Show(_title, _content, Notification.Warning, false, _track);

    public ToastHandle ShowInfo() => _manager.Show(_title, _content, Notification.Info, false, _track);

    /// <summary>A toast with a progress sign that stays until <see cref="ToastHandle.Dismiss"/>.</summary>
    public ToastHandle ShowLoading(Notification variant) => _manager.Show(_title, _content, variant, true, _track);
}

/// <summary>A shown toast; <see cref="Dismiss"/> takes it away before its time.</summary>
public class ToastHandle
{
    internal ToastHandle(string title, string? content, Notification variant, bool loading)
    {
        Title = title;
        Content = content;
        Variant = variant;
        IsLoading = loading;
    }

    internal string Title { get; }
    internal string? Content { get; }
    internal Notification Variant { get; }
    internal bool IsLoading { get; }
    internal bool IsDismissed { get; private set; }

    internal event Action? Dismissed;

    public void Dismiss()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Dismiss);
            return;
        }
        if (IsDismissed)
            return;
        IsDismissed = true;
        Dismissed?.Invoke();
    }
}

public static class ToastBuilderExtensions
{
    public static ToastBuilder CreateToast(this ToastManager manager, string title) => new(manager, title);
}
