/*
 * Markup extension that resolves theme resources keyed by DocumentationControlThemeKeys values.
 */
using DevExpress.Xpf.ExpressionEditor.Native;
using DevExpress.Xpf.Utils.Themes;
namespace DevExpress.Xpf.ExpressionEditor.Themes {
	public class DocumentationControlThemeKeyExtension : ThemeKeyExtensionBase<DocumentationControlThemeKeys> {
	}
}
