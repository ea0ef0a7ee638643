/*
 * Keeps a static, lock-guarded registry of in-progress work items and turns it into show and hide
 * signals on MvvmLight's default messenger. Send registers an item per token, reusing a live item
 * that holds the same token reference. It broadcasts a show message only when the registry goes
 * from empty to one item. Hide removes an item, wakes any Wait callers on it, and broadcasts a
 * hide message when the last item leaves. Wait blocks outside the lock on a per-item event, and
 * Cleanup drops all items and releases their events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Mvvm.Core.Notification;

namespace Mvvm.Core.Notification
{
    public class WorkingMessage : IEquatable<WorkingMessage>
    {
        /// <summary>
        /// Active items in send order. This list is also the lock object that guards WaitEvents.
        /// </summary>
        private static readonly List<WorkingMessage> WorkingMessages = new List<WorkingMessage>();
        /// <summary>
        /// Holds one event for each item that a caller waits on; Hide sets the event and removes
        /// it.
        /// </summary>
        private static readonly Dictionary<WorkingMessage, ManualResetEventSlim> WaitEvents = new();
        /// <summary>
        /// Fixed id for the broadcast hide signal. The show signal uses Guid.Empty instead, so the
        /// two signals never compare equal.
        /// </summary>
        private static readonly Guid HideGuid = new(1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
        /// <summary>
        /// Holds events whose Wait timed out, keyed by token, under their own lock until Cleanup.
        /// They stay undisposed because Hide may still set them.
        /// </summary>
        private static readonly Dictionary<object,ManualResetEventSlim> Trash = new();


        private readonly Guid _id;
        private object? _token;
        private string? _toString;
        /// <summary>
        /// Starts when the item is constructed; Elapsed and the hide log lines read it.
        /// </summary>
        private readonly Stopwatch _timer = Stopwatch.StartNew();

        private WorkingMessage(Guid guid)
        {
            _id = guid;
        }

        /// <summary>
        /// Used only for the show broadcast, whose id is Guid.Empty.
        /// </summary>
        private WorkingMessage()
        {
            _id = Guid.Empty;
        }

        public static bool IsWorking
        {
            get
            {
                // The count is read under the lock, so it agrees with concurrent Send and Hide
                // calls.
                lock (WorkingMessages)
                    return WorkingMessages.Count > 0;
            }
        }

        public TimeSpan Elapsed => _timer.Elapsed;

        /// <summary>
        /// Every log call uses ?., so a null logger simply skips logging.
        /// </summary>
        protected internal static ILog? Logger { get; internal set; }

        public bool Equals(WorkingMessage? other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Identity is the id alone; the token plays no part in equality.
            return _id.Equals(other._id);
        }

        public override bool Equals(object? obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requires an exact type match, so a derived-type instance never equals a base
            // instance.
            if (obj.GetType() != GetType())
                return false;

            return Equals((WorkingMessage) obj);
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        public static bool operator ==(WorkingMessage left, WorkingMessage right)
        {
            // Static object.Equals handles null on either side before it calls the override.
            return Equals(left, right);
        }

        public static bool
            operator !=(WorkingMessage left, WorkingMessage right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// The token defaults to the calling member's name. Name literals are interned, so repeated
        /// calls from one member reach the same item while it is live.
        /// </summary>
        public static WorkingMessage Send([CallerMemberName] string? caller = null)
            => Send((object?)caller);

        public static WorkingMessage Send(object? token)
        {
            lock (WorkingMessages)
            {
                WorkingMessage? msg = null;
                // A null token skips the lookup, so every such call creates a new item.
                if (token is not null)
                {
                    foreach (var wm in WorkingMessages)
                    {
                        // Tokens are compared by reference, so two equal strings built at run time
                        // count as different tokens.
                        if (wm._token == token)
                        {
                            msg = wm;
                            break;
                        }
                    }
                }

                if (msg is null)
                {
                    msg = new WorkingMessage(Guid.NewGuid()) {_token = token};
                    WorkingMessages.Add(msg);
                    // Only the first active item triggers the show broadcast. For example, with
                    // two items live, a third Send adds its item silently.
                    if (WorkingMessages.Count == 1)
                    {
                        Logger?.DebugFormatted("Showing worker message {0}", msg);
                        Messenger.Default.Send(new WorkingMessage());
                    }
                }

                return msg;
            }
        }

        public static bool IsWorkRunning(object token)
        {
            // Uses the same reference match as Send.
            lock (WorkingMessages)
                return WorkingMessages.Any(msg => token == msg._token);
        }

        /// <summary>
        /// Returns whether the item was still registered, so a second Hide of one item returns
        /// false.
        /// </summary>
        public static bool Hide(WorkingMessage msg)
        {
            try
            {
                lock (WorkingMessages)
                {
                    var removed = WorkingMessages.Remove(msg);
                    if (removed)
                    {
                        if (WaitEvents.ContainsKey(msg))
                        {
                            Logger?.DebugFormatted("Clearing wait event for '{0}' {1}", msg, msg._id);
                            // Setting the event releases every thread blocked in Wait on this
                            // item.
                            WaitEvents[msg]
                                .Set();
                            WaitEvents.Remove(msg);
                        }

                        if (WorkingMessages.Count == 0)
                        {
                            Logger?.DebugFormatted("Hiding last worker message {0} after {1} ms", msg, msg._timer.ElapsedMilliseconds);
                            // The hide broadcast fires only when the registry empties. For
                            // example, with items A and B live, hiding A only logs and hiding B
                            // broadcasts.
                            Messenger.Default.Send(new WorkingMessage(HideGuid));
                            msg._timer.Stop();
                        }
                        else if (msg._timer.ElapsedMilliseconds > 6)
                        {
                            // Intermediate hides of 6 ms or less are not logged.
                            Logger?.DebugFormatted("Hiding worker message {0} after {1} ms", msg, msg._timer.ElapsedMilliseconds);
                        }
                    }

                    return removed;
                }
            }
            finally
            {
                // Runs after the lock is released, and even when nothing was removed, so Hidden
                // fires on every call.
                msg.RaiseHidden();
            }
        }
        public event EventHandler? Hidden;

        public bool Hide() => Hide(this);

        /// <summary>
        /// Returns at once when no live item holds this token. Otherwise it blocks until that
        /// item's Hide, until the timeout in milliseconds runs out, or until Cleanup.
        /// </summary>
        public static void Wait(object token, int timeout = Timeout.Infinite)
        {
            ManualResetEventSlim mre;

            lock (WorkingMessages)
            {
                var msg = WorkingMessages.FirstOrDefault(worker => worker._token == token);
                if (msg is null)
                    return;

                // Waiters on the same item share one event.
                if (WaitEvents.ContainsKey(msg))
                    mre = WaitEvents[msg];
                else
                {
                    mre = new ManualResetEventSlim(false);
                    WaitEvents.Add(msg, mre);
                }
            }

            try
            {
                Logger?.DebugFormatted("Waiting for worker '{0}' to complete", token);
                // Waits outside the lock, so Hide can take the lock and set the event.
                var result = mre.Wait(timeout);
                if (result)
                {
                    // Hide has already removed this event from WaitEvents, so the returning waiter
                    // disposes it.
                    mre.Dispose();
                }
                else
                {
                    Logger?.WarnFormatted("timeout waiting for '{0}'",token);
                    // On timeout the event is still registered in WaitEvents, so it is parked here
                    // rather than disposed. Only the first parked event for each token is kept.
                    lock (Trash)
                    {
                        if (!Trash.ContainsKey(token))
                            Trash.Add(token, mre);
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                // An event that Cleanup disposed before the wait started ends the wait with a
                // warning.
                Logger?.Warn(e.Message, e);
            }
        }

        public static void Cleanup()
        {
            // Sets each wait event before disposing it, so blocked waiters are released, and then
            // disposes the parked timed-out events.
            try
            {
                lock (WorkingMessages)
                {
                    foreach (var msg in WorkingMessages)
                    {
                            msg._token = null;
                    }
                    WorkingMessages.Clear();
                    foreach (var workingMessage in WaitEvents)
                    {
                        workingMessage.Value.Set();
                        workingMessage.Value.Dispose();
                        
                    }
                }

                lock (Trash)
                {
                    foreach (var kvp in Trash)
                        kvp.Value.Dispose();
                    Trash.Clear();
                }
            }
            catch (ObjectDisposedException e)
            {
                Logger?.Warn(e.Message,e);

                // Runs the whole cleanup again after an ObjectDisposedException.
                Cleanup();  // try again
            }
        }

        /// <summary>
        /// Derived types can override this; the base version raises Hidden with this item as
        /// sender.
        /// </summary>
        protected virtual void RaiseHidden()
        {
            Hidden?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString()
        {
            // The text is built once and cached: the first six characters of the id, then the
            // token for a string token or the token's type name otherwise.
            if (_toString is null)
            {
                _toString = $"{_id.ToString().Substring(0, 6)}";
                if (_token is not null)
                {
                    if (_token is string)
                        _toString += " " + _token?.ToString();
                    else
                    {
                        _toString += $" {_token.GetType().Name}";
                    }
                }
            }

            return _toString;
        }
    }
}
