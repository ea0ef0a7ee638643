/*
 * Carries the new and previous NTRIP connection states for a state-change event; both are fixed at
 * construction.
 */
using System;

namespace GARRINIX.Ntrip
{
    public class NtripConnectionStateChangedEventArgs : EventArgs
    {
        public NtripConnectionStateChangedEventArgs(NtripConnectionState newState, NtripConnectionState oldState)
        {
            NewState = newState;
            OldState = oldState;
        }

        public NtripConnectionState NewState { get; }

        public NtripConnectionState OldState { get; }
    }
}
