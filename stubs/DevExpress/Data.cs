// Stand-in for DevExpress.Data: criteria text, column info, and the expression editor's item
// lists (functions, operators, constants, columns) as far as the tree calls them.
using System.Drawing;

namespace DevExpress.Data
{
    public interface IDataColumnInfo
    {
        string Caption { get; }
        string FieldName { get; }
        List<IDataColumnInfo> Columns { get; }
    }

    /// <summary>Swaps [Caption] and [FieldName] references of the column's sibling columns.</summary>
    public static class UnboundExpressionConvertHelper
    {
        public static string ConvertToFields(IDataColumnInfo info, string expression)
        {
            return Convert(info, expression, c => c.Caption, c => c.FieldName);
        }
        public static string ConvertToCaption(IDataColumnInfo info, string expression)
        {
            return Convert(info, expression, c => c.FieldName, c => c.Caption);
        }
        static string Convert(IDataColumnInfo info, string expression, Func<IDataColumnInfo, string> from, Func<IDataColumnInfo, string> to)
        {
            if (string.IsNullOrEmpty(expression) || info.Columns == null)
                return expression;
            foreach (var column in info.Columns)
                expression = expression.Replace("[" + from(column) + "]", "[" + to(column) + "]");
            return expression;
        }
    }
}

namespace DevExpress.Data.Filtering
{
    /// <summary>Criteria text with its positional (?) parameters.</summary>
    public class CriteriaOperator
    {
        public string Text { get; }
        public object[] Parameters { get; }
        CriteriaOperator(string text, object[] parameters)
        {
            Text = text;
            Parameters = parameters;
        }
        /// <summary>
        /// Any non-empty text is accepted and stored unparsed, whereas DevExpress parses the
        /// criteria into an operator tree and throws CriteriaParserException on bad syntax.
        /// </summary>
        public static CriteriaOperator Parse(string criteria, params object[] parameters)
        {
            return string.IsNullOrEmpty(criteria) ? null : new CriteriaOperator(criteria, parameters ?? Array.Empty<object>());
        }
        /// <summary>
        /// Each '?' is filled with the next parameter in single quotes, numbers included, and
        /// quotes inside a value are not doubled, whereas DevExpress writes out the parsed criteria
        /// and quotes only string values, doubling any quote inside them.
        /// </summary>
        public override string ToString()
        {
            int i = 0;
            return System.Text.RegularExpressions.Regex.Replace(Text, @"\?", m => i < Parameters.Length ? "'" + Convert.ToString(Parameters[i++]) + "'" : m.Value);
        }
    }
}

namespace DevExpress.Data.Controls.ExpressionEditor
{
    public class ItemInfoBase
    {
        public ItemInfoBase() { }
        protected ItemInfoBase(string category) { Category = category; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
    }

    public class FunctionInfo : ItemInfoBase
    {
        public FunctionInfo() : base("Functions") { }
        public string FunctionCategory { get; set; }
        public string DisplayName { get; set; }
        public int CaretOffset { get; set; }
    }

    public class OperatorInfo : ItemInfoBase
    {
        public OperatorInfo() : base("Operators") { }
    }

    public class ConstantInfo : ItemInfoBase
    {
        public ConstantInfo() : base("Constants") { }
    }

    public class ColumnInfo : ItemInfoBase
    {
        public ColumnInfo() : base("Fields") { }
        public ColumnInfo(string category) : base(category) { }
    }

    public enum ExpressionElementKind { Default, FunctionName, Error, String, Keyword, Identifier }

    public interface IExpressionEditorColorProvider
    {
        Color GetColorForElement(ExpressionElementKind elementKind);
    }

    public class ExpressionEditorOptionsBehavior
    {
        public bool CapitalizeFunctionNames { get; set; } = true;
    }

    public class ExpressionEditorContext
    {
        public static bool UseRichDocumentation { get; set; }
        public ExpressionEditorOptionsBehavior OptionsBehavior { get; } = new ExpressionEditorOptionsBehavior();
        public List<FunctionInfo> Functions { get; } = new List<FunctionInfo>();
        public List<OperatorInfo> Operators { get; } = new List<OperatorInfo>();
        public List<ConstantInfo> Constants { get; } = new List<ConstantInfo>();
        public List<ColumnInfo> Columns { get; } = new List<ColumnInfo>();
        public IExpressionEditorColorProvider ColorProvider { get; set; }
    }

    public enum AutoCompleteItemKind { None, Function, Operator, Constant, Column }

    public class AutoCompleteItem
    {
        public string Value { get; set; }
        public string Description { get; set; }
        public AutoCompleteItemKind ItemKind { get; set; }
        public override string ToString() => Value;
    }

    /// <summary>A category of the documentation tree; a root has ParentID -1.</summary>
    public class CategoryNode
    {
        public int ID { get; set; }
        public int ParentID { get; set; } = -1;
        public string ParentCategory { get; set; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
    }
}

namespace DevExpress.Data.ExpressionEditor
{
    using DevExpress.Data.Filtering.Helpers;

    public interface IExpressionEditor
    {
        /// <summary>The stand-in's editors share one English string table.</summary>
        string GetResourceString(string stringId) => ExpressionEditorStrings.Get(stringId);
    }

    public interface ISupportExpressionString
    {
        string GetExpressionString(IDataColumnInfo columnInfo);
        void SetExpressionString(IDataColumnInfo columnInfo, string value);
    }

    static class ExpressionEditorStrings
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string> {
            { "Fields Description Prefix", "Field Information" },
            { "Operators.Text", "Operators" },
            { "Constants.Text", "Constants" },
            { "Variables.Text", "Variables" },
            { "Functions.Text", "Functions" },
        };
        public static string Get(string stringId) => strings.TryGetValue(stringId, out var text) ? text : stringId;
    }

    /// <summary>The items of one category of the editor (operators, constants, variables).</summary>
    public class ItemClickHelper
    {
        public enum FunctionCategory { DateTime, Logical, Math, String, Aggregate }

        public class FunctionInfo
        {
            public FunctionCategory Category { get; set; }
            public string Function { get; set; }
            public int CursorOffset { get; set; }
            public string Description { get; set; }
        }

        static readonly (string Name, string Description)[] operators = {
            ("+", "Adds the value of one numeric expression to another."),
            ("-", "Finds the difference between two numbers."),
            ("*", "Multiplies two expressions."),
            ("/", "Divides the first operand by the second."),
            ("%", "Returns the remainder after dividing one number by another."),
            ("==", "Returns true if both operands are equal."),
            ("!=", "Returns true if the operands differ."),
            ("<", "Less than."),
            ("<=", "Less than or equal to."),
            (">", "Greater than."),
            (">=", "Greater than or equal to."),
            ("And", "True if both conditions are true."),
            ("Or", "True if either condition is true."),
            ("Not", "Reverses a condition."),
            ("Like", "Compares a string with a pattern."),
            ("In", "True if the value is in the list."),
            ("Between", "True if the value lies in the range."),
        };
        static readonly (string Name, string Description)[] constants = {
            ("True", "The Boolean True value."),
            ("False", "The Boolean False value."),
            ("?", "A null reference."),
        };

        readonly string category;
        readonly IExpressionEditor editor;
        readonly Dictionary<string, string> items = new Dictionary<string, string>();

        ItemClickHelper(string category, IExpressionEditor editor)
        {
            this.category = category;
            this.editor = editor;
        }

        public static ItemClickHelper Instance(string category, IExpressionEditor editor)
        {
            return new ItemClickHelper(category, editor);
        }

        public void FillItems()
        {
            items.Clear();
            var source = category == editor.GetResourceString("Operators.Text") ? operators
                : category == editor.GetResourceString("Constants.Text") ? constants
                : Array.Empty<(string, string)>();
            foreach (var (name, description) in source)
                items[name] = description;
        }

        public IEnumerable<object> GetItems() => items.Keys;

        public string GetDescription(string item) => items.TryGetValue(item, out var description) ? description : string.Empty;
    }
}

namespace DevExpress.Data.Filtering.Helpers
{
    using DevExpress.Data.ExpressionEditor;
    using static DevExpress.Data.ExpressionEditor.ItemClickHelper;

    public static class FunctionOperatorHelper
    {
        static readonly ItemClickHelper.FunctionInfo[] functions = {
            new() { Category = FunctionCategory.DateTime, Function = "Now()", CursorOffset = 0, Description = "Returns the current date and time." },
            new() { Category = FunctionCategory.DateTime, Function = "Today()", CursorOffset = 0, Description = "Returns the current date." },
            new() { Category = FunctionCategory.DateTime, Function = "AddDays(, )", CursorOffset = 3, Description = "Returns a date that is the given number of days away." },
            new() { Category = FunctionCategory.Logical, Function = "Iif(, , )", CursorOffset = 5, Description = "Returns the second argument if the first is true, else the third." },
            new() { Category = FunctionCategory.Logical, Function = "IsNull()", CursorOffset = 1, Description = "True if the value is null." },
            new() { Category = FunctionCategory.Math, Function = "Abs()", CursorOffset = 1, Description = "Returns the absolute value." },
            new() { Category = FunctionCategory.Math, Function = "Round()", CursorOffset = 1, Description = "Rounds to the nearest integer." },
            new() { Category = FunctionCategory.String, Function = "Len()", CursorOffset = 1, Description = "Returns the length of a string." },
            new() { Category = FunctionCategory.String, Function = "Upper()", CursorOffset = 1, Description = "Converts to upper case." },
            new() { Category = FunctionCategory.String, Function = "Lower()", CursorOffset = 1, Description = "Converts to lower case." },
            new() { Category = FunctionCategory.String, Function = "Contains(, )", CursorOffset = 3, Description = "True if the first string contains the second." },
            new() { Category = FunctionCategory.Aggregate, Function = "Count()", CursorOffset = 1, Description = "Counts the records." },
            new() { Category = FunctionCategory.Aggregate, Function = "Sum()", CursorOffset = 1, Description = "Sums the values." },
        };

        /// <summary>
        /// The editor argument is ignored and the same fixed list of thirteen functions always
        /// comes back, while the DevExpress expression editor offers far more functions.
        /// </summary>
        public static IEnumerable<ItemClickHelper.FunctionInfo> GetAllFunctionInfo(IExpressionEditor editor) => functions;
    }
}
