/*
 * Shows documentation for the expression editor: a tree of categories and, for the selected
 * category, a sorted list of the functions or operators it contains. Initialize builds the tree
 * from a flat node list and stores the items lookup. Changing SelectedItem refills OperatorsInfo
 * from that lookup and selects its first entry. Double-clicking an entry raises ElementSelected
 * with the text of that entry. When the template is applied, the control registers itself with the
 * enclosing ExpressionEditorControl.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Data.Controls.ExpressionEditor;
using DevExpress.DataAccess.Native.ExpressionEditor;
using DevExpress.Mvvm.Native;
using DevExpress.Mvvm.UI.Native;
using DevExpress.XtraRichEdit.Internal;
using IServiceContainer = DevExpress.Mvvm.IServiceContainer;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    /// <summary>
    /// A category node with a child collection, so categories can be shown as a tree. Two nodes are
    /// equal when their IDs match, so a node re-created from the same source equals the one already
    /// in the tree.
    /// </summary>
    public class CategoryNodeEx : CategoryNode
    {
        public ObservableCollection<CategoryNodeEx> Children { get; private set; }

        public CategoryNodeEx()
        {
            this.Children = new ObservableCollection<CategoryNodeEx>();
        }

        /// <summary>
        /// Copies the five identifying properties. Children starts empty and is filled by
        /// DocumentationControl.Initialize.
        /// </summary>
        public CategoryNodeEx(CategoryNode node) : this()
        {
            this.ID = node.ID;
            this.ParentID = node.ParentID;
            this.ParentCategory = node.ParentCategory;
            this.Category = node.Category;
            this.DisplayName = node.DisplayName;
        }

        public override bool Equals(object obj)
        {
            var anotherNode = obj as CategoryNodeEx;
            if (anotherNode != null)
                return ID == anotherNode.ID;
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return ID;
        }
    }

    public class DocumentationControl : Control, IExpressionDocumentationControl
    {
        public static readonly DependencyProperty ItemsProperty;
        public static readonly DependencyProperty DescriptionBlockTemplateProperty;
        public static readonly DependencyProperty SelectedItemProperty;
        public static readonly DependencyProperty OperatorsInfoProperty;
        private static readonly DependencyPropertyKey OperatorsInfoPropertyKey;
        public static readonly DependencyProperty SelectedOperatorInfoProperty;
        public static readonly DependencyProperty EditorProperty;
        private static readonly DependencyPropertyKey EditorPropertyKey;

        public ICommand ItemMouseDoubleClickCommand { get { return itemMouseDoubleClickCommand; } }

        private readonly ICommand itemMouseDoubleClickCommand;
        private IEnumerable<CategoryNodeEx> categoryNodes;
        private ILookup<string, ItemInfoBase> items;

        static DocumentationControl()
        {
            // Editor is an inheritable read-only attached property, so every element inside this
            // control can reach the control through GetEditor. The change callback on SelectedItem
            // drives the list refresh.
            DependencyPropertyRegistrator<DocumentationControl>.New()
               .Register(d => d.Items, out ItemsProperty, null)
               .Register(d => d.DescriptionBlockTemplate, out DescriptionBlockTemplateProperty, null)
               .Register(d => d.SelectedItem, out SelectedItemProperty, null, d => d.OnSelectedItemChanged(),
               FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
               .RegisterReadOnly(d => d.OperatorsInfo, out OperatorsInfoPropertyKey, out OperatorsInfoProperty, null)
               .Register(d => d.SelectedOperatorInfo, out SelectedOperatorInfoProperty, null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
               .RegisterAttachedReadOnly<DependencyObject, DocumentationControl>
               (d => GetEditor(d), out EditorPropertyKey, out EditorProperty, null, FrameworkPropertyMetadataOptions.Inherits)
               .OverrideDefaultStyleKey();
        }

        public DocumentationControl()
        {
            // Sets the inherited Editor value on this control, so descendants resolve it to this
            // instance.
            SetEditor(this, this);
            this.itemMouseDoubleClickCommand = Mvvm.Native.DelegateCommandFactory.Create(ItemsMouseDoubleClickCommand);
        }

        public static DocumentationControl GetEditor(DependencyObject d)
        {
            return (DocumentationControl)d.GetValue(EditorProperty);
        }

        private static void SetEditor(DependencyObject d, DocumentationControl value)
        {
            d.SetValue(EditorPropertyKey, value);
        }

        public IEnumerable<CategoryNodeEx> Items
        {
            get { return (IEnumerable<CategoryNodeEx>)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public CategoryNode SelectedItem
        {
            get { return (CategoryNode)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public IEnumerable<ItemInfoBase> OperatorsInfo
        {
            get { return (IEnumerable<ItemInfoBase>)GetValue(OperatorsInfoProperty); }
            private set { SetValue(OperatorsInfoPropertyKey, value); }
        }

        public ItemInfoBase SelectedOperatorInfo
        {
            get { return (ItemInfoBase)GetValue(SelectedOperatorInfoProperty); }
            set { SetValue(SelectedOperatorInfoProperty, value); }
        }

        public DataTemplate DescriptionBlockTemplate
        {
            get { return (DataTemplate)GetValue(DescriptionBlockTemplateProperty); }
            set { SetValue(DescriptionBlockTemplateProperty, value); }
        }
#pragma warning disable 67

        event EventHandler<IntelliElementSelectedEventArgs> elementSelectedInner;
        protected virtual void RaiseElementSelected(IntelliElementSelectedEventArgs e)
        {
            if (elementSelectedInner != null)
                elementSelectedInner(this, e);
        }
                
        event EventHandler<IntelliElementSelectedEventArgs> IExpressionDocumentationControl.ElementSelected
        {
            add { elementSelectedInner += value; }
            remove { elementSelectedInner -= value; }
        }
#pragma warning restore 67

        public virtual void Initialize(IEnumerable<Data.Controls.ExpressionEditor.FunctionInfo> functions, ILookup<string, ItemInfoBase> items)
        {
            this.items = DocumentationControlHelper.BuildItems(functions, items);
            // categoryNodes is a deferred LINQ query, and each enumeration creates new
            // CategoryNodeEx objects. Nodes taken from it later are separate instances from those
            // in the tree and match them only through the ID-based Equals.
            categoryNodes = DocumentationControlHelper.BuildRootNodes(functions, items).Select(p => new CategoryNodeEx(p));
            // The list is built once and sorted by Category, so roots and the children of each
            // root keep that order.
            var nodesList = categoryNodes.OrderBy(node => node.Category).ToList();
            var rootNodes = new List<CategoryNodeEx>();
            foreach (var node in nodesList.Where(x => x.ParentID < 0))
                rootNodes.Add(node);
            // Only one level of nesting is built. Each child is attached to the root whose ID
            // equals its ParentID, and First throws InvalidOperationException if no root has that
            // ID.
            foreach (var node in nodesList.Where(x => x.ParentID >= 0))
                rootNodes.First(x => x.ID == node.ParentID).Children.Add(node);
            // SetCurrentValue leaves any binding on these properties in place. Selecting the first
            // root triggers OnSelectedItemChanged, which fills OperatorsInfo.
            SetCurrentValue(ItemsProperty, rootNodes);
            SetCurrentValue(SelectedItemProperty, rootNodes.FirstOrDefault());
        }

        void IExpressionDocumentationControl.SetSelectedItem(ItemInfoBase item)
        {
            FunctionInfo function = item as FunctionInfo;
            // Functions are found by FunctionCategory and other items by Category; First throws if
            // no node has that category. Assigning SelectedItem resets SelectedOperatorInfo to the
            // first entry, so the requested item is applied afterwards, with a synchronous layout
            // pass in between.
            SelectedItem = categoryNodes.Where(x => x.Category == (function == null ? item.Category : function.FunctionCategory)).First();
            UpdateLayout();
            SetSelectedOperator(item);
        }

        protected virtual void SetSelectedOperator(Data.Controls.ExpressionEditor.ItemInfoBase item)
        {
            SelectedOperatorInfo = item;
        }

        /// <summary>
        /// Does nothing when no entry is selected. Functions are reported by DisplayName and other
        /// items by Name.
        /// </summary>
        private void ItemsMouseDoubleClickCommand()
        {
            if (SelectedOperatorInfo == null)
                return;
            var functionInfo = this.SelectedOperatorInfo as FunctionInfo;
            var e = new IntelliElementSelectedEventArgs(functionInfo != null ? functionInfo.DisplayName : SelectedOperatorInfo.Name);
            RaiseElementSelected(e);
        }

        void PopulateItemsList()
        {
            // With no selection, OperatorsInfo keeps its previous value.
            if (SelectedItem == null)
                return;
            // A child node (one with a ParentCategory) lists the entries in its parent's group
            // whose FunctionCategory equals the node's Category. Those entries are cast to
            // FunctionInfo, so any other item type makes the cast throw. A root node lists its
            // whole group. A missing key gives an empty sequence from the lookup, not an
            // exception.
            OperatorsInfo = SelectedItem.ParentCategory != null ?
                items[SelectedItem.ParentCategory].Where(i => ((FunctionInfo)i).FunctionCategory == SelectedItem.Category).OrderBy(i => i.Name) :
                items[SelectedItem.Category].OrderBy(i => i.Name);
        }

        void OnSelectedItemChanged()
        {
            PopulateItemsList();
            // Selects the first entry of the refreshed list, or null when the list is empty.
            SetSelectedOperator(OperatorsInfo.FirstOrDefault());
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the ExpressionEditorControl lookup finds an editor for this element, the control
            // attaches itself to that editor.
            var editor = ExpressionEditorControl.GetEditor(this);
            if (editor != null)
                editor.AttachDocumentationControl(this);
        }
    }
}
