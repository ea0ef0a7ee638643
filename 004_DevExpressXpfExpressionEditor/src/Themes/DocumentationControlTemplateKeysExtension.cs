/*
 * Markup extension that resolves theme resources keyed by DocumentationControlTemplateKeys values.
 */
using DevExpress.Xpf.Utils.Themes;
namespace DevExpress.Xpf.ExpressionEditor.Themes {
	public class DocumentationControlTemplateKeysExtension : ThemeKeyExtensionBase<DocumentationControlTemplateKeys> {
	}
}
