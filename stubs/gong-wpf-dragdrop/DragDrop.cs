// Stand-in for gong-wpf-dragdrop (GongSolutions.Wpf.DragDrop): the attached properties, drop
// handler interfaces and default handler that the desktop program uses. Not a drag engine.
using System.Collections;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    [Flags]
    public enum RelativeInsertPosition
    {
        None = 0,
        BeforeTargetItem = 1,
        AfterTargetItem = 2,
        TargetItemCenter = 4
    }

    public interface IDropInfo
    {
        object Data { get; }
        object TargetItem { get; }
        IEnumerable TargetCollection { get; }
        int InsertIndex { get; }
        RelativeInsertPosition InsertPosition { get; }
        Type DropTargetAdorner { get; set; }
        DragDropEffects Effects { get; set; }
        bool NotHandled { get; set; }
    }

    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo) { }
        void DragOver(IDropInfo dropInfo);
        void DragLeave(IDropInfo dropInfo) { }
        void Drop(IDropInfo dropInfo);
    }

    /// <summary>Adorner kinds a drop handler can ask for.</summary>
    public static class DropTargetAdorners
    {
        /// <summary>
        /// These are marker types, not the library's highlight and insertion adorner classes.
        /// </summary>
        public static Type Highlight { get; } = typeof(object);
        public static Type Insert { get; } = typeof(IList);
    }

    /// <summary>
    /// Moves the dropped item to the insert index of the target list.
    /// </summary>
    public class DefaultDropHandler : IDropTarget
    {
        /// <summary>
        /// Effects is set from the target's type alone, where the library's handler also checks the
        /// dragged data and asks for an insertion adorner.
        /// </summary>
        public virtual void DragOver(IDropInfo dropInfo)
        {
            dropInfo.Effects = dropInfo.TargetCollection is IList ? DragDropEffects.Move : DragDropEffects.None;
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            if (dropInfo?.TargetCollection is not IList list || dropInfo.Data == null)
                return;
            var index = Math.Min(Math.Max(dropInfo.InsertIndex, 0), list.Count);
            var oldIndex = list.IndexOf(dropInfo.Data);
            if (oldIndex >= 0)
            {
                list.RemoveAt(oldIndex);
                if (oldIndex < index)
                    index--;
            }
            list.Insert(index, dropInfo.Data);
        }
    }

    public static class DragDrop
    {
        /// <summary>
        /// No change callbacks are registered, so setting these hooks no mouse or drag events,
        /// unlike the library, so nothing is ever dragged.
        /// </summary>
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);
    }
}
