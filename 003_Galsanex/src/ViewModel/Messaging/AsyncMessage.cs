using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Galsanex.ViewModel.Messaging;

/// <summary>
/// Message whose receivers register their asynchronous work through HandleAsync. Awaiting the
/// sent message waits until every registered handler has finished.
/// </summary>
public abstract class AsyncMessage
{
	private readonly DeferralManager _deferrals = new();

	/// <summary>
	/// The deferral is taken before the handler starts, so a sender awaiting the message also waits
	/// for a handler that is still running.
	/// </summary>
	public async Task HandleAsync(Func<Task> handler)
	{
		using (_deferrals.DeferralSource.GetDeferral())
		{
			await handler().ConfigureAwait(false);
		}
	}

	public TaskAwaiter GetAwaiter() => _deferrals.WaitForDeferralsAsync().GetAwaiter();
}
