namespace DevExpress.Xpf.ExpressionEditor.Themes
{
    /// <summary>
    /// Template resource keys of the documentation control, used through DocumentationControlTemplateKeysExtension.
    /// </summary>
    public enum DocumentationControlTemplateKeys
    {
        DescriptionBlockTemplate
    }
}
