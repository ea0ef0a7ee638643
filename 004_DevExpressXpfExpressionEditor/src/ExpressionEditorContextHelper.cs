/*
 * Builds an ExpressionEditorContext from the functions, operators, constants and variables that an
 * expression editor exposes. GetContext resolves the editor, creating an ExpressionEditorControl
 * when none is passed. It then fills the static lists through GetFunctions and the category-based
 * GetByCategory helper, and hands them to the data-access context factory unless rich
 * documentation is used. All results live in static fields, so each GetContext call overwrites the
 * editor, the lists and FieldDescriptionPrefix left by the previous call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.DataAccess.ExpressionEditor;
using DevExpress.Data.Controls.ExpressionEditor;
using DevExpress.Data.ExpressionEditor;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Xpf.Editors.ExpressionEditor;
using DevExpress.DataAccess.Native.ExpressionEditor;
using DevExpress.Xpf.ExpressionEditor.Native;
namespace DevExpress.Xpf.ExpressionEditor {
	public static class ExpressionEditorContextHelper {
		const string aggregateCategoryName = "Aggregate";
		static IEnumerable<FunctionInfo> functions;
		static IEnumerable<OperatorInfo> operators;
		static IEnumerable<ConstantInfo> constants;
		static IEnumerable<VariableInfo> variables;
		/// <summary>
		/// ColumnInfo subclass, so variables can be appended to the context's Columns. The
		/// parameterless constructor satisfies GetByCategory's new() constraint and files the
		/// variables under "Variables".
		/// </summary>
		class VariableInfo : ColumnInfo {
			public const string DefaultVariableCategoryName = "Variables";
			public VariableInfo() : base(DefaultVariableCategoryName) { }
			public VariableInfo(string category) : base(category) { }
		}
		static IExpressionEditor expressionEditor;
		public static ExpressionEditorContext GetContext(bool includeAggregateFunctions, bool includeLikeOperator, bool includeVariables = false, IExpressionEditor editor = null) {
			// Rich documentation is chosen only when no editor is passed and the global flag is
			// on. With an explicit editor, the lists built below are always handed to the factory.
			bool useRichDocumentation = editor == null && ExpressionEditorContext.UseRichDocumentation;
			expressionEditor = editor ?? new ExpressionEditorControl();
			functions = GetFunctions(expressionEditor);
			operators = GetOperators(expressionEditor);
			constants = GetConstants(expressionEditor);
			variables = GetVariables(expressionEditor);
			// Set here as a side effect, so the property holds a value only after GetContext has
			// run.
			FieldDescriptionPrefix = expressionEditor.GetResourceString("Fields Description Prefix");
			ExpressionEditorColorProvider clolorizationProvider = new ExpressionEditorColorProvider();
			ExpressionEditorContext context = useRichDocumentation 
				? global::DevExpress.DataAccess.ExpressionEditor.ExpressionEditorContextHelper.CreateContext(includeAggregateFunctions, includeLikeOperator, clolorizationProvider)
				: global::DevExpress.DataAccess.ExpressionEditor.ExpressionEditorContextHelper.CreateContext(includeAggregateFunctions, includeLikeOperator, constants, functions, operators, clolorizationProvider);
			context.OptionsBehavior.CapitalizeFunctionNames = false;
			// Variables are built on every call but added to the columns only on request.
			if(includeVariables) {
				context.Columns.AddRange(variables);
			}
			return context;
		}
		public static string FieldDescriptionPrefix { get; private set; }
		public static ExpressionEditorContext GetContext() {
			return GetContext(true, true);
		}
		static IEnumerable<FunctionInfo> GetFunctions(IExpressionEditor expressionEditor) {
			foreach(ItemClickHelper.FunctionInfo info in FunctionOperatorHelper.GetAllFunctionInfo(expressionEditor)) {
				// Name keeps only the ASCII letters of the display text, so "Log10()" becomes
				// "Log". The iterator is lazy, so the stored sequence queries the helper again
				// each time it is enumerated.
				yield return new FunctionInfo() {
					FunctionCategory = info.Category.ToString(),
					DisplayName = info.Function,
					CaretOffset = info.CursorOffset,
					Description = info.Description,
					Name = System.Text.RegularExpressions.Regex.Replace(info.Function, @"[^a-zA-Z]+", "")
				};
			}
		}
		static IEnumerable<OperatorInfo> GetOperators(IExpressionEditor expressionEditor) {
			return GetByCategory<OperatorInfo>(expressionEditor, expressionEditor.GetResourceString("Operators.Text"));
		}
		static IEnumerable<ConstantInfo> GetConstants(IExpressionEditor expressionEditor) {
			return GetByCategory<ConstantInfo>(expressionEditor, expressionEditor.GetResourceString("Constants.Text"));
		}
		static IEnumerable<VariableInfo> GetVariables(IExpressionEditor expressionEditor) {
			return GetByCategory<VariableInfo>(expressionEditor, expressionEditor.GetResourceString("Variables.Text"));
		}
		static IEnumerable<T> GetByCategory<T>(IExpressionEditor editor, string category) where T : ItemInfoBase, new() {
			// The category is a localized resource string, and FillItems is called before GetItems
			// reads the helper's items.
			ItemClickHelper helper = ItemClickHelper.Instance(category, editor);
			helper.FillItems();
			// Each item is cast to string, so a non-string item throws. ToArray materializes the
			// list once, unlike the lazy GetFunctions.
			return helper.GetItems().Select(i => {
				string name = (string)i;
				return new T() {
					Name = name,
					Description = helper.GetDescription(name)
				};
			}).ToArray();
		}
	}
}
