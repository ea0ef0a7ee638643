using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Georeferencing;

/// <summary>
/// Display-only GPS info card.
/// </summary>
public partial class GpsCard : UserControl
{
    /// <summary>
    /// Has no code-behind logic; everything shown comes from the XAML and its data context.
    /// </summary>
    public GpsCard()
    {
        InitializeComponent();
    }
}
