/*
 * Names three attachment view sizes: Normal, Small and Micro.
 */
namespace Galsanex.Wpf.Views;

public enum AttachmentViewStyle
{
    Normal,
    Small,
    Micro
}
