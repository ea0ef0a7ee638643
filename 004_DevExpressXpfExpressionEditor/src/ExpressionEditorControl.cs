/*
 * Hosts a rich-text expression editor whose template supplies the editing surface and an errors
 * list, with an expression controller driving highlighting, autocomplete, tooltips and validation.
 * The rich edit's events arrive through the command properties and are forwarded to the
 * controller, which exists only once OnContextChanged has run with the template applied. The
 * controller's validation results are copied into the read-only Errors list, and an empty list
 * lets SaveCommand or a true dialog result write the text back to EditValue. Order matters:
 * OnApplyTemplate finds the parts and hooks window closing, then Loaded builds the controller and
 * pushes EditValue into it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using DevExpress.Data;
using DevExpress.Data.Controls.ExpressionEditor;
using DevExpress.Data.ExpressionEditor;
using DevExpress.DataAccess.Native.ExpressionEditor;
using DevExpress.Mvvm;
using DevExpress.Mvvm.Native;
using DevExpress.Mvvm.UI;
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Mvvm.UI.Native;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.ExpressionEditor;
using DevExpress.Xpf.Editors.ExpressionEditor.Native;
using DevExpress.Xpf.Editors.Helpers;
using DevExpress.Xpf.ExpressionEditor.Native;
using DevExpress.Xpf.RichEdit;
using DevExpress.Xpf.RichEdit.Localization;
using POINT = System.Drawing.Point;

namespace DevExpress.Xpf.ExpressionEditor {
	[TemplatePart(Name = PART_IntelliSenseRichEdit, Type = typeof(IntelliSenseRichEdit))]
	public class ExpressionEditorControl : Control, IAutoCompleteExpressionEditor, ISupportExpressionString {
        #region static

        private const string PART_IntelliSenseRichEdit = nameof(PART_IntelliSenseRichEdit);

        public static readonly DependencyProperty ErrorsProperty;

        private static readonly DependencyPropertyKey ErrorsPropertyKey;

        public static readonly DependencyProperty ContextProperty;

        public static readonly DependencyProperty EditValueProperty;
        
        public static readonly DependencyProperty DocumentationControlTemplateProperty;

        public static readonly DependencyProperty EditorProperty;

        private static readonly DependencyPropertyKey EditorPropertyKey;

        private static readonly Action<ExpressionEditorControl, Action<IMessageBoxService>> MessageBoxServiceAccessor;

        public static readonly DependencyProperty MessageBoxServiceTemplateProperty;

        /// <summary>
        /// Registers EditValue as two-way by default and Context with a change callback. Editor is
        /// an inherited read-only attached property, and Errors is read-only. Also registers the
        /// message box service template together with its accessor, and overrides the default style
        /// key.
        /// </summary>
        static ExpressionEditorControl() {
            ServiceTemplatePropertyRegistrator.RegisterServiceTemplateProperty<ExpressionEditorControl, IMessageBoxService>(
                DependencyPropertyRegistrator<ExpressionEditorControl>.New()
                                .Register(d => d.EditValue, out EditValueProperty, null, d => d.OnEditValueChanged(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
                                .Register(d => d.Context, out ContextProperty, default(ExpressionEditorContext), d => d.OnContextChanged())
                                .Register(d => d.DocumentationControlTemplate, out DocumentationControlTemplateProperty, null)
                                .RegisterAttachedReadOnly((DependencyObject d) => GetEditor(d), out EditorPropertyKey, out EditorProperty, default(ExpressionEditorControl), FrameworkPropertyMetadataOptions.Inherits)
                                .RegisterReadOnly(d => d.Errors, out ErrorsPropertyKey, out ErrorsProperty, null),
                                d => d.MessageBoxServiceTemplate, out MessageBoxServiceTemplateProperty, out MessageBoxServiceAccessor)
                .OverrideDefaultStyleKey();
        }
        #endregion

        private readonly AutoCompleteListViewModel autoCompleteListViewModel;
		private readonly ICommand saveCommand;
		private readonly ICommand onContentChangedCommand;
		private readonly ICommand onPreviewKeyDownCommand;
		private readonly ICommand onPreviewTextInputCommand;
		private readonly ICommand onMouseDownCommand;
		private readonly ICommand onLostFocusCommand;
		private readonly ICommand onSelectionChangedCommand;
		private readonly ICommand onPopupMenuShowingCommand;
		private readonly ICommand onBeforePagePaintCommand;
		private readonly ICommand onMouseMoveCommand;
		private readonly ICommand onErrorsPreviewMouseLeftButtonDown;
		protected DocumentationControl documentationControl;
		private ExpressionEditorController controller;
		/// <summary>
		/// Set when no actual window exists at template time; in that mode each error-free
		/// validation caches the text in intermediateEditValue, which GetExpressionString then
		/// prefers.
		/// </summary>
		private bool useIntremediateEditValue;
		private string intermediateEditValue;
		internal IntelliSenseRichEdit richEdit;
		private ListBoxEdit errors;

		public ExpressionEditorControl() {
			// Setting the inherited Editor value on the root makes it flow down to every template
			// child.
			SetEditor(this, this);
			// Starting with an empty list makes CanSaveExpression true before the first
			// validation.
			SetValue(ErrorsPropertyKey, new List<ExpressionEditorController.ErrorInfo>());
			autoCompleteListViewModel = AutoCompleteListViewModel.Create();
			((IAutoCompleteWindow)autoCompleteListViewModel).GotFocus += (s, ea) => ((IIntelliSenseRichEdit)richEdit).Focus();
			Loaded += OnExpressionEditorControlLoaded;
			// SetCurrentValue keeps any binding on EditValue intact; the command can run only
			// while CanSaveExpression reports no errors.
			saveCommand = DelegateCommandFactory.Create(
				() => SetCurrentValue(EditValueProperty, richEdit.Text),
				CanSaveExpression);
			// Every content change reruns the controller's search; the null check covers the time
			// before OnContextChanged has built a controller.
			onContentChangedCommand = DelegateCommandFactory.Create(() => {
				if (controller != null)
					MayBe.Do(controller, x => x.ApplySearch());
			});
			onPreviewKeyDownCommand = DelegateCommandFactory.Create<KeyEventArgs>(OnPreviewRichEditKeyDown);
			onPreviewTextInputCommand = DelegateCommandFactory.Create<TextCompositionEventArgs>(OnPreviewRichEditTextInput);
			onMouseDownCommand = DelegateCommandFactory.Create(() => {
				if (controller != null) controller.OnMouseDown();
			});
			onLostFocusCommand = DelegateCommandFactory.Create(() => {
				if (controller != null) controller.OnLostFocus();
			});
			// The rich edit is refreshed on every selection change, even when no controller exists
			// yet.
			onSelectionChangedCommand = DelegateCommandFactory.Create(() => {
				if (controller != null) controller.OnSelectionChanged();
				richEdit.Refresh();
			});
			// Empties the rich edit's popup menu each time it is about to show.
			onPopupMenuShowingCommand = DelegateCommandFactory.Create<PopupMenuShowingEventArgs>(x => x.Menu.Items.Clear());
			// Passes the paint canvas to the controller before each page paints.
			onBeforePagePaintCommand = DelegateCommandFactory.Create<DevExpress.XtraRichEdit.BeforePagePaintEventArgs>(x => {
				if (controller != null)
					MayBe.Do(controller, y => y.BeforePagePaint(x.Canvas));
			});
			onMouseMoveCommand = DelegateCommandFactory.Create<MouseEventArgs>(OnRichEditMouseMove);
			onErrorsPreviewMouseLeftButtonDown = DelegateCommandFactory.Create<MouseButtonEventArgs>(OnErrorsMouseLeftButtonDown);
		}

        #region deps
        public ICommand SaveCommand { get { return saveCommand; } }
		public ICommand OnContentChangedCommand { get { return onContentChangedCommand; } }
		public ICommand OnPreviewKeyDownCommand { get { return onPreviewKeyDownCommand; } }
		public ICommand OnPreviewTextInputCommand { get { return onPreviewTextInputCommand; } }
		public ICommand OnMouseDownCommand { get { return onMouseDownCommand; } }
		public ICommand OnLostFocusCommand { get { return onLostFocusCommand; } }
		public ICommand OnSelectionChangedCommand { get { return onSelectionChangedCommand; } }
		public ICommand OnPopupMenuShowingCommand { get { return onPopupMenuShowingCommand; } }
		public ICommand OnBeforePagePaintCommand { get { return onBeforePagePaintCommand; } }
		public ICommand OnMouseMoveCommand { get { return onMouseMoveCommand; } }
		public ICommand OnErrorsPreviewMouseLeftButtonDown { get { return onErrorsPreviewMouseLeftButtonDown; } }
        #endregion

        #region static
        /// <summary>
        /// Returns the inherited value, which is null for elements outside an
        /// ExpressionEditorControl's tree.
        /// </summary>
        public static ExpressionEditorControl GetEditor(DependencyObject d) {
			return (ExpressionEditorControl)d.GetValue(EditorProperty);
		}
		private static void SetEditor(DependencyObject d, ExpressionEditorControl value) {
			d.SetValue(EditorPropertyKey, value);
		}
        #endregion

        public AutoCompleteListViewModel AutoCompleteListViewModel { get { return autoCompleteListViewModel; } }
		/// <summary>
		/// Each validation replaces the whole list instead of changing it, so the new reference
		/// raises a property change.
		/// </summary>
		public IEnumerable<ExpressionEditorController.ErrorInfo> Errors {
			get { 
				return (IEnumerable<ExpressionEditorController.ErrorInfo>)GetValue(ErrorsProperty);
			}
			private set { SetValue(ErrorsPropertyKey, value); }
		}

        public string EditValue {
			get { return (string)GetValue(EditValueProperty); }
			set { SetValue(EditValueProperty, value); }
		}

		public ExpressionEditorContext Context {
			get { return (ExpressionEditorContext)GetValue(ContextProperty); }
			set { SetValue(ContextProperty, value); }
		}

		public DataTemplate DocumentationControlTemplate {
			get { return (DataTemplate)GetValue(DocumentationControlTemplateProperty); }
			set { SetValue(DocumentationControlTemplateProperty, value); }
		}

		/// <summary>
		/// Runs the action through the accessor produced when MessageBoxServiceTemplate was
		/// registered.
		/// </summary>
		protected void DoWithMessageBoxService(Action<IMessageBoxService> action) {
			MessageBoxServiceAccessor(this, action);
		}

		public DataTemplate MessageBoxServiceTemplate {
			get { return (DataTemplate)GetValue(MessageBoxServiceTemplateProperty); }
			set { SetValue(MessageBoxServiceTemplateProperty, value); }
		}

        /// <summary>
        /// Call this before the controller is built: OnContextChanged hands the stored field to the
        /// controller. A null argument is stored but not subscribed.
        /// </summary>
        public virtual void AttachDocumentationControl(DocumentationControl documentationControl) {
			this.documentationControl = documentationControl;
			MayBe.Do((IExpressionDocumentationControl)documentationControl, x => x.ElementSelected += OnDocumentationControlElementSelected);
		}

		#region controller

		/// <summary>
		/// A null or empty error list both count as valid.
		/// </summary>
		protected virtual bool CanSaveExpression() {
			return Errors == null || !Errors.Any();
		}

		/// <summary>
		/// Null values are ignored; before a controller exists, Loaded calls this again so the
		/// current value still reaches it.
		/// </summary>
		private void OnEditValueChanged() {
			if (EditValue != null && controller != null)
				controller.Expression = EditValue;
		}

		private void OnPreviewRichEditKeyDown(KeyEventArgs e) {
			// Enter while the autocomplete list is open only closes the list and is consumed, so
			// the controller never sees it.
			if(e.Key == Key.Enter && ((IAutoCompleteWindow)autoCompleteListViewModel).IsShowing) {
				((IAutoCompleteWindow)autoCompleteListViewModel).Hide();
				e.Handled = true;
				return;
			}
			// VirtualKeyFromKey yields the Win32 virtual-key code, which the WinForms Keys values
			// share. Only Ctrl is folded in: Ctrl+Space becomes Keys.Space | Keys.Control, and
			// Shift or Alt are not added.
			var key = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(e.Key);
			bool isCtrl = (ModifierKeysHelper.GetKeyboardModifiers() & ModifierKeys.Control) == ModifierKeys.Control;
			if(isCtrl)
				key |= System.Windows.Forms.Keys.Control;
			var eventArgs = new System.Windows.Forms.KeyEventArgs(key);
			if(controller != null)
				controller.OnKeyDown(eventArgs);
			// The controller decides whether the WPF event stops here.
			e.Handled = eventArgs.Handled;
		}
		private void OnRichEditMouseWheel(MouseWheelEventArgs e) {
		}

		private void OnPreviewRichEditTextInput(TextCompositionEventArgs e) {
			if (string.IsNullOrEmpty(e.Text)) return;
			// Text of more than one character, such as an input-method commit or a surrogate
			// pair, reaches the controller one character at a time.
			foreach (char c in e.Text) {
				var eventArgs = new System.Windows.Forms.KeyPressEventArgs(c);
				if (controller != null)
					controller.OnKeyPress(eventArgs);
				// The OR means one handled character marks the whole input as handled.
				e.Handled |= eventArgs.Handled;
			}
		}

		/// <summary>
		/// BeginInvoke queues the work until after the current event handling returns, then
		/// refocuses the rich edit and replaces the text under the caret with the chosen element.
		/// </summary>
		protected void OnDocumentationControlElementSelected(object sender, IntelliElementSelectedEventArgs e) {
			Dispatcher.BeginInvoke(new Action(() => {
				((IIntelliSenseRichEdit)richEdit).Focus();
				if (controller != null)
					controller.ReplaceTextUnderCaret(e.Element, true);
			}));
		}

		private void OnContextChanged() {
			// A null context is replaced with one built by the helper.
			if (Context == null)
				Context = ExpressionEditorContextHelper.GetContext(false, true, false);
			// Gives the colour provider a back-reference to this editor.
			if (Context.ColorProvider is ExpressionEditorColorProvider) {
				(Context.ColorProvider as ExpressionEditorColorProvider).ActualExpressionEditor = this;
			}
			// Returns early until OnApplyTemplate has found the rich edit; each later call builds
			// a new controller.
			if (richEdit == null || autoCompleteListViewModel == null) return;
			controller = CreateExpressionEditorController(
				richEdit: richEdit,
				autoComplete: autoCompleteListViewModel,
				documentationControl: documentationControl,
				toolTipProvider: new ExpressionEditorToolTipProvider(richEdit),
				context: Context);
			// After each validation the controller's errors are copied into a fresh list for
			// Errors. The IntelliSense click handler that follows is removed before it is added,
			// so repeated calls keep a single subscription.
			controller.ExpressionValidated += (s, e) => {
				SetValue(ErrorsPropertyKey, new List<ExpressionEditorController.ErrorInfo>(controller.Errors));
				if(useIntremediateEditValue && (e.Errors == null || e.Errors.Count == 0))
					intermediateEditValue = richEdit.Text;
			};
			((IAutoCompleteWindow)autoCompleteListViewModel).IntelliSenseListClick -= OnIntelliSenseListClick;
			((IAutoCompleteWindow)autoCompleteListViewModel).IntelliSenseListClick += OnIntelliSenseListClick;
			// Any existing highlight service is removed first, so the controller is the one
			// registered.
			if (richEdit.GetService<DevExpress.XtraRichEdit.Services.ISyntaxHighlightService>() != null)
				richEdit.RemoveService(typeof(DevExpress.XtraRichEdit.Services.ISyntaxHighlightService));
			richEdit.AddService(typeof(DevExpress.XtraRichEdit.Services.ISyntaxHighlightService), controller);
			// The existing command factory is read and wrapped before it is removed, so this line
			// must come before the removal below.
			var commandFactory = 	new ExpressionRichEditCommandFactoryService(richEdit, richEdit.GetService<DevExpress.XtraRichEdit.Services.IRichEditCommandFactoryService>(), controller);
			richEdit.RemoveService(typeof(DevExpress.XtraRichEdit.Services.IRichEditCommandFactoryService));
			richEdit.AddService(
				typeof(DevExpress.XtraRichEdit.Services.IRichEditCommandFactoryService),
				commandFactory);
		}

		/// <summary>
		/// A click raised by the autocomplete list is treated as the controller's list
		/// double-click; the subscription is made only after a controller exists.
		/// </summary>
		private void OnIntelliSenseListClick(object sender, EventArgs e) {
			controller.OnIntelliSenseListDoubleClick();
		}

		/// <summary>
		/// The default ignores the autoComplete, toolTipProvider and context arguments. It uses the
		/// instance's autocomplete model, a fresh tooltip provider and the Context property;
		/// subclasses override it to supply another controller.
		/// </summary>
		protected virtual ExpressionEditorController CreateExpressionEditorController(IntelliSenseRichEdit richEdit, IAutoCompleteWindow autoComplete, IExpressionDocumentationControl documentationControl, IToolTipProvider toolTipProvider, ExpressionEditorContext context) {
			return new ExpressionEditorController(
				richEdit,
				autoCompleteListViewModel,
				documentationControl,
				new ExpressionEditorToolTipProvider(richEdit),
				Context);
		}

		private class ExpressionEditorToolTipProvider : IToolTipProvider {
			private readonly ToolTip toolTip;
			private readonly IntelliSenseRichEdit richEdit;
			public ExpressionEditorToolTipProvider(IntelliSenseRichEdit richEdit) {
				// A tooltip placed above the rich edit that closes when the user clicks away.
				toolTip = new ToolTip() {
					PlacementTarget = richEdit,
					Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
					StaysOpen = false,
				};
				this.richEdit = richEdit;
			}
			#region IToolTipProvider Members

			void IToolTipProvider.HideTooltip() {
				toolTip.IsOpen = false;
			}
			void IToolTipProvider.ShowTooltip(IEnumerable<KeyValuePair<string, string>> toolTipTexts, POINT position) {
				// The tooltip is closed before its content and offsets change, then reopened.
				if (toolTip.IsOpen) toolTip.IsOpen = false;
				// Entries are separated by a blank line.
				toolTip.Content = string.Join(Environment.NewLine + Environment.NewLine, toolTipTexts);
				// Converts the point from Surface coordinates to rich edit coordinates, which then
				// serve as offsets from the placement target.
				var pos = richEdit.Surface.TranslatePoint(new Point((double)position.X, (double)position.Y), richEdit);
				toolTip.HorizontalOffset = pos.X;
				toolTip.VerticalOffset = pos.Y;
				toolTip.IsOpen = true;
			}

			#endregion
		}

        #endregion



		private void OnExpressionEditorControlLoaded(object sender, RoutedEventArgs e) {
			// The template has been applied by now, so this builds the controller.
			OnContextChanged();
			if (richEdit != null)
				richEdit.FocusKeyCodeTextBox();
			// Runs after the controller exists so the current EditValue reaches it.
			OnEditValueChanged();
		}

		/// <summary>
		/// Only the two angle-bracket entities are handled. With toHTML false, "a &amp;lt; b"
		/// becomes "a &lt; b"; with toHTML true, "a &lt; b" becomes "a &amp;lt; b". Null input
		/// gives null.
		/// </summary>
		internal static string PrepareTooltipText(string toolTipText, bool toHTML) {
			if(toolTipText == null)
				return null;
			if(!toHTML)
				return toolTipText.Replace("&lt;", "<").Replace("&gt;", ">");
			return toolTipText.Replace("<", "&lt;").Replace(">", "&gt;");
		}
		private void OnRichEditMouseMove(MouseEventArgs e) {
			// Uses whatever ToolTip is set on the rich edit through ToolTipService; without one,
			// mouse moves do nothing.
			var toolTip = ToolTipService.GetToolTip(richEdit) as ToolTip;
			if(toolTip == null) return;
			object rule = null;
			IEnumerable<KeyValuePair<string, string>> toolTipTexts = null;
			var pos = e.GetPosition(richEdit);
			// The mouse position is truncated to whole pixels for the controller's hit test, so
			// (12.7, 5.2) becomes (12, 5).
			if (controller != null && controller.OnGetActiveObjectInfo(new POINT((int)pos.X, (int)pos.Y), out rule, out toolTipTexts)) {
				// Only the values are joined, with a blank line between them, and entities are
				// decoded for plain display.
				toolTip.Content = PrepareTooltipText(string.Join(Environment.NewLine + Environment.NewLine, toolTipTexts.Select(x => x.Value)), false);
				toolTip.Visibility = Visibility.Visible;
				toolTip.IsOpen = true;
			}
			else {
				toolTip.Visibility = Visibility.Collapsed;
				toolTip.IsOpen = false;
			}
		}

		private void OnErrorsMouseLeftButtonDown(MouseButtonEventArgs e) {
			// A double-click moves the caret to the selected error's line and position; the event
			// is marked handled even when nothing is selected.
			if (e.ClickCount == 2) {
				var error = errors.With(x => x.SelectedItem as ExpressionEditorController.ErrorInfo);
				if (error != null && controller != null)
					controller.SetPosition(error.Line, error.Position);
				e.Handled = true;
			}
		}

		private void InitializeClosingEvent(CurrentWindowService currentWindowService) {
			// The handler is declared before it is assigned so the lambda can capture itself and
			// unsubscribe.
			System.ComponentModel.CancelEventHandler closing = default(System.ComponentModel.CancelEventHandler);
			closing = (s, e) => {
				var window = Window.GetWindow(this);
				if(window == null)
					return;
				var dialogResult = window.DialogResult;
				// A true result with no errors saves the text and lets the window close; a null or
				// false result closes without saving. A true result with errors shows the error
				// message and cancels the close, keeping the handler for the next attempt.
				if(dialogResult.HasValue && dialogResult.Value && CanSaveExpression()) {
					SetCurrentValue(EditValueProperty, richEdit.Text);
					currentWindowService.ActualWindow.Closing -= closing;
				}
				else if(!dialogResult.HasValue || dialogResult.Value == false) {
					currentWindowService.ActualWindow.Closing -= closing;
				}
				else {
					DoWithMessageBoxService(x => x.ShowMessage(EditorLocalizer.GetString(EditorStringId.EE_EditorNotValid), XpfRichEditLocalizer.GetString(RichEditControlStringId.Error), MessageButton.OK, MessageIcon.Error)); 
					e.Cancel = true;
                }
            };
            // With no window present, closing can't save the text, so the intermediate value is
            // tracked instead.
            useIntremediateEditValue = currentWindowService.ActualWindow == null;
			if(currentWindowService.ActualWindow != null)
				currentWindowService.ActualWindow.Closing += closing;
		}

        #region ISupportExpressionString
        string ISupportExpressionString.GetExpressionString(IDataColumnInfo columnInfo) {
			// The cached intermediate value is used only in intermediate mode, once it has been
			// set and while there are no errors.
			string currentValue = EditValue;
			if(useIntremediateEditValue && intermediateEditValue != null && this.CanSaveExpression())
				currentValue = intermediateEditValue;
			// With column info, the value is converted to field form through
			// UnboundExpressionConvertHelper; otherwise it is returned unchanged.
			if(columnInfo != null)
				return UnboundExpressionConvertHelper.ConvertToFields(columnInfo, currentValue);
				return currentValue;
		}
		void ISupportExpressionString.SetExpressionString(IDataColumnInfo columnInfo, string value) {
			// The value is converted to caption form when column info is given. The text is then
			// also pushed into the rich edit, because setting EditValue reaches it only through a
			// controller.
			this.EditValue = columnInfo != null ? UnboundExpressionConvertHelper.ConvertToCaption(columnInfo, value) : value;
			if (richEdit != null && richEdit.Text != EditValue)
				richEdit.Text = EditValue;
		}
        #endregion

        /// <summary>
        /// Each access wraps the current Context in a new wrapper.
        /// </summary>
        AutoCompleteExpressionEditorContextWrapper IAutoCompleteExpressionEditor.Context { get { return new AutoCompleteExpressionEditorContextWrapper(Context); } }

		public override void OnApplyTemplate() {
			base.OnApplyTemplate();
			// GetTemplateChild yields null for a missing part, which passes through the cast; a
			// part of the wrong type throws.
			richEdit = (IntelliSenseRichEdit)GetTemplateChild(PART_IntelliSenseRichEdit);
			errors = (ListBoxEdit)GetTemplateChild("PART_ErrorsList");
			var currentWindowService = new CurrentWindowService();
			// The window service must be attached as a behavior before InitializeClosingEvent
			// reads its ActualWindow.
			Interaction.GetBehaviors(this).Add(currentWindowService);
			InitializeClosingEvent(currentWindowService);
		}
	}
}
