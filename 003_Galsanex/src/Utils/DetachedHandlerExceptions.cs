using System;
using Galsanex.ViewModel;

namespace Galsanex.Utils;

/// <summary>
/// Recognizes the exceptions MAUI raises when a property-changed notification or a
/// teardown reaches a view whose native handler has already been disconnected, so
/// global handlers can absorb them.
/// </summary>
/// <remarks>
/// Each match requires the exception type plus a distinctive message and MAUI frames
/// in the stack trace, so an unrelated failure that merely shares a lifecycle
/// symptom is never absorbed.
/// </remarks>
public static class DetachedHandlerExceptions
{
    private const string MauiHandlersNamespace = "Microsoft.Maui.Handlers.";

    /// <summary>
    /// Type name that must appear in the stack trace for a disposed-view teardown
    /// inside a bindable layout to be absorbed.
    /// </summary>
    private static readonly string HomeScreenRowViewModel = typeof(DatabaseMenuItem).FullName!;

    private const string BindableLayoutController = "Microsoft.Maui.Controls.BindableLayoutController.";

    public static bool IsSafeToAbsorb(Exception exception)
    {
        // Walks the inner-exception chain, so a match wrapped in another exception is still
        // absorbed.
        for (var current = exception; current != null; current = current.InnerException!)
        {
            if (IsPropertyUpdateAgainstDetachedHandler(current) || IsHomeScreenStatusIconTeardownOfDisposedView(current))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsPropertyUpdateAgainstDetachedHandler(Exception exception)
    {
        return exception is InvalidOperationException
            && exception.Message?.Contains("PlatformView cannot be null", StringComparison.Ordinal) == true
            && exception.StackTrace?.Contains(MauiHandlersNamespace, StringComparison.Ordinal) == true;
    }

    private static bool IsHomeScreenStatusIconTeardownOfDisposedView(Exception exception)
    {
        // A null message counts as no match.
        if (exception is not ObjectDisposedException
            || exception.Message?.Contains("JniIdentityHashCode", StringComparison.Ordinal) != true
            || exception.StackTrace == null)
        {
            return false;
        }

        // The three marks may come from different frames. Each must appear somewhere in the trace.
        bool disconnectingHandler = false, bindableLayoutWork = false, inTypedHomeScreenContext = false;
        // Frames are matched with Contains only, so a trailing '\r' on a line does not matter.
        foreach (var frame in exception.StackTrace.Split('\n'))
        {
            disconnectingHandler |= frame.Contains(MauiHandlersNamespace, StringComparison.Ordinal)
                && frame.Contains(".DisconnectHandler(", StringComparison.Ordinal);
            bindableLayoutWork |= frame.Contains(BindableLayoutController, StringComparison.Ordinal);
            // Matches on the type's full name, so renaming or moving DatabaseMenuItem changes what
            // is absorbed.
            inTypedHomeScreenContext |= frame.Contains(HomeScreenRowViewModel, StringComparison.Ordinal);
        }

        return disconnectingHandler && bindableLayoutWork && inTypedHomeScreenContext;
    }
}
