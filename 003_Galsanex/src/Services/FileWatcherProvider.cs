using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Galsanex.Services;

/// <summary>
/// Watches files for one change: the callback runs once, on the first write to or deletion of a
/// watched file, and the watcher is then removed.
/// </summary>
public static class FileWatcherProvider
{
    private static readonly List<FileSystemWatcher> Watchers = new();

    public static Task WatchPaths(IEnumerable<string> paths, Func<string, WatcherChangeTypes, Task> onChange)
    {
        foreach (var path in paths)
        {
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName
            };

            async void OnEvent(object sender, FileSystemEventArgs e)
            {
                lock (Watchers)
                {
                    if (!Watchers.Remove(watcher))
                    {
                        return;
                    }
                }

                watcher.Dispose();
                await onChange(e.FullPath, e.ChangeType);
            }

            watcher.Changed += OnEvent;
            watcher.Deleted += OnEvent;
            lock (Watchers)
            {
                Watchers.Add(watcher);
            }

            watcher.EnableRaisingEvents = true;
        }

        return Task.CompletedTask;
    }
}
