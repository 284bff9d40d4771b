/*
 * Watches up to 64 distinct folder trees and calls the invalidate callback once changes settle.
 * SetRoots replaces all watchers; each relevant event or watcher error restarts a one-shot
 * 1.5-second timer, so a burst of events yields one callback after 1.5 s of quiet. Dispose sets a
 * flag that Schedule and the timer check.
 */
namespace Dalrivel.Core;

public sealed class DirectoryWatchList : IDisposable
{
    private readonly List<FileSystemWatcher> watchers = [];
    private readonly Timer debounce;
    private readonly Action invalidate;
    private readonly AppLog log;
    private bool disposed;

    public DirectoryWatchList(Action invalidate, AppLog log)
    {
        this.invalidate = invalidate;
        this.log = log;
        // Infinite due time and period keep the timer idle until Schedule arms it.
        debounce = new(_ => { if (!disposed) invalidate(); }, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void SetRoots(IEnumerable<string> roots)
    {
        foreach (var watcher in watchers) watcher.Dispose();
        watchers.Clear();
        // A root that is a link or can't be watched is logged and skipped; a missing root is
        // skipped silently.
        foreach (var root in FolderPaths.Distinct(roots).Take(64))
        {
            try
            {
                SafePath.NoLinks(root);
                if (!Directory.Exists(root)) continue;
                var watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    InternalBufferSize = 16 * 1024,
                };
                watcher.Created += Changed;
                watcher.Deleted += Changed;
                watcher.Renamed += Changed;
                watcher.Changed += Changed;
                // An error may mean lost events, so a refresh is scheduled regardless of path.
                watcher.Error += (_, _) => Schedule();
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                log.Write(LogLevel.Info, "watch.unavailable error=" + exception.GetType().Name);
            }
        }
    }

    private void Changed(object sender, FileSystemEventArgs e)
    {
        // Paths with any segment starting with ".dalrivel" are ignored, so the app's own
        // bookkeeping writes do not trigger refreshes.
        if (e.FullPath.Split(Path.DirectorySeparatorChar).Any(p => p.StartsWith(".dalrivel", StringComparison.OrdinalIgnoreCase))) return;
        // Only extensionless paths, such as folders, and .exe files schedule a refresh.
        if (!Path.HasExtension(e.FullPath) || e.FullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) Schedule();
    }

    private void Schedule()
    {
        // Each call restarts the countdown; a timer disposed concurrently by Dispose is ignored.
        try { if (!disposed) debounce.Change(1500, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        disposed = true;
        debounce.Dispose();
        foreach (var watcher in watchers) watcher.Dispose();
    }
}
