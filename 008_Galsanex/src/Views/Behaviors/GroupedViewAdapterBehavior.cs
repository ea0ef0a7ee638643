using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using DynamicData;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    ///     Base behavior for grouped view adapters.
    /// </summary>
    public abstract class GroupedViewAdapterBehavior : BindableBehavior<VisualElement>
    {
        /// <summary>
        /// Shared instance used when Adapter is null. It returns the same key for every item, so
        /// all items fall into one group.
        /// </summary>
        private static readonly NoOpAdapter FallbackAdapter = new NoOpAdapter();

        /// <summary>
        ///     Bindable property for the IGroupedViewAdapter that describes how to group the item source.
        /// </summary>
        public static readonly BindableProperty GroupAdapterProperty =
            BindableProperty.Create(nameof(Adapter), typeof(IGroupedViewAdapter), typeof(GroupedViewAdapterBehavior),
                propertyChanged: (b, _, _) => (b as GroupedViewAdapterBehavior)?.RebuildGroups());

        /// <summary>
        /// Writable only through this key, so only this class can set GroupedItemsSource.
        /// </summary>
        private static readonly BindablePropertyKey GroupedItemsSourcePropertyKey =
            BindableProperty.CreateReadOnly(nameof(GroupedItemsSource), typeof(IEnumerable),
                typeof(GroupedViewAdapterBehavior), default(IEnumerable), BindingMode.OneWayToSource);

        /// <summary>
        ///     Bindable property containing the grouped items source
        /// </summary>
        public static readonly BindableProperty GroupedItemsSourceProperty =
            GroupedItemsSourcePropertyKey.BindableProperty;

        /// <summary>
        ///     Bindable property containing the raw items source
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(GroupedViewAdapterBehavior),
                propertyChanged: (b, o, n) =>
                    (b as GroupedViewAdapterBehavior)?.UpdateItemsSource(o as IEnumerable, n as IEnumerable));

        /// <summary>
        /// Created on the first items source and disposed on detach. Pushing a value makes every
        /// item's group key be computed again.
        /// </summary>
        private Subject<Unit> _regroupObservable;
        private IDisposable _subscription;

        /// <summary>
        ///     The adapter to utilize for grouping. If this isn't set a default behavior is employed.
        /// </summary>
        public IGroupedViewAdapter Adapter
        {
            // ReSharper disable once PossibleNullReferenceException
            get => (IGroupedViewAdapter)GetValue(GroupAdapterProperty);
            set => SetValue(GroupAdapterProperty, value);
        }

        /// <summary>
        ///     The grouped item source.
        /// </summary>
        public IEnumerable GroupedItemsSource
        {
            get => (IEnumerable)GetValue(GroupedItemsSourceProperty);
            private set => SetValue(GroupedItemsSourcePropertyKey, value);
        }

        /// <summary>
        ///     The original items source for the element we are attached to.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <inheritdoc />
        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            ConfigureGrouping();
            // Rebuilds against the current source once grouping is configured. A null source
            // matches the null old value, so nothing is built.
            UpdateItemsSource(null, ItemsSource);
        }

        /// <inheritdoc />
        protected override void OnDetachingFrom(VisualElement bindable)
        {
            // ReSharper disable once PossibleNullReferenceException
            bindable.RemoveBinding(ItemsView.ItemsSourceProperty);
            // The pipeline is disposed before the subject it listens to. DisposeMany also disposes
            // each ViewGroup, which ends its sync.
            _subscription?.Dispose();
            _subscription = null;
            GroupedItemsSource = null;
            _regroupObservable?.Dispose();
            _regroupObservable = null;
            base.OnDetachingFrom(bindable);
        }

        /// <summary>
        ///     Reconfigures the element we are attached to to be grouped
        /// </summary>
        protected abstract void ConfigureGrouping();

        private void RebuildGroups()
        {
            // Does nothing before any items source exists. Adapter is read when keys are computed,
            // so an adapter set earlier still applies.
            _regroupObservable?.OnNext(new Unit());
        }

        private void UpdateItemsSource(IEnumerable oldSource, IEnumerable newSource)
        {
            // Reassigning the same instance keeps the existing groups.
            if (oldSource == newSource)
            {
                return;
            }

            // The previous groups are disposed before new ones are built.
            _subscription?.Dispose();
            _subscription = null;

            // A null source publishes an empty grouped collection instead of null.
            newSource ??= Array.Empty<object>();
            _regroupObservable ??= new Subject<Unit>();

            // Sources that raise collection-change events are tracked live. Any other sequence is
            // copied once, so later changes to it are not seen until a new source is assigned.
            IObservable<IChangeSet<object>> changeSet = newSource switch
            {
                INotifyCollectionChanged list => list.ToObservableChangeSet<object>(),
                _ => ObservableChangeSet.Create<object>(c =>
                {
                    // OfType drops null elements.
                    c.AddRange(newSource.OfType<object>());
                    return Disposable.Empty;
                })
            };

            // hook into the chain so we can update the elements we are watching

            // ReSharper disable once PossibleNullReferenceException
            _subscription = changeSet.GroupOn(o => (Adapter ?? FallbackAdapter).GetGroupForItem(o),
                    _regroupObservable).Transform(g => new ViewGroup(g.GroupKey, g.List)).ObserveOnUI()
                .Bind(out ReadOnlyObservableCollection<ViewGroup> myObservableCollection).DisposeMany().Subscribe();
            // Published after Bind so bound views receive the populated, live collection.
            GroupedItemsSource = myObservableCollection;
        }

        // this is here as a fallback. it may be incompatible or not possible to have a single adapter implementation handle all.
        // in that case if the control is left unconfigured it will do nothing vs. crashing with a null reference exception
        private sealed class NoOpAdapter : IGroupedViewAdapter
        {
            /// <inheritdoc />
            public string GetGroupForItem(object item)
            {
                // Accepts any item, including null, and never throws.
                return string.Empty;
            }
        }
    }
}
