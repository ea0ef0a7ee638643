/*
 * Reactive scheduler that runs work on the UI thread through the application's invoke methods.
 * Immediate work is posted at once. Delayed work waits on a one-shot timer and then runs on the UI
 * thread. The returned disposable cancels any work that has not started yet.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using System.Timers;
using DorneBex.Mvvm;

namespace Galsanex
{
	public class ApplicationUIScheduler : LocalScheduler
	{
		public ApplicationUIScheduler(IApplication application) => this.Application = application;
		
		public IApplication Application { get; }

		public override IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
		{
			if (action == null)
			{
				throw new ArgumentNullException(nameof(action));
			}

			var disposable = new SingleAssignmentDisposable();

			this.Application.BeginInvokeOnUI(() =>
			{
				// Disposing before the UI runs the callback skips the action; disposing afterwards
				// also disposes what the action returned.
				if (!disposable.IsDisposed)
				{
					disposable.Disposable = action(this, state);
				}
			});

			return disposable;
		}

		public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime,
			Func<IScheduler, TState, IDisposable> action)
		{
			if (action == null)
			{
				throw new ArgumentNullException(nameof(action));
			}

			// Normalize turns a negative delay into zero, so past-due work goes through the
			// immediate path.
			var dt = Scheduler.Normalize(dueTime);
			return dt.Ticks == 0 ? this.Schedule(state, action) : this.ScheduleSlow(state, dt, action);
		}

		private IDisposable ScheduleSlow<TState>(TState state, TimeSpan dueTime,
			Func<IScheduler, TState, IDisposable> action)
		{
			var d = new MultipleAssignmentDisposable();

			// One-shot timer: a 250 ms delay gives a 250 ms interval, and AutoReset is off below.
			var timer = new System.Timers.Timer(dueTime.TotalMilliseconds);
			timer.Elapsed += async (s, e) =>
			{
				// Elapsed and cancel both swap the timer to null, so only whichever runs first
				// acts.
				if (Interlocked.Exchange(ref timer, null) is not { } t)
				{
					return;
				}

				try
				{
					await this.Application.InvokeOnUIAsync(() => d.Disposable = action(this, state));
				}
				finally
				{
					t?.Stop();
					// Replacing the action releases the captured state and makes any later call do
					// nothing.
					action = static (_, _) => Disposable.Empty;
				}
			};
			timer.AutoReset = false;
			timer.Enabled = true;

			d.Disposable = Disposable.Create(() =>
			{
				if (Interlocked.Exchange(ref timer, null) is not { } t)
				{
					return;
				}

				t.Stop();
				action = static (_, _) => Disposable.Empty;
			});

			return d;
		}
	}
}
