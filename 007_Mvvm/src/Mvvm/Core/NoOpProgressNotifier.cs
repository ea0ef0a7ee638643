/*
 * Null-object IProgressNotifier: both updates are accepted and ignored, for callers that need a
 * notifier but report nowhere.
 */
using AsyncAwaitBestPractices.MVVM;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using System.Reactive;
using System.Reactive.Linq;

namespace Mvvm.Core
{
    public sealed class NoOpProgressNotifier : IProgressNotifier
    {
        public void UpdateProgress(Progress progress) { }

        public void UpdateStatus(string status) { }
    }
}
