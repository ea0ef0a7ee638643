/*
 * UserControl whose layout is defined wholly in its markup.
 */
using System.Windows;
using System.Windows.Controls;
using DorneBex.Wpf;

namespace Galsanex.Wpf.Views;

public partial class RatingTraitDataView : UserControl
{
    public RatingTraitDataView()
    {
        // Builds the markup-defined content.
        InitializeComponent();
    }

}
