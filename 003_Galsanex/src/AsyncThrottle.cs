/*
 * Runs a burst of calls for the same Guid id only once. The first caller for an id waits out the
 * delay. Later callers only swap in their function and push the due time back. The waiter then
 * runs whichever function was stored last. All ids share one static dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Galsanex;

public static class AsyncThrottle
{
	private static readonly ConcurrentDictionary<Guid, (DateTime DueTime, Func<Task> AcceptedFunc)> DueTimes = new ConcurrentDictionary<Guid, (DateTime, Func<Task>)>();

	public static async Task ThrottleInvoke(
		this Func<Task> func,
		int delayTime,
		Guid id)
	{
		if(delayTime <= 0)
		{
			await func.Invoke();
			return;
		}

		var now = DateTime.Now;
		var newDueTime = now.Add(TimeSpan.FromMilliseconds(delayTime));

		if(DueTimes.ContainsKey(id))
		{
			if(DueTimes.TryGetValue(id, out var previous))
			{
				DueTimes.TryUpdate(id, (newDueTime, func), previous);
			}
			return;
		}

		var wasExisting = false;
		DueTimes.AddOrUpdate(id, (newDueTime, func), (_, t) =>
		{
			wasExisting = true;
			if(newDueTime > t.DueTime)
			{
				return (newDueTime, func);
			}
			return t;
		});
		
		// Only the caller whose AddOrUpdate added the entry waits and invokes.
		if(wasExisting) return;

		// Example: with a 100 ms delay, a second call at 60 ms moves the due time to 160 ms, so
		// the first wake at 100 ms waits about 60 ms more.
		while(delayTime > 0)
		{
			await Task.Delay(delayTime).ConfigureAwait(false);
			if(DueTimes.TryGetValue(id, out var n))
			{
				var remaining = n.DueTime - DateTime.Now;
				if(remaining.TotalMilliseconds > 1)
				{
					delayTime = (int)remaining.TotalMilliseconds;
					continue;
				}
			}
			break;
		}

		var toInvoke = DueTimes.TryRemove(id, out var accepted) ? accepted.AcceptedFunc : func;
		await toInvoke.Invoke().ConfigureAwait(false);
	}

	public static async void ThrottleInvoke(
		this Action action,
		int delayTime,
		Guid id)
	{
		await ThrottleInvoke(() =>
		{
			action.Invoke();
			return Task.CompletedTask;

		}, delayTime, id).ConfigureAwait(false);
	}
}
