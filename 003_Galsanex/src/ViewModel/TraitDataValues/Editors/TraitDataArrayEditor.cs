/*
 * Keeps an ordered list of per-value item editors for one multi-valued trait and feeds it into
 * UI-bound collections and a combined display string. It routes keypad, custom-key, backspace and
 * focus input to the right item, and writes the item values back into the trait data. The
 * constructor builds the initial editors from the stored values and subscribes to list changes
 * before adding them. From then on, every count change or item display change rebuilds
 * DisplayValue. Commit() commits each item first and then the base editor; CommitToTraitData
 * gathers the surviving item values into TraitData.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Binding;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.ViewModel;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text;

namespace Galsanex.ViewModel.TraitDataValues.Editors
{
    public abstract class TraitDataArrayEditor<TMutable, TImmutable, TValue> : TraitDataEditor<TMutable>, ITraitDataArrayEditor<TMutable, TImmutable, TValue>, CollectionTraitDataEditor
        where TImmutable : TraitData<TValue>
        where TMutable : MutableTraitData<TImmutable, TValue>
    {
        /// <summary>
        /// Filled by Bind in the constructor and updated through ObserveOnUI, so changes reach it
        /// on the UI thread; it backs both Values properties.
        /// </summary>
        private readonly ReadOnlyObservableCollection<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>> _items;
        /// <summary>
        /// Holds one TraitDataDisplayValue per item editor, created by the Transform step in the
        /// constructor.
        /// </summary>
        private readonly ReadOnlyObservableCollection<TraitDataDisplayValue> _displayValues;

        protected TraitDataArrayEditor(IRecordValueEditor host, TMutable traitData) : base(host, traitData)
        {
            // The editors are built here but added only at the end of the constructor, after every
            // subscription exists, so the initial AddRange flows through all pipelines and
            // produces the first DisplayValue.
            var initialValues = LoadValues();
            // Each count change rebuilds DisplayValue and refreshes every item's commands.
            ValuesSource.CountChanged
                .Subscribe(OnValuesSourceChanged)
                .DisposeWith(this);
            // Rebuilds DisplayValue whenever any item's DisplayValue property changes, not only
            // when items are added or removed.
            ValuesSource.Connect()
                .WhenPropertyChanged(p => p.DisplayValue)
                .Subscribe(OnItemDisplayValueChanged)
                .DisposeWith(this);
            ValuesSource.Connect()
                .ObserveOnUI(App)
                .Bind(out _items)
                .Subscribe()
                .DisposeWith(this);
            ValuesSource.Connect()
                .ObserveOnUI(App)
                .Transform(t => new TraitDataDisplayValue(t))
                .Bind(out _displayValues)
                .Subscribe()
                .DisposeWith(this);
            // LoadValues returns null when the trait has no stored values and no default empty
            // editor is wanted, leaving the list empty.
            if (initialValues != null)
            {
                ValuesSource.AddRange(initialValues);
            }
        }

        protected abstract TraitDataArrayItemEditor<TMutable, TImmutable, TValue> CreateEditor(TValue value, bool isNew);

        public int ValuesCount => ValuesSource.Count;
        /// <summary>
        /// No items gives false, and a single item without a value (such as the default empty
        /// editor) also gives false. Two or more items give true whatever their content.
        /// </summary>
        public bool HasValues
        {
            get
            {
                if (ValuesCount == 0)
                {
                    return false;
                }
                if (ValuesCount == 1)
                {
                    var t = ValuesSource.Items.FirstOrDefault();
                    if (t?.HasValue != true)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
        public override bool HasValue => HasValues;
        internal SourceList<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>> ValuesSource { get; } = new SourceList<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>>();
        public override ReadOnlyObservableCollection<TraitDataDisplayValue> DisplayValues => _displayValues;
        /// <summary>
        /// True only when metadata exists and marks the trait as single-valued; missing metadata
        /// allows adding.
        /// </summary>
        public bool PreventAdd => Trait.MetaData?.IsMultiValue == false;
        /// <summary>
        /// With a default empty editor, the last remaining item cannot be removed; for example, a
        /// count of 1 with HasDefaultEmptyEditor gives true.
        /// </summary>
        public bool PreventRemove => ValuesCount == 0 || (HasDefaultEmptyEditor && ValuesCount == 1);
        public abstract bool HasDefaultEmptyEditor { get; }

        INotifyCollectionChanged ITraitDataArrayEditor.Values => _items;
        public ReadOnlyObservableCollection<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>> Values => _items;
        ILogger ITraitDataRenderer.Logger => base.Logger;
        /// <summary>Attempt to remove a traitDataValue</summary>
        public virtual Task<bool> TryRemove(TraitDataArrayItemEditor<TMutable, TImmutable, TValue> toRemove)
        {
            // When removal is prevented, it returns false without changing the list. Otherwise it
            // returns SourceList.Remove's result, which is false for an item not in the list.
            if (PreventRemove)
            {
                Logger.LogWarning("Item removal is being prevented");
                return Task.FromResult(false);
            }
            return Task.FromResult(ValuesSource.Remove(toRemove));
        }
        /// <summary>Add a new value editor</summary>
        public async Task<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>> Add(TraitDataArrayItemEditor<TMutable, TImmutable, TValue>? addAfter = null, TValue? value = default)
        {
            // Without addAfter, the editor is appended at the end. Otherwise it goes right after
            // addAfter; for example, addAfter at index 2 gives 3. An addAfter not in the list
            // gives -1 + 1 = 0, so the editor is inserted first.
            var index = addAfter == null ? ValuesCount : IndexOf(addAfter) + 1;
            var editor = CreateEditor(value, true);
            if (index < 0)
            {
                ValuesSource.Add(editor);
            }
            else
            {
                ValuesSource.Insert(index, editor);
            }
            // New editors are loaded here so callers receive a ready editor; already-loaded ones
            // are not reloaded.
            if (!editor.IsLoaded)
            {
                await editor.LoadAsync();
            }
            return editor;
        }
        public int IndexOf(TraitDataArrayItemEditor<TMutable, TImmutable, TValue> value)
        {
            int index = -1;
            // Edit exposes the inner list, and the closure captures its IndexOf result; -1 means
            // not found.
            this.ValuesSource.Edit(i => index = i.IndexOf(value));
            return index;
        }
        public Task<bool> OnGoNext(TraitDataArrayItemEditor<TMutable, TImmutable, TValue> focusedItem)
        {
            // Returns false for an item that is missing or last. For example, with 3 items and
            // focus at index 2, 2 + 1 >= 3, so focus stays put.
            var focus = IndexOf(focusedItem);
            if (focus < 0 || focus + 1 >= ValuesCount)
            {
                return Task.FromResult(false);
            }
            focusedItem.IsFocused = false;
            Values[focus + 1].SelectedCommand.Execute(null);
            Values[focus + 1].IsFocused = true;
            return Task.FromResult(true);
        }
        public override object? GetRawValue()
        {
            return GetRawValues();
        }
        public override async Task<bool> OnAdvanceInput(string? inputKey)
        {
            // With more than one item, a focused non-empty item turns the advance into an Enter
            // keypad press, which adds a new item after it; otherwise the base editor advances.
            if (ValuesCount <= 1)
            {
                return await base.OnAdvanceInput(inputKey);
            }
            var focus = ValuesSource.Items.FirstOrDefault(f => f.IsFocused);
            if (focus != null && !string.IsNullOrEmpty(focus.DisplayValue))
            {
                return await HandleNumPadKey(NumPadKey.Enter).ConfigureAwait(false);
            }
            return await base.OnAdvanceInput(inputKey);
        }
        protected internal override bool OnBackSpace()
        {
            //Before we just delete the whole multiEditor, try deleting the last one first
            var last = ValuesSource.Items.LastOrDefault(f => f.IsFocused) ?? ValuesSource.Items.LastOrDefault();
            if (last?.OnBackSpace() == true)
            {
                return true;
            }
            return base.OnBackSpace();
        }
        public ICollection GetRawValues() => TraitData.Values;

        /// <summary>Inform the editor that the value has been changed</summary>
        /// <returns>True if the value has changed, false otherwise.</returns>
        protected internal override bool CommitToTraitData()
        {
            // The Where runs each item's CommitToTraitData first, so every item commits. Items
            // that fail or whose value is null or empty are dropped; for example, items "a", "",
            // "b" give [a, b].
            TValue[] values = [.. ValuesSource.Items.Where(i => i.CommitToTraitData() && !i.IsNullOrEmpty(i.Value)).Select(i => i.Value)];
            // No surviving values and a blank combined display mark the trait data deleted with an
            // empty value array.
            if (values.Length == 0 && String.IsNullOrWhiteSpace(DisplayValue))
            {
                TraitData.Deleted = true;
                TraitData.Values = [];
                return ExistsInDatabase; //If this was newly created, but is now being set to deleted, don't report that it has changed
            }
            TraitData.Deleted = false;
            TraitData.Values = values;
            // Otherwise the values and the combined text are stored, and the trait data's own
            // change check decides the result.
            TraitData.DisplayText = DisplayValue;
            return TraitData.GetHasChanges();
        }

        /// <summary>Inform the editor that we're taking its value</summary>
        /// <remarks>This happens for each editor before the trait data is committed to the database</remarks>
        public override async Task Commit()
        {
            // Items are committed one by one, in list order, before the base editor commits.
            foreach (var v in ValuesSource.Items)
            {
                await v.Commit();
            }
            await base.Commit();
        }

        protected void OnValuesSourceChanged(int count)
        {
            InvalidateDisplayValue();
            foreach (var item in ValuesSource.Items)
            {
                item.InvalidateCommands();
            }
        }

        protected override async Task OnLoadAsync()
        {
            // Items load sequentially in list order before the base editor's own load.
            foreach (var item in ValuesSource.Items)
            {
                await item.LoadAsync();
            }
            await base.OnLoadAsync();
        }

        protected virtual void InvalidateDisplayValue()
        {
            // Writes one line per item and then trims trailing whitespace. Blank items at the end
            // disappear, but a blank item in the middle leaves an empty line.
            var builder = new StringBuilder();
            foreach (var value in ValuesSource.Items)
            {
                builder.AppendLine(value.DisplayValue);
            }
            DisplayValue = builder.ToString().TrimEnd();
        }

        private void OnItemDisplayValueChanged(PropertyValue<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>, string?> obj)
        {
            //When the child editors itim data changes, we need to invalidate the display value
            InvalidateDisplayValue();
        }

        private IEnumerable<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>>? LoadValues()
        {
            // A stored empty trait still gets one new blank editor when the subclass asks for a
            // default empty editor.
            if (TraitData.ValuesCount == 0)
            {
                if (HasDefaultEmptyEditor)
                {
                    return [CreateEditor(default, true)];
                }
                //So, empty in the database, and can be empty
                //The display value will be empty and we should be good to go.
                return null;
            }
            return TraitData.Values.Select(v => CreateEditor(v, false));
        }

        public override bool IsValid
        {
            // Valid only when the base editor and every item editor are valid; the setter affects
            // only the base flag.
            get => base.IsValid && ValuesSource.Items.All(t => t.IsValid);
            set => base.IsValid = value;
        }
        public override async Task<bool> HandleNumPadKey(NumPadKey key)
        {
            //Only deal with multiValue entries here
            var focus = ValuesCount > 0 ? ValuesSource.Items.LastOrDefault(t => t.IsFocused) ?? ValuesSource.Items.Last() : null;
            if (focus == null)
            {
                return false;
            }
            // The Add key, or Enter on a non-empty focused item while the last item is not blank,
            // inserts a new item after the focused one. An Add on an empty focused item is
            // consumed without adding.
            if (key == NumPadKey.Add || (key == NumPadKey.Enter && !string.IsNullOrEmpty(focus.DisplayValue) && !string.IsNullOrWhiteSpace(ValuesSource.Items.Last().DisplayValue)))
            {
                //Need to skip the add, if the last one is empty
                if (!string.IsNullOrEmpty(focus.DisplayValue))
                {
                    await Add(focus);
                }
                return true;
            }
            else if (key == NumPadKey.Remove || key == NumPadKey.Delete || (key == NumPadKey.BackSpace && string.IsNullOrEmpty(focus.DisplayValue)))
            {
                //The backspace is synonymous with the delete btn
                if (ValuesCount > 1)
                {
                    await TryRemove(focus);
                }
                else
                {
                    return await focus.HandleNumPadKey(key);
                }
                return true;
            }
            else if (key == NumPadKey.Enter
                && ValuesCount > 1
                && String.IsNullOrWhiteSpace(ValuesSource.Items.Last().DisplayValue))
            {
                //In the case of an Enter while editing a list
                //and the last portion of the list is empty
                //we interpret this as a DONE
                await TryRemove(ValuesSource.Items.Last()).ConfigureAwait(false);
                await GoNext().ConfigureAwait(false);
                return true;
            }
            // Any other key goes to the focused item first and falls back to the base editor only
            // if the item does not handle it.
            if (!await focus.HandleNumPadKey(key))
            {
                return await base.HandleNumPadKey(key);
            }
            return true;
        }
        protected internal override bool HandleCustomKey(CustomKey customKey)
        {
            // The first focused item wins, then the first selected item; with neither, the base
            // editor handles the key after a warning.
            foreach (var val in Values)
            {
                if (val.IsFocused)
                {
                    return val.HandleCustomKey(customKey);
                }
            }
            foreach (var val in Values)
            {
                if (val.IsSelected)
                {
                    return val.HandleCustomKey(customKey);
                }
            }
            Logger.LogWarning("Failed to handle custom key at the individual item level, because no item is selected");
            return base.HandleCustomKey(customKey);
        }

        protected override async Task Clear()
        {
            // Clearing follows the Delete path, which removes the focused item when several exist
            // or passes Delete to the single item.
            await HandleNumPadKey(NumPadKey.Delete);
        }

        protected override async Task Skip()
        {
            await this.HandleNumPadKey(NumPadKey.Skip);
        }

        protected override void OnDisplayValueChanged(string? previous, string? value)
        {
            // Raised because IsValid reads item state, so bindings re-query validity whenever the
            // combined text changes.
            base.OnDisplayValueChanged(previous, value);
            OnPropertyChanged("IsValid");
        }
        protected internal override async Task OnSelected()
        {
            // Selection goes to the last item before the base editor handles it.
            var lastOne = ValuesSource.Items.LastOrDefault();
            if (lastOne != null)
            {
                await lastOne.OnSelected();
            }
            await base.OnSelected();
        }

        /// <summary>
        /// Each read builds a new list of the current item values, boxed as objects.
        /// </summary>
        public IReadOnlyList<object?> ArrayValues => ValuesSource.Items.Select(i => (object?)i.Value).ToList();

        public CustomKey? LastCustomKeyTapped { get; set; }

        /// <summary>
        /// Execute reads the stored key and does not reset it, so it stays pending for later calls.
        /// </summary>
        public void SetCustomKeyTapped(CustomKey customKey) => LastCustomKeyTapped = customKey;

        /// <summary>
        /// Applies the pending custom key to the last empty entry, adding an entry after the last
        /// one when none is empty; without a pending key nothing changes.
        /// </summary>
        public async Task Execute(object? parameter)
        {
            if (LastCustomKeyTapped is not { } customKey)
            {
                return;
            }

            // With no empty item, a new one is added after the last item; with an empty list,
            // LastOrDefault gives null and the new item is appended. The target's handling result
            // is ignored.
            var target = ValuesSource.Items.LastOrDefault(i => i.IsNullOrEmpty(i.Value))
                ?? await Add(ValuesSource.Items.LastOrDefault());
            target.HandleCustomKey(customKey);
        }

        public async Task SetValues(IEnumerable<object?> values)
        {
            // The clear bypasses PreventRemove. Each value is then appended and loaded in order,
            // and a value that is not a TValue becomes default.
            ValuesSource.Clear();
            foreach (var value in values)
            {
                await Add(value: value is TValue typed ? typed : default);
            }
        }
    }
}
