/*
 * Keeps a subclass's view in step with one bound collection at a time by turning its change events
 * into Update, Reset or Clear calls. Bind swaps subscriptions. A screen-geometry cache reports
 * changes through its own Changed event, which is handled inline. Any other
 * INotifyCollectionChanged collection has its events queued through a channel that feeds
 * HandleChange. Each bind starts with a full Reset of the new contents, while unbinding or Dispose
 * calls Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LorroMex;
using Galsanex.ViewModel.Map;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public abstract class ObservableCollectionBinder<T> : IDisposable
    {
        protected ObservableCollectionBinder()
        {
        }

        /// <summary>
        /// The bound collection, or null; compared by reference to detect rebinding and to discard
        /// stale changes.
        /// </summary>
        private object _binding;
        /// <summary>
        /// Queue that feeds HandleChange; created only for INotifyCollectionChanged bindings and
        /// replaced on every rebind.
        /// </summary>
        private DataChannel<ListChange> _changesChannel;
        /// <summary>
        /// Last change seen from a geometry cache; cleared on rebind so Bind can decide whether the
        /// initial Reset is still needed.
        /// </summary>
        private ListChange _lastChange;

        protected abstract Task Update(IEnumerable<T> addedItems, IEnumerable<T> removedItems);

        protected abstract Task Reset(IEnumerable<T> items);

        protected abstract void Clear();

        private async Task HandleChange(ListChange change, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            // Drops changes that were queued for a collection that has since been unbound or
            // replaced.
            if (change.List != _binding)
                return;
            
            // Only a change with both lists null means a full refresh; empty lists still go to
            // Update.
            if (!(change.Added is null) || !(change.Removed is null))
                await Update(change.Added, change.Removed);
            else
                await Reset(change.List);
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Bind(IEnumerable<T> collection)
        {
            if (collection == _binding)
                return;

            if (_binding is IObservableScreenGeometry cache)
            {
                cache.Changed -= WhenGeometryCacheChanges;
            }
            else if (_binding is INotifyCollectionChanged newType)
            {
                newType.CollectionChanged -= WhenCollectionChanges;
            }
            
            _changesChannel?.Dispose();
            _lastChange = null;

            _binding = collection;

            // A collection of neither kind stays bound but never produces updates, while null
            // clears the view.
            if (!(collection is null))
            {
                if (collection is IObservableScreenGeometry readOnlyObservableCollection)
                {
                    if (typeof(T) != typeof(ScreenGeometryViewModel))
                    {
                        ((App) Application.Current).Logger?.Error($"Unexpected type {typeof(T)} being bound to screen geometry cache");
                    }

                    readOnlyObservableCollection.Changed += WhenGeometryCacheChanges;

                    // True unless a Changed event already arrived after subscribing; the initial
                    // Reset runs without being awaited and its failures are logged.
                    if (_lastChange is null)
                        HandleChange(new ListChange(collection, null, null), CancellationToken.None).SafeFireAndForget(new LorroMexLoggerAdapter(((App) Application.Current).Logger));
                }
                else if (collection is INotifyCollectionChanged observableCollection)
                {
                    _changesChannel = DataChannel.CreateUnbounded<ListChange>(
                        HandleChange,
                        e => ((App) Application.Current).Logger?.Error("Failed to handle a collection change", e),
                        true,
                        true);
                    // The initial Reset is queued before subscribing, so it is ahead of any
                    // collection event in the channel.
                    _changesChannel.TryWrite(new ListChange(collection, null, null));
                    observableCollection.CollectionChanged += WhenCollectionChanges;
                }
            }
            else
                Clear();
        }

        private async void WhenGeometryCacheChanges(object sender, ScreenGeometryCacheChangedEventArgs e)
        {
            // OfType never yields null, so geometry cache changes always reach Update, never
            // Reset.
            ListChange change = new(_binding as IEnumerable<T>, e.Added.OfType<T>(), e.Removed.OfType<T>());
            _lastChange = change;
            await e.HandleAsync(() => HandleChange(change, CancellationToken.None));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Bind(null) unsubscribes from the old collection, disposes the channel and calls
                // Clear.
                Bind(null);
                _lastChange = null;
            }
        }

        private void WhenCollectionChanges(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _binding))
                return;
            
            // These become empty arrays, never null, so every collection event other than Reset
            // reaches Update rather than Reset.
            T[] addedItems = e?.NewItems?.OfType<T>().ToArray() ?? Array.Empty<T>();
            T[] removedItems = e?.OldItems?.OfType<T>().ToArray() ?? Array.Empty<T>();

            if (e?.Action == NotifyCollectionChangedAction.Reset)
                addedItems = removedItems = null;

            // For example, an Add of one item writes Added [item] and Removed [], so Update runs
            // with both.
            _changesChannel.TryWrite(new ListChange(_binding as IEnumerable<T>, addedItems, removedItems));
        }

        private record ListChange(
            IEnumerable<T> List,
            IEnumerable<T> Added,
            IEnumerable<T> Removed);
    }
}
