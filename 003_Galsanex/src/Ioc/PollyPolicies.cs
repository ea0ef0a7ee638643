/*
 * Wraps HTTP calls in jittered retries around one shared circuit breaker: GetRetryPolicyFunc fills
 * options from settings and returns a delegate that sends each call through RetryPolicy. Retry
 * decisions read the status code stored on HttpRequestExceptions; client rejections, network-type
 * failures and an open circuit are not retried.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.CircuitBreaker;
using Polly.Contrib.WaitAndRetry;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Galsanex.Utils;

namespace Galsanex.Ioc;

public static class PollyPolicies
{
    /// <summary>
    /// Shared by every returned delegate, so failures from any caller can open the circuit for all
    /// of them.
    /// </summary>
    private static AsyncCircuitBreakerPolicy CircuitBreakerPolicy;

    public static Func<Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>>
        GetRetryPolicyFunc(Model.IAppSettings settings, LorroMex.Logging.ILogger logger, Galsanex.Subscription.PollyRetryPolicyOptions options)
    {
        if (options is null)
        {
            options = new Galsanex.Subscription.PollyRetryPolicyOptions
            {
                NumberOfRetries = settings.DefaultRetryPolicyNumberOfTries,
                RetryIntervalInMilliseconds = settings.DefaultRetryPolicyRetryMultipleInMilliseconds,
                ExceptionsAllowedBeforeBreaking = settings.DefaultExceptionsAllowedBeforeBreaking,
                DurationOfBreakInSeconds = settings.DefaultDurationOfBreakInSecond
            };
        }

        // Zero or negative break thresholds fall back to the settings default; other option values
        // are used as given.
        if (options.ExceptionsAllowedBeforeBreaking < 1)
        {
            options.ExceptionsAllowedBeforeBreaking = settings.DefaultExceptionsAllowedBeforeBreaking;
        }

        // The ??= builds the breaker only once; later calls reuse it even when they pass different
        // options.
        CircuitBreakerPolicy ??= Policy
            .Handle<Exception>()
            .CircuitBreakerAsync(
                options.ExceptionsAllowedBeforeBreaking,
                TimeSpan.FromSeconds(options.DurationOfBreakInSeconds));

        return action => RetryPolicy(action, logger, options, CircuitBreakerPolicy);
    }

    private static async Task<HttpResponseMessage> RetryPolicy(
                Func<Task<HttpResponseMessage>> action,
                LorroMex.Logging.ILogger logger,
                Galsanex.Subscription.PollyRetryPolicyOptions options,
                AsyncCircuitBreakerPolicy circuitBreakerPolicy)
    {

        // Yields NumberOfRetries randomized waits whose first has a median of
        // RetryIntervalInMilliseconds, e.g. 3 retries at 200 ms give three waits.
        var delays = Backoff.DecorrelatedJitterBackoffV2(
            medianFirstRetryDelay: TimeSpan.FromMilliseconds(options.RetryIntervalInMilliseconds),
            retryCount: options.NumberOfRetries);

        return await Policy
            .Handle<HttpRequestException>(ex =>
            {
                // Null unless the exception had its code set, as
                // EnsureSuccessStatusCodeOrPopulateExceptionWithStatusCode does.
                var statusCode = ex.GetStatusCode();

                if (statusCode is HttpStatusCode.BadRequest
                                  or HttpStatusCode.NotFound
                                  or HttpStatusCode.Unauthorized
                                  or HttpStatusCode.Forbidden
                                  or HttpStatusCode.Conflict)
                {
                    //Active server rejection: logged, but neither retried nor counted by the circuit breaker
                    logger.Warn("Request failed because of active server rejection: " + statusCode, ex);
                    return false;
                }

                // && binds tighter than ||, so a SocketException inner exception stops retries
                // even when a status code is present.
                if (statusCode is null && ex.IsJavaNetworkException() || ex.InnerException is SocketException)
                {
                    logger.Warn("Assuming exception is network related", ex);
                    return false;
                }

                // Every other HttpRequestException, including 5xx codes, is retried.
                logger.Warn("Request failed due to connectivity issues.", ex);
                return true;
            })
            .Or<BrokenCircuitException>(bcex =>
            {
                // An open circuit fails at once and is not retried.
                return false;
            })
            .WaitAndRetryAsync(delays, (ex, timespan) =>
            {
                // Invoked before each wait with the delay about to be used.
                logger.Warn($"Wait and retry: {timespan}");
            })
            .ExecuteAsync(async () => await circuitBreakerPolicy.ExecuteAsync(async () => await action()));
    }
}
