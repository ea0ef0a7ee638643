using System;
using System.IO;
using Galsanex.Storage;
using Galsanex.Storage.Model;

namespace Galsanex.Tests.Storage;

/// <summary>
/// A temporary folder for project files, removed on dispose, and a log that keeps nothing.
/// </summary>
internal sealed class TempProject : IDisposable
{
    public TempProject()
    {
        Folder = Path.Combine(Path.GetTempPath(), "galsanex-storage-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; }

    public IDebugLogger Logger { get; } = new NullLogger();

    public IProjectUser User => ProjectUser.LocalUser;

    public LocalStorageInfo Info(string name = "project") =>
        new(name, LocalStorageInfo.UnlicensedSubscriptionId, "project-" + name, true, Path.Combine(Folder, name + DataStorage.Extension), User.Id);

    public void Dispose()
    {
        Directory.Delete(Folder, true);
    }

    private sealed class NullLogger : IDebugLogger
    {
        public void Debug(object message) { }
        public void Debug(object message, Exception exception) { }
        public void Info(object message) { }
        public void Info(object message, Exception exception) { }
        public void Warn(object message) { }
        public void Warn(object message, Exception exception) { }
        public void Error(object message) { }
        public void Error(object message, Exception exception) { }
        public void Fatal(object message) { }
        public void Fatal(object message, Exception exception) { }
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) { }
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => false;
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    }
}
