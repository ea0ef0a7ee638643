/*
 * Extension methods around IGnssReceiver.SendCommand that differ only in how a failure reaches the
 * caller. SendCommand returns true on success and otherwise rethrows the original exception, or
 * the one built by exceptionBuilder. SendCommandWithRetry repeats the call through a Polly policy
 * before failing the same way. SendCommandWithSilentFailure does not throw for a failed send; it
 * logs a warning and returns false. The value the command itself returns is discarded in every
 * case.
 */
using System;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using Polly;

namespace GARRINIX.Devices
{
    public static class GnssReceiverExtensions
    {
        public static async Task<bool> SendCommand(
            this IGnssReceiver receiver,
            ReceiverCommand command,
            Func<ReceiverCommand, Exception, Exception> exceptionBuilder = null)
        {
            if (receiver == null) throw new ArgumentNullException(nameof(receiver));
            if (command == null) throw new ArgumentNullException(nameof(command));

            try
            {
                var result = await receiver.SendCommand(command).ConfigureAwait(false);
                // The result is not inspected, so any call that completes counts as success and
                // this method never returns false.
                return true;
            }
            catch (Exception e)
            {
                if (exceptionBuilder == null)
                    throw;

                throw exceptionBuilder(command, e);
            }
        }

        public static async Task SendCommandWithRetry(
            this IGnssReceiver receiver,
            ReceiverCommand command,
            int retries,
            Func<ReceiverCommand, Exception, Exception> exceptionBuilder = null)
        {
            // Negative counts are treated as zero, and zero sends exactly once without Polly.
            retries = Math.Max(0, retries);
            if (retries == 0)
            {
                await receiver.SendCommand(command, exceptionBuilder).ConfigureAwait(false);
                return;
            }
            try
            {
                // RetryAsync(n) retries n times after the first failure, so retries = 2 allows up
                // to three attempts; the last exception then reaches the catch below.
                var retryPolicy = Policy.Handle<Exception>()
                    .RetryAsync(retries);

                await retryPolicy.ExecuteAsync(() => receiver.SendCommand(command)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (exceptionBuilder == null)
                    throw;

                throw exceptionBuilder(command, e);
            }
        }

        public static async Task<bool> SendCommandWithSilentFailure(
            this IGnssReceiver receiver,
            ReceiverCommand command,
            Func<ReceiverCommand, string> errorMessageBuilder = null)
        {
            if (receiver == null) throw new ArgumentNullException(nameof(receiver));
            if (command == null) throw new ArgumentNullException(nameof(command));

            try
            {
                var result = await receiver.SendCommand(command).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                var message = errorMessageBuilder != null
                    ? errorMessageBuilder(command)
                    : $"Failed to send command {command.CommandId}";

                // With no Logger, the failure is dropped silently.
                receiver.Logger?.Warn(message, e);

                return false;
            }
        }
    }
}
