// Stand-in for DevExpress.DataAccess's expression editor: context building, the controller that
// drives the rich edit, autocomplete and documentation, and the interfaces these talk through.
// WPF does not run here; the controller does plain text work (search, replace, validation).
using System.Windows.Input;
using DevExpress.Data.Controls.ExpressionEditor;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit.Internal;
using DevExpress.XtraRichEdit.Model;
using DevExpress.XtraRichEdit.Services;

namespace DevExpress.DataAccess.ExpressionEditor
{
    public static class ExpressionEditorContextHelper
    {
        public static ExpressionEditorContext CreateContext(bool includeAggregateFunctions, bool includeLikeOperator, IExpressionEditorColorProvider colorProvider)
        {
            var helperEditor = new StandInExpressionEditor();
            var functions = DevExpress.Data.Filtering.Helpers.FunctionOperatorHelper.GetAllFunctionInfo(helperEditor).Select(f => new FunctionInfo {
                FunctionCategory = f.Category.ToString(), DisplayName = f.Function, CaretOffset = f.CursorOffset, Description = f.Description,
                Name = new string(f.Function.Where(char.IsLetter).ToArray())
            });
            return CreateContext(includeAggregateFunctions, includeLikeOperator, Enumerable.Empty<ConstantInfo>(), functions, Enumerable.Empty<OperatorInfo>(), colorProvider);
        }

        /// <summary>Aggregate functions and the Like operator are left out unless asked for.</summary>
        public static ExpressionEditorContext CreateContext(bool includeAggregateFunctions, bool includeLikeOperator, IEnumerable<ConstantInfo> constants, IEnumerable<FunctionInfo> functions, IEnumerable<OperatorInfo> operators, IExpressionEditorColorProvider colorProvider)
        {
            var context = new ExpressionEditorContext { ColorProvider = colorProvider };
            context.Constants.AddRange(constants);
            context.Functions.AddRange(functions.Where(f => includeAggregateFunctions || f.FunctionCategory != "Aggregate"));
            context.Operators.AddRange(operators.Where(o => includeLikeOperator || !string.Equals(o.Name, "Like", StringComparison.OrdinalIgnoreCase)));
            return context;
        }

        class StandInExpressionEditor : DevExpress.Data.ExpressionEditor.IExpressionEditor { }
    }
}

namespace DevExpress.DataAccess.Native.ExpressionEditor
{
    public class IntelliElementSelectedEventArgs : EventArgs
    {
        public IntelliElementSelectedEventArgs(string element) { Element = element; }
        public string Element { get; }
    }

    public interface IAutoCompleteWindow
    {
        event EventHandler GotFocus;
        event EventHandler IntelliSenseListClick;
        bool IsShowing { get; }
        bool IsFocused { get; }
        string SelectedItem { get; }
        AutoCompleteItemKind SelectedItemKind { get; }
        int SelectedIndex { get; set; }
        int VisibleItemsCount { get; }
        void Show(System.Drawing.Point screenPosition);
        void Hide();
        void MoveUp();
        void MoveDown();
        void PageUp();
        void PageDown();
        void ApplySearchString(string searchString);
        void SetItems(IEnumerable<AutoCompleteItem> items);
        void ScrollItemsList(int delta);
        void Dispose();
    }

    public interface IExpressionDocumentationControl
    {
        event EventHandler<IntelliElementSelectedEventArgs> ElementSelected;
        void Initialize(IEnumerable<FunctionInfo> functions, ILookup<string, ItemInfoBase> items);
        void SetSelectedItem(ItemInfoBase item);
    }

    public interface IToolTipProvider
    {
        void ShowTooltip(IEnumerable<KeyValuePair<string, string>> toolTipTexts, System.Drawing.Point position);
        void HideTooltip();
    }

    public interface IIntelliSenseRichEdit
    {
        int CaretPosition { get; set; }
        Document Document { get; }
        float DpiX { get; }
        float DpiY { get; }
        bool Focused { get; }
        DocumentModelAccessor Model { get; }
        string Text { get; set; }
        void BeginUpdate();
        void EndUpdate();
        RichEditBrushBase CreateBrush(System.Drawing.Color color);
        bool Focus();
        System.Drawing.Rectangle GetBoundsFromPosition(DocumentPosition caretPosition);
        System.Drawing.Rectangle GetLayoutLogicalBoundsFromPosition(DocumentPosition position);
        DocumentPosition GetPositionFromPoint(System.Drawing.PointF clientPoint);
        System.Drawing.Point PointToScreen(System.Drawing.Point clientPoint);
        void Invalidate();
    }

    public class SimpleInnerRichEditControl : InnerRichEditControl
    {
        public SimpleInnerRichEditControl(object owner, float dpiX, float dpiY) : base(owner, dpiX, dpiY) { }
    }

    public class ExpressionInnerRichEditControl : InnerRichEditControl
    {
        public ExpressionInnerRichEditControl(object owner, float dpiX, float dpiY) : base(owner, dpiX, dpiY) { }
    }

    /// <summary>Builds the documentation lists: functions go under "Functions", split by their FunctionCategory.</summary>
    public static class DocumentationControlHelper
    {
        public const string FunctionsCategory = "Functions";

        public static ILookup<string, ItemInfoBase> BuildItems(IEnumerable<FunctionInfo> functions, ILookup<string, ItemInfoBase> items)
        {
            return functions.Select(f => new KeyValuePair<string, ItemInfoBase>(FunctionsCategory, f))
                .Concat(items.SelectMany(g => g.Select(i => new KeyValuePair<string, ItemInfoBase>(g.Key, i))))
                .ToLookup(p => p.Key, p => p.Value);
        }

        public static IEnumerable<CategoryNode> BuildRootNodes(IEnumerable<FunctionInfo> functions, ILookup<string, ItemInfoBase> items)
        {
            int id = 0;
            var nodes = new List<CategoryNode>();
            var functionsNode = new CategoryNode { ID = id++, Category = FunctionsCategory, DisplayName = FunctionsCategory };
            nodes.Add(functionsNode);
            foreach (var category in functions.Select(f => f.FunctionCategory).Distinct())
                nodes.Add(new CategoryNode { ID = id++, ParentID = functionsNode.ID, ParentCategory = FunctionsCategory, Category = category, DisplayName = category });
            foreach (var group in items.Where(g => g.Key != FunctionsCategory))
                nodes.Add(new CategoryNode { ID = id++, Category = group.Key, DisplayName = group.Key });
            return nodes;
        }
    }

    public class ExpressionValidatedEventArgs : EventArgs
    {
        public ExpressionValidatedEventArgs(List<ExpressionEditorController.ErrorInfo> errors) { Errors = errors; }
        public List<ExpressionEditorController.ErrorInfo> Errors { get; }
    }

    /// <summary>
    /// Joins the rich edit, the autocomplete list, the documentation and the tool tips. The
    /// stand-in checks brackets and quotes and completes the word before the caret.
    /// </summary>
    public class ExpressionEditorController : ISyntaxHighlightService
    {
        public class ErrorInfo
        {
            public int Line { get; set; }
            public int Position { get; set; }
            public string Description { get; set; }
            public override string ToString() => string.Format("({0}, {1}): {2}", Line, Position, Description);
        }

        readonly IIntelliSenseRichEdit richEdit;
        readonly IAutoCompleteWindow autoComplete;
        readonly IExpressionDocumentationControl documentationControl;
        readonly IToolTipProvider toolTipProvider;
        readonly ExpressionEditorContext context;
        List<ErrorInfo> errors = new List<ErrorInfo>();

        public ExpressionEditorController(IIntelliSenseRichEdit richEdit, IAutoCompleteWindow autoComplete, IExpressionDocumentationControl documentationControl, IToolTipProvider toolTipProvider, ExpressionEditorContext context)
        {
            this.richEdit = richEdit;
            this.autoComplete = autoComplete;
            this.documentationControl = documentationControl;
            this.toolTipProvider = toolTipProvider;
            this.context = context;
            documentationControl?.Initialize(context.Functions, context.Operators.Cast<ItemInfoBase>().Concat(context.Constants).Concat(context.Columns).ToLookup(i => i.Category));
        }

        public event EventHandler<ExpressionValidatedEventArgs> ExpressionValidated;

        public IEnumerable<ErrorInfo> Errors => errors;

        public string Expression
        {
            get { return richEdit.Text; }
            set
            {
                richEdit.Text = value;
                Validate();
            }
        }

        IEnumerable<AutoCompleteItem> AllItems()
        {
            return context.Functions.Select(f => new AutoCompleteItem { Value = f.DisplayName, Description = f.Description, ItemKind = AutoCompleteItemKind.Function })
                .Concat(context.Operators.Select(o => new AutoCompleteItem { Value = o.Name, Description = o.Description, ItemKind = AutoCompleteItemKind.Operator }))
                .Concat(context.Constants.Select(c => new AutoCompleteItem { Value = c.Name, Description = c.Description, ItemKind = AutoCompleteItemKind.Constant }))
                .Concat(context.Columns.Select(c => new AutoCompleteItem { Value = "[" + c.Name + "]", Description = c.Description, ItemKind = AutoCompleteItemKind.Column }));
        }

        /// <summary>The letters, digits and '[' right before the caret.</summary>
        string WordBeforeCaret(out int start)
        {
            string text = richEdit.Text ?? string.Empty;
            int caret = Math.Min(richEdit.CaretPosition, text.Length);
            start = caret;
            while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '['))
                start--;
            return text.Substring(start, caret - start);
        }

        void Validate()
        {
            var found = new List<ErrorInfo>();
            var open = new Stack<(char, int, int)>();
            string text = richEdit.Text ?? string.Empty;
            int line = 1, position = 0;
            bool inString = false;
            foreach (char c in text)
            {
                position++;
                if (c == '\n') { line++; position = 0; continue; }
                if (c == '\'') { inString = !inString; continue; }
                if (inString) continue;
                if (c == '(' || c == '[') open.Push((c, line, position));
                else if (c == ')' || c == ']')
                {
                    if (open.Count == 0 || open.Pop().Item1 != (c == ')' ? '(' : '['))
                        found.Add(new ErrorInfo { Line = line, Position = position, Description = "Unexpected '" + c + "'." });
                }
            }
            if (inString)
                found.Add(new ErrorInfo { Line = line, Position = position, Description = "Unclosed string." });
            foreach (var (c, l, p) in open)
                found.Add(new ErrorInfo { Line = l, Position = p, Description = "Unclosed '" + c + "'." });
            errors = found;
            ExpressionValidated?.Invoke(this, new ExpressionValidatedEventArgs(found));
        }

        public void ApplySearch()
        {
            Validate();
            if (autoComplete.IsShowing)
                autoComplete.ApplySearchString(WordBeforeCaret(out _).TrimStart('['));
        }

        public void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            var key = e.KeyData & System.Windows.Forms.Keys.KeyCode;
            if (e.Control && key == System.Windows.Forms.Keys.Space)
            {
                autoComplete.SetItems(AllItems());
                autoComplete.ApplySearchString(WordBeforeCaret(out _).TrimStart('['));
                var bounds = richEdit.GetBoundsFromPosition(richEdit.Document.CaretPosition);
                autoComplete.Show(new System.Drawing.Point(bounds.Left, bounds.Bottom));
                e.Handled = true;
            }
            else if (autoComplete.IsShowing)
            {
                switch (key)
                {
                    case System.Windows.Forms.Keys.Escape: autoComplete.Hide(); e.Handled = true; break;
                    case System.Windows.Forms.Keys.Up: autoComplete.MoveUp(); e.Handled = true; break;
                    case System.Windows.Forms.Keys.Down: autoComplete.MoveDown(); e.Handled = true; break;
                    case System.Windows.Forms.Keys.PageUp: autoComplete.PageUp(); e.Handled = true; break;
                    case System.Windows.Forms.Keys.PageDown: autoComplete.PageDown(); e.Handled = true; break;
                    case System.Windows.Forms.Keys.Tab: OnIntelliSenseListDoubleClick(); e.Handled = true; break;
                }
            }
        }

        public void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
        {
            // A character that cannot be part of a name ends the completion.
            if (autoComplete.IsShowing && !char.IsLetterOrDigit(e.KeyChar) && e.KeyChar != '[')
                autoComplete.Hide();
        }

        public void OnMouseDown()
        {
            if (autoComplete.IsShowing && !autoComplete.IsFocused)
                autoComplete.Hide();
            toolTipProvider?.HideTooltip();
        }

        public void OnLostFocus()
        {
            if (!autoComplete.IsFocused)
                autoComplete.Hide();
        }

        public void OnSelectionChanged()
        {
            toolTipProvider?.HideTooltip();
        }

        public void OnIntelliSenseListDoubleClick()
        {
            string item = autoComplete.SelectedItem;
            if (!string.IsNullOrEmpty(item))
                ReplaceTextUnderCaret(item, false);
            autoComplete.Hide();
        }

        /// <summary>Replaces the word before the caret with text; the caret goes after it.</summary>
        public void ReplaceTextUnderCaret(string text, bool selectInDocumentation)
        {
            string word = WordBeforeCaret(out int start);
            string current = richEdit.Text ?? string.Empty;
            richEdit.Text = current.Substring(0, start) + text + current.Substring(start + word.Length);
            richEdit.CaretPosition = start + text.Length;
            Validate();
        }

        public bool OnGetActiveObjectInfo(System.Drawing.Point point, out object rule, out IEnumerable<KeyValuePair<string, string>> toolTipTexts)
        {
            var position = richEdit.GetPositionFromPoint(point).ToInt();
            var error = errors.FirstOrDefault(e => OffsetOf(e.Line, e.Position) - 1 == position);
            rule = error;
            toolTipTexts = error == null ? null : new[] { new KeyValuePair<string, string>("Error", error.Description) };
            return error != null;
        }

        int OffsetOf(int line, int position)
        {
            string text = richEdit.Text ?? string.Empty;
            int offset = 0;
            for (int l = 1; l < line && offset < text.Length; offset++)
                if (text[offset] == '\n') l++;
            return offset + position;
        }

        public void SetPosition(int line, int position)
        {
            richEdit.CaretPosition = Math.Max(0, OffsetOf(line, position) - 1);
            richEdit.Focus();
        }

        /// <summary>The stand-in has no page renderer, so it paints nothing over the page.</summary>
        public void BeforePagePaint(DevExpress.XtraRichEdit.API.Layout.Canvas canvas)
        {
        }

        /// <summary>
        /// Both calls only rerun validation and color nothing, even though the context has a color
        /// provider; in XtraRichEdit this service is the hook that applies syntax highlighting to
        /// the document.
        /// </summary>
        void ISyntaxHighlightService.Execute() => Validate();

        void ISyntaxHighlightService.ForceExecute() => Validate();
    }

    /// <summary>Hands commands to the rich edit's own factory, except a new paragraph: expressions are one text.</summary>
    public class ExpressionRichEditCommandFactoryService : IRichEditCommandFactoryService
    {
        readonly IIntelliSenseRichEdit richEdit;
        readonly IRichEditCommandFactoryService inner;
        readonly ExpressionEditorController controller;

        public ExpressionRichEditCommandFactoryService(IIntelliSenseRichEdit richEdit, IRichEditCommandFactoryService inner, ExpressionEditorController controller)
        {
            this.richEdit = richEdit;
            this.inner = inner;
            this.controller = controller;
        }

        public ICommand CreateCommand(DevExpress.XtraRichEdit.Commands.RichEditCommandId id)
        {
            if (id == DevExpress.XtraRichEdit.Commands.RichEditCommandId.InsertParagraph)
                return null;
            return inner?.CreateCommand(id);
        }
    }
}
