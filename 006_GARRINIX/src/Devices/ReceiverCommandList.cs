/*
 * Keeps an immutable list of CommandHandlers awaiting receiver replies and offers each incoming
 * reply to them in order until one marks it handled. EnableHandler builds a handler whose reply
 * delegate calls the command's TryParse and, on a complete or failed parse, removes the handler,
 * settles its awaitable result and reports to the commandCompleted callback. The list is swapped
 * atomically with ImmutableInterlocked so adds and removes from reply and timer threads do not
 * overwrite each other, and HandleReply iterates whichever snapshot it read. Clear and Dispose
 * fail every pending handler with an IOException and release it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

#nullable enable

namespace GARRINIX.Devices;

/// <summary>
///     Maintains a list of <see cref="ReceiverCommand" /> instances that are waiting responses.
/// </summary>
public sealed class ReceiverCommandList : IDisposable
{
    private readonly ILogger _logger;

    /// <summary>
    /// Invoked after a handler completes or fails parsing, with the command, the reply that ended
    /// it and its result; timeouts do not call it.
    /// </summary>
    private readonly Action<ReceiverCommand, ReceiverReplyArgs, DeviceCommandResult> _commandCompleted;

    /// <summary>
    /// Replaced rather than mutated, so readers such as HandleReply and PendingCount work on a
    /// consistent snapshot.
    /// </summary>
    private ImmutableList<CommandHandler> _handlers = ImmutableList<CommandHandler>.Empty;

    /// <summary>
    ///     Creates an instance of the <see cref="ReceiverCommandList" />.
    /// </summary>
    public ReceiverCommandList(
        ILogger logger,
        Action<ReceiverCommand, ReceiverReplyArgs, DeviceCommandResult> commandCompleted)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _commandCompleted = commandCompleted ?? throw new ArgumentNullException(nameof(commandCompleted));
    }

    /// <summary>
    ///     Gets the number of outstanding handlers
    /// </summary>
    public int PendingCount => _handlers.Count;

    /// <summary>
    ///     Finds the matching handlers matching the predicate
    /// </summary>
    public IEnumerable<CommandHandler> FindMatchingHandlers(Func<ReceiverCommand, bool> predicate)
    {
        // Queries the list as it stands when this is called; later adds or removes are not seen.
        return _handlers.Where(h => predicate(h.Command));
    }

    /// <summary>
    ///     Enable a command handler without knowing exactly what to expect.  Will return an existing command handler if one
    ///     has already been registered for this command
    /// </summary>
    public CommandHandler EnableHandler(
        ReceiverCommand command,
        bool insert = true,
        Action<ReceiverCommand>? onTimeout = null)
    {
        // Matching uses == on ReceiverCommand, so a command that is already pending gets its
        // existing handler back instead of a second one.
        var existingHandler = _handlers.FirstOrDefault(h => h.Command == command);
        if (existingHandler != null)
        {
            _logger.WarnFormatted("Command handler for {0} already exists.  Using existing result", command.CommandId);
            return existingHandler;
        }

        // there isn't one registered
        if (!command.HasReply)
        {
            // A command with no reply gets a handler that is completed at once and never added to
            // the list, so awaiting it returns immediately.
            var emptyHandler = new CommandHandler(command, _logger, null, null);
            emptyHandler.TryComplete();
            return emptyHandler;
        }

        // else create a brand spanking new one
        var handler = new CommandHandler(command, _logger, onTimeout: h =>
        {
            RemoveHandler(h);
            onTimeout?.Invoke(h.Command);
        }, (innerHandler, args) =>
        {
            if (args.Handled)
            {
                _logger.Error("Command handler should not have been invoked, as it was handled previously.");
                return;
            }

            // Unhandled or partial data leaves the reply for later handlers, Handled consumes it
            // without finishing the command, and CompleteWithRemainder finishes the command but
            // leaves Handled false so the rest keeps moving down the list.
            var parseResult = command.TryParse(args);
            switch (parseResult)
            {
                case ParseResult.Unhandled:
                case ParseResult.PartiallyHandled:
                    args.Handled = false;
                    break;

                case ParseResult.Handled:
                    args.Handled = true;
                    break;

                case ParseResult.Complete:
                case ParseResult.CompleteWithRemainder:
                    args.Handled = parseResult == ParseResult.Complete;
                    _logger.DebugFormatted("Completed {0} in {1} ms", innerHandler.Command,
                        innerHandler.Command.Elapsed.TotalMilliseconds);
                    // The handler leaves the list before its result is released, so it is no
                    // longer pending when an awaiter resumes.
                    RemoveHandler(innerHandler);
                    innerHandler.TryComplete();
                    _commandCompleted.Invoke(innerHandler.Command, args, innerHandler.Result);
                    break;

                case ParseResult.Failed:
                    args.Handled = false;
                    var message = $"Command {command} failed parsing data [{args}]";
                    _logger.WarnFormatted(message);
                    RemoveHandler(innerHandler);
                    // The awaiter fails with ReceiverCommandFailedException, and the callback
                    // still receives the result.
                    innerHandler.TrySetException(new ReceiverCommandFailedException(message, command));
                    _commandCompleted.Invoke(innerHandler.Command, args, innerHandler.Result);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Runs after every parse outcome, including completion, so leftover data is logged
            // whichever branch ran.
            if (args.UnhandledData.Count > 0)
            {
                args.UpdateToUnhandledData();
                _logger.WarnFormatted("'{0}' unhandled data after being parsed by {1}", args, command);
            }
        });

        // Another thread may have added a handler for the same command between the lookup above
        // and this add; the fresh handler is then disposed, returning its completion to the pool,
        // and the one in the list is returned.
        AddHandler(command, handler, insert);
        var addedHandler = _handlers.FirstOrDefault(h => h.Command == command);
        if (addedHandler != null && addedHandler != handler)
        {
            handler.Dispose();
            return addedHandler;
        }

        return handler;
    }

    /// <summary>
    ///     Clears all commands outstanding
    /// </summary>
    public void Clear()
    {
        // Every pending awaiter fails with an IOException, and each handler's completion goes back
        // to the pool before the list is emptied.
        ImmutableInterlocked.Update(ref _handlers, h =>
        {
            foreach (var handler in h)
            {
                handler.TrySetException(new IOException("Data provider disabled"));
                handler.Dispose();
            }

            return h.Clear();
        });
    }

    /// <summary>
    ///     Dispatch the reply to each command handler in the queue
    /// </summary>
    public void HandleReply(ReceiverReplyArgs reply)
    {
        // Handlers at the front see replies first, and iteration stops at the first one that marks
        // the reply handled.
        foreach (var handler in _handlers)
        {
            handler.HandleReply(reply);
            if (reply.Handled) break;
        }
    }

    private void AddHandler(ReceiverCommand command, CommandHandler handler, bool insert = true)
    {
        var alreadyAdded = false;
        ImmutableInterlocked.Update(ref _handlers, handlers =>
        {
            // only add when no handler exists for this command.
            if (!handlers.Any(h => command == h.Command))
            {
                // With insert, the newest handler is offered replies first; otherwise it waits
                // behind existing handlers.
                return insert ? handlers.Insert(0, handler) : handlers.Add(handler);
            }

            alreadyAdded = true;
            return handlers;
        });

        // Duplicates are only logged here; EnableHandler detects them by looking the command up
        // again.
        if (alreadyAdded)
        {
            _logger.WarnFormatted("The command {0} already has an oustanding handler", command);
        }
    }

    internal void RemoveHandler(CommandHandler handler)
    {
        // Removing a handler that is not in the list leaves it unchanged, so the timeout and
        // completion paths can both call this.
        ImmutableInterlocked.Update(ref _handlers, h => h.Remove(handler));
    }

    #region IDisposable

    public void Dispose()
    {
        Clear();
    }

    #endregion
}
