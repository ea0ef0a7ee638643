namespace DevExpress.Xpf.ExpressionEditor.Native
{
    /// <summary>
    /// Theme resource keys of the documentation control, used through DocumentationControlThemeKeyExtension.
    /// </summary>
    public enum DocumentationControlThemeKeys
    {
        Template
    }
}
