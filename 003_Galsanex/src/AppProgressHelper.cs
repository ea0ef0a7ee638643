using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace Galsanex;

/// <summary>
/// Helper between <see cref="ProgressMessageAggregator"/> and
/// a type responsible for handling progress change notifications from <see cref="ProgressMessageAggregator"/>.
/// </summary>
public sealed class AppProgressHelper
{
	/// <summary>
	/// An object to notify of progress changes.
	/// </summary>
	public interface IAsyncProgressNotifier
	{
		ValueTask UpdateProgress(Progress progress);
	}

	private readonly ProgressMessageAggregator _progressMessageAggregator;

	private ImmutableList<WeakReference<IAsyncProgressNotifier>> _attachedNotifiers
		= ImmutableList<WeakReference<IAsyncProgressNotifier>>.Empty;

	// Tracks progresses that got hid before async preview handling completed.
	// This closes the race where hide events can arrive before show processing runs.
	private readonly System.Collections.Generic.HashSet<ProgressMessage> _hidesArrivedBeforeShow = new System.Collections.Generic.HashSet<ProgressMessage>();
	private readonly object _hidesArrivedBeforeShowLock = new object();

	/// <summary>
	/// Constructor.
	/// </summary>
	public AppProgressHelper()
	{
		_progressMessageAggregator = new ProgressMessageAggregator(WhenProgressChanges);

		ScreenChangerHub.PreviewShowScreenRequested += WhenPreviewShowScreenRequested;
		ScreenChangerHub.PreviewHideScreenRequested += WhenPreviewHideScreenRequested;
	}

	/// <summary>
	/// Adds a notifier to the list of notifiers.
	/// Also refreshes the view with current value.
	/// </summary>
	public void AddNotifier(IAsyncProgressNotifier notifier)
	{
		// Only a weak reference is kept, so a notifier that is never removed does not stay alive;
		// dead entries are skipped when notifying.
		ImmutableInterlocked.Update(ref _attachedNotifiers,
			b => b.Add(new WeakReference<IAsyncProgressNotifier>(notifier)));
		
		// Refresh so the new notifier receives the current progress instead of waiting for the
		// next change.
		_progressMessageAggregator.Refresh();
	}

	public void Refresh()
	{
		_progressMessageAggregator.Refresh();
	}

	/// <summary>
	/// Removes the notifier from the list of notifiers.
	/// </summary>
	public void RemoveNotifier(IAsyncProgressNotifier notifier)
	{
		ImmutableInterlocked.Update(ref _attachedNotifiers, behaviors =>
		{
			// Only the first live entry that refers to this notifier is removed; adding the same
			// notifier twice needs two removals.
			WeakReference<IAsyncProgressNotifier>? existing = behaviors.FirstOrDefault(b =>
				b.TryGetTarget(out IAsyncProgressNotifier? t) && t == notifier);
			return existing is null ? behaviors : behaviors.Remove(existing);
		});
	}

	/// <summary>
	/// Handles showing on the aggregator when a progress is shown.
	/// </summary>
	private async void WhenPreviewShowScreenRequested(object? sender, PreviewScreenRequestEventArgs e)
	{
		if(e.Request.Message is not ProgressMessage progressMessage)
		{
			return;
		}

		if(e.Handled)
		{
			return;
		}

		// Blocking or cancellable progress leaves the event unhandled so the regular screen flow
		// still shows it; only the aggregator attach happens here.
		bool allowToPropagate = progressMessage.IsBlocking || progressMessage.IsCancellable;
		e.Handled = !allowToPropagate;

		await e.HandleAsync(async () =>
		{

			// If a hide arrived before the show handler got to execute, do not show anything.
			if(ConsumeHideArrivedBeforeShow(progressMessage))
			{
				return;
			}

			await _progressMessageAggregator.AttachProgress(progressMessage)
				.ConfigureAwait(false);

			if(allowToPropagate)
			{
				return;
			}

			IViewModel? viewModel = e.Request.Message.GetViewModel()
				?? System.Mvvm.Current.Ioc.Get(e.Request.Message.GetViewModelType()) as IViewModel;

			if(viewModel is null)
			{
				return;
			}

			// If a hide arrived while/after the view model was created, do not show anything.
			if(ConsumeHideArrivedBeforeShow(progressMessage))
			{
				_progressMessageAggregator.DetachProgressMessage(progressMessage);
				return;
			}

			await e.Request.OnAppearing(null, viewModel).ConfigureAwait(false);
			await e.Request.OnAppeared(null, viewModel).ConfigureAwait(false);

			// The hide could have arrived while it was processed (after OnAppearing/OnAppeared).
			if(ConsumeHideArrivedBeforeShow(progressMessage) || progressMessage.IsHideRequested || progressMessage.HasBeenHidden)
			{
				await e.Request.OnDisappeared(null).ConfigureAwait(false);
			}
		}).ConfigureAwait(false);
	}

	/// <summary>
	/// Handles hiding from the aggregator.
	/// </summary>
	private async void WhenPreviewHideScreenRequested(object? sender, PreviewScreenRequestEventArgs e)
	{
		if(e.Request.Message is not ProgressMessage progressMessage)
		{
			return;
		}

		// Mirrors the show handler, which leaves blocking and cancellable progress to the regular
		// screen flow.
		if(progressMessage.IsBlocking || progressMessage.IsCancellable)
		{
			return;
		}

		e.Handled = true;

		await e.HandleAsync(async () =>
		{
			// If the view model is about to be created OR already created, still instance wasn't shown yet.
			// Record that a hide arrived before show and remove from the aggregator.
			if(!progressMessage.IsShowing || progressMessage.ViewModel is null)
			{
				lock(_hidesArrivedBeforeShowLock)
				{
					_hidesArrivedBeforeShow.Add(progressMessage);
				}

				_progressMessageAggregator.DetachProgressMessage(progressMessage);
			}
			else
			{
				await e.Request.OnDisappeared(null).ConfigureAwait(false);
			}
		});
	}

	/// <summary>
	/// Checks if a hide was recorded for this progress before it was shown.
	/// </summary>
	private bool ConsumeHideArrivedBeforeShow(ProgressMessage progressMessage)
	{
		lock(_hidesArrivedBeforeShowLock)
		{
			return _hidesArrivedBeforeShow.Remove(progressMessage);
		}
	}

	/// <summary>
	/// Handles the change in progress and notifies all attached helpers.
	/// </summary>
	private async Task WhenProgressChanges([AllowNull] Progress progress)
	{
		if(_attachedNotifiers.Count == 0)
		{
			return;
		}
		var notifiers =  _attachedNotifiers.ToArray();
		foreach(var wRef in notifiers)
		{
			// If the weak reference has be killed by the GC, do nothing.
			if(!wRef.TryGetTarget(out IAsyncProgressNotifier? notifier))
			{
				continue;
			}

			// Notifiers are awaited one after another, so a slow notifier delays those after it.
			await notifier.UpdateProgress(progress);
		}
	}
}
