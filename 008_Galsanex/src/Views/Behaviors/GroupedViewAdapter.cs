using System;
using DynamicData;
using DynamicData.Binding;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    ///     Supports grouping when used with view's with Grouping that use lists as the source (i.e. CollectionView)
    /// </summary>
    public abstract class GroupedViewAdapter<T> : IGroupedViewAdapter
    {
        /// <summary>
        ///     Returns the group that the incoming object belongs to.
        /// </summary>
        /// <param name="item">The item to examine</param>
        /// <returns>a string denoting the group this object belongs to.</returns>
        protected abstract string GetGroupForItem(T item);

        /// <inheritdoc />
        public string GetGroupForItem(object item)
        {
            // A null item fails this check and throws as well.
            if (item is T instance)
            {
                return GetGroupForItem(instance);
            }

            throw new ArgumentException("The item is not of the expected type", nameof(item));
        }
    }

    /// <summary>
    ///     A specific grouping for a given View.
    /// </summary>
    public sealed class ViewGroup : ObservableCollectionExtended<object>, IDisposable
    {
        private readonly IDisposable _sourceConnection;

        /// <summary>
        ///     Constructor for a ViewGroup
        /// </summary>
        /// <param name="name">The name of the group</param>
        /// <param name="sourceObservable">The observable to use as a source for the group</param>
        public ViewGroup(string name, IObservableList<object> sourceObservable)
        {
            // Groups are kept in sync with their source list until disposed. Disposing stops the
            // updates but leaves the current contents in place.
            Name = name;
            _sourceConnection = sourceObservable.Connect().ObserveOnUI().Bind(this).Subscribe();
        }

        /// <summary>
        ///     The name of the group.
        /// </summary>
        public string Name { get; }

        /// <inheritdoc />
        public void Dispose()
        {
            _sourceConnection?.Dispose();
        }
    }
}
