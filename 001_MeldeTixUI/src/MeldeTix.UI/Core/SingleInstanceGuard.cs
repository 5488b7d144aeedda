using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace MeldeTix.UI.Core;

/// <summary>
/// At most one GUI process per user. A second launch hands its argv to
/// the first, brings it forward, and exits: an imported workspace
/// answers where the operator already is.
/// <para>
/// Claim is a named mutex (Windows) or an exclusively locked file
/// (POSIX); first instance owns a background listener that shows the
/// main window and passes on the received arguments. Named pipe on
/// Windows, unix socket elsewhere — the pipe carries no secret, only the
/// operator's own launch arguments.
/// </para>
/// </summary>
public static class SingleInstanceGuard
{
    /// <summary>
    /// Off means every launch proceeds as its own instance.
    /// </summary>
    internal static bool _singleInstance;
    private static Mutex? _mutex;
    private static FileStream? _lockFile;
    private static CancellationTokenSource? _listenerCts;
    private static IClassicDesktopStyleApplicationLifetime? _desktop;

    /// <summary>
    /// Returns true if this process is the permitted instance and startup
    /// should continue; false after handing our launch arguments to the
    /// running instance (and raising its window) — the caller must shut
    /// the desktop down. Always true with the toggle off.
    /// </summary>
    public static bool Ensure(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (!_singleInstance)
        {
            return true;
        }

        if (!TryClaim())
        {
            // With no startup arguments, an empty list is sent; the first instance still comes to
            // the front.
            TrySendArgs(AppInfo.StartupArgs ?? Array.Empty<string>());
            // Posted rather than called inline, so shutdown runs after Ensure has returned false.
            Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
            return false;
        }

        _desktop = desktop;
        _listenerCts = new CancellationTokenSource();
        // Not awaited; the listener loop catches its own failures.
        _ = ListenForSecondInstanceAsync(_listenerCts.Token);
        // Each release step has its own try, so one failure does not skip the rest.
        desktop.Exit += (_, _) =>
        {
            try { _listenerCts?.Cancel(); } catch { }
            try { _mutex?.ReleaseMutex(); } catch { }   // Windows-owned handles
            try { _mutex?.Dispose(); } catch { }
            try { _lockFile?.Dispose(); } catch { }     // POSIX: lock drops with the fd
        };
        return true;
    }

    /// <summary>
    /// Returns true when the claim holds. Windows: a session-local named
    /// mutex. POSIX: a process-lifetime exclusive lock on a file in the
    /// app's data folder; the fd stays open for the whole process, so the
    /// lock dies with it.
    /// </summary>
    private static bool TryClaim()
    {
        if (OperatingSystem.IsWindows())
        {
            // initiallyOwned plus createdNew means this process holds the mutex from here on.
            _mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
            if (createdNew)
            {
                return true;
            }
            // Only the handle is closed. The mutex belongs to the other process and is not
            // released.
            _mutex.Dispose();   // not our claim; never release it
            _mutex = null;
            return false;
        }
        try
        {
            Directory.CreateDirectory(AppPaths.AppFolder);
            // FileShare.None makes a second open fail with IOException. The stream stays in a
            // static field so the lock lasts the whole process.
            _lockFile = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;   // another process holds the lock
        }
        catch (UnauthorizedAccessException)
        {
            return true;    // no data folder: cannot claim, never block
        }
    }

    private static string MutexName => AppInfo.AppName + "_SingleInstance";

    private static string LockPath => Path.Combine(AppPaths.AppFolder, "instance.lock");

    /// <summary>
    /// Windows: a named pipe. POSIX: a unix domain socket in the app's local
    /// data folder; when that path is too long for a socket, the temp folder
    /// is used with the user name in the file name.
    /// </summary>
    private static string PipeName
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return AppInfo.AppName + "_SingleInstance_Pipe";
            }
            // Anything but letters and digits becomes '-': "My App.1" gives "My-App-1".
            var safe = new string(AppInfo.AppName.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
            var local = Path.Combine(AppPaths.LocalFolder, safe + ".sock");
            // Unix socket paths hold only about 104 to 108 bytes, depending on the platform, so
            // long paths move to the temp folder.
            if (local.Length > 100)
            {
                // The user name keeps different users' sockets apart in a shared temp folder.
                return Path.Combine(Path.GetTempPath(), "fp-" + Environment.UserName + "-" + safe + ".sock");
            }
            return local;
        }
    }

    /// <summary>
    /// The pipe only connects processes of the same user.
    /// </summary>
    private static System.IO.Pipes.PipeOptions UserOnly =>
        System.IO.Pipes.PipeOptions.CurrentUserOnly;

    private static void TrySendArgs(string[] args)
    {
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(
                ".", PipeName, System.IO.Pipes.PipeDirection.Out, UserOnly);
            // Waits 1.5 s. If nobody is listening, the exception is swallowed below.
            client.Connect(timeout: 1500);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            // One argument per line, so an argument that contains a newline arrives split in two.
            foreach (var arg in args)
            {
                writer.WriteLine(arg);
            }
        }
        catch
        {
            // The first instance may be mid-startup or gone; the second still exits.
        }
    }

    private static async Task ListenForSecondInstanceAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            try { Directory.CreateDirectory(AppPaths.LocalFolder); }   // socket's parent
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One server instance at a time; a new one is made for each connection.
                using var server = new System.IO.Pipes.NamedPipeServerStream(
                    PipeName, System.IO.Pipes.PipeDirection.In, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous | UserOnly);
                await server.WaitForConnectionAsync(ct);
                var received = new List<string>();
                using (var reader = new StreamReader(server))
                {
                    string? line;
                    // Reads until the client closes its end.
                    while ((line = await reader.ReadLineAsync(ct)) != null)
                    {
                        received.Add(line);
                    }
                }
                var args = received.ToArray();
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        BringMainWindowToFront();
                        // An empty argument list only raises the window.
                        if (args.Length != 0)
                        {
                            AppInfo.RaiseSecondInstanceArgs(args);
                        }
                    }
                    catch
                    {
                        // A failed raise must not end the listener.
                    }
                });
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Disabled pipe, policy block, etc.: retry on the next cycle.
                try { await Task.Delay(200, ct); } catch { break; }
            }
        }
    }

    private static void BringMainWindowToFront()
    {
        var window = _desktop?.MainWindow;
        if (window is null)
        {
            return;
        }
        // A minimized window must be restored, or Activate leaves it in the taskbar.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
    }
}
