/*
 * A tree view whose CurrentItem dependency property both follows and sets the selection. Selecting
 * a node writes CurrentItem, and setting CurrentItem searches the generated containers for that
 * item and selects it. Each item expands its full subtree when it first loads and retries the
 * selection then, because containers for nested items exist only after they are generated.
 * Expanded and Collapsed events are marked handled so they do not bubble out of an item.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using DevExpress.DataAccess.Native.ExpressionEditor;
using DevExpress.Mvvm.UI.Native;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    public class TreeViewEx : TreeView
    {
        static TreeViewEx()
        {
            DependencyPropertyRegistrator<TreeViewEx>.New()
                .Register(d => d.CurrentItem, out CurrentItemProperty, null, (d, e) => d.OnCurrentItemChanged());
        }

        public TreeViewEx()
        {
            SelectedItemChanged += OnSelectedItemChanged;
        }

        void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            CurrentItem = e.NewValue;
        }

        private void OnCurrentItemChanged()
        {
            var item = GetContainerRecursive(this, CurrentItem) as TreeViewItem;
            if (item != null)
                item.IsSelected = true;
        }

        private ItemsControl GetContainerRecursive(ItemsControl parent, object item)
        {
            // A depth-first search through generated containers. A child whose container has not
            // been generated is skipped, so the result stays null until that part of the tree is
            // realized.
            if (parent == null || parent.Items.Count == 0)
                return null;
            if (parent.Items.Contains(item))
                return parent.ItemContainerGenerator.ContainerFromItem(item) as ItemsControl;
            foreach (var child in parent.Items)
            {
                var result = GetContainerRecursive(parent.ItemContainerGenerator.ContainerFromItem(child) as ItemsControl, item);
                if (result != null) return result;
            }
            return null;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is TreeViewItem)
            {
                var treeItem = element as TreeViewItem;
                treeItem.Loaded += OnItemLoaded;
                treeItem.Collapsed += StopBubbling;
                treeItem.Expanded += StopBubbling;
            }
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);
            if (element is TreeViewItem)
            {
                var treeItem = element as TreeViewItem;
                treeItem.Collapsed -= StopBubbling;
                treeItem.Expanded -= StopBubbling;
            }
        }

        private void StopBubbling(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void OnItemLoaded(object sender, RoutedEventArgs e)
        {
            var item = sender as TreeViewItem;
            // Runs once per container, because the handler is removed before the subtree is
            // expanded.
            item.Loaded -= OnItemLoaded;
            item.ExpandSubtree();
            // The tree's own generator maps only top-level containers, so a nested item never
            // matches here. The recursive search in OnCurrentItemChanged selects it instead.
            item.IsSelected = ItemContainerGenerator.ItemFromContainer(item) == CurrentItem;
            if (!item.IsSelected)
                OnCurrentItemChanged();
        }


        public object CurrentItem
        {
            get { return GetValue(CurrentItemProperty); }
            set { SetValue(CurrentItemProperty, value); }
        }

        public static readonly DependencyProperty CurrentItemProperty;
    }
}
