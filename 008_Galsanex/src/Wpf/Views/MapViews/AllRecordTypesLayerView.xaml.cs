namespace Galsanex.Wpf.Views.MapViews;
/// <summary>
/// Interaction logic for AllRecordTypesLayerView.xaml
/// </summary>
public partial class AllRecordTypesLayerView
{
    /// <summary>
    /// Markup and code-behind come from the XAML file, so InitializeComponent must stay the first
    /// call.
    /// </summary>
    public AllRecordTypesLayerView ()
    {
        InitializeComponent();
    }
}
