/*
 * Checks the EditDiff extension on an ObservableCollection. It must turn the shown list into the
 * edited list by moving, removing and inserting in place, so the same item instances remain and
 * subscribers never see a Reset. Each test subscribes to CollectionChanged before the call, so it
 * can check which notifications were raised.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// EditDiff applies an edited field list to the one the record editor shows, changing the
    /// shown list in place so bound views keep their items.
    /// </summary>
    public class EditDiffTests
    {
        /// <summary>
        /// Field does not override Equals. The array assertions therefore compare by reference and
        /// prove that the very same instances survive the edit.
        /// </summary>
        private sealed class Field
        {
            public Field(string name) => Name = name;
            public string Name { get; }
            public override string ToString() => Name;
        }

        [Fact]
        public void EditDiff_ReordersRemovesAndAdds_KeepingTheSameItemsAndNoReset()
        {
            var a = new Field("a"); var b = new Field("b"); var c = new Field("c"); var d = new Field("d"); var e = new Field("e");
            var shown = new ObservableCollection<Field> { a, b, c, d };
            var actions = new System.Collections.Generic.List<NotifyCollectionChangedAction>();
            // Records every notification action, so the test can show that no step was reported as
            // a Reset.
            shown.CollectionChanged += (_, args) => actions.Add(args.Action);

            // From a, b, c, d to c, a, e: b and d must go, c must move ahead of a, and e must be
            // added at the end.
            shown.EditDiff(new[] { c, a, e });

            Assert.Equal(new[] { c, a, e }, shown.ToArray());
            Assert.Same(c, shown[0]);
            Assert.Same(a, shown[1]);
            Assert.DoesNotContain(NotifyCollectionChangedAction.Reset, actions);
        }

        [Fact]
        public void EditDiff_EmptyEditClearsAndUnchangedEditDoesNothing()
        {
            var a = new Field("a"); var b = new Field("b");
            var shown = new ObservableCollection<Field> { a, b };
            var changes = 0;
            shown.CollectionChanged += (_, _) => changes++;

            // Applying a list identical to the shown one must raise no notification at all, so the
            // counter stays at zero.
            shown.EditDiff(new[] { a, b });
            Assert.Equal(0, changes);

            shown.EditDiff(System.Array.Empty<Field>());
            Assert.Empty(shown);
        }

        [Fact]
        public void EditDiff_NewFirstItemStillRemovesStaleTrailingItem()
        {
            var a = new Field("a"); var b = new Field("b"); var x = new Field("x");
            var shown = new ObservableCollection<Field> { a, x };

            // From a, x to b, a: inserting b at the front shifts x along, and x must still be
            // removed rather than left trailing after a.
            shown.EditDiff(new[] { b, a });

            Assert.Equal(new[] { b, a }, shown.ToArray());
        }
    }
}
