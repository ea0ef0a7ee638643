namespace Galsanex.Data.Export;

/// <summary>
/// Defines a mechanism for exporting collected data from <see cref="DorneBex.DataSync.Model.DataRecord"/>s.
/// </summary>
public abstract class DataExporter
{
    /// <summary>Occurs when an exporter has made progress in generating the export.</summary>
    public event EventHandler<Galsanex.Model.ProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Invokes the <see cref="ProgressChanged"/> event with the specified progress information.
    /// </summary>
    protected virtual void RaiseProgressChanged(string status, int? current = null, int? total = null)
    {
        // A missing current or total is reported as -1, so handlers must treat -1 as not known.
        RaiseProgressChanged(new Galsanex.Model.ProgressEventArgs(current ?? -1, total ?? -1, status));
    }

    protected virtual void RaiseProgressChanged(Galsanex.Model.ProgressEventArgs e)
    {
        // Handlers run synchronously on the caller's thread. With no subscribers nothing happens.
        ProgressChanged?.Invoke(this, e);
    }

    /// <summary>Occurs when an exporter encountered a handled error condition.</summary>
    public event EventHandler<ExportErrorEventArgs>? Error;

    /// <summary>
    /// Invokes the <see cref="Error"/> event with the specified message.
    /// </summary>
    protected virtual void RaiseError(string message)
    {
        RaiseError(new ExportErrorEventArgs(message));
    }

    protected virtual void RaiseError(ExportErrorEventArgs e)
    {
        // This raises nothing when no handler is attached.
        Error?.Invoke(this, e);
    }
}

public class ExportErrorEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}
