/*
 * Popup content whose close button runs a callback that its creator passes in, so the creator
 * decides how the popup closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Interaction logic for ReferenceRecordDetails.xaml
/// </summary>
public partial class ReferenceRecordDetails : UserControl
{
    private Action _closePopUpAction;
    public ReferenceRecordDetails(Action closePopUpAction)
    {
        InitializeComponent();
        _closePopUpAction = closePopUpAction;
    }

    private void CloseButtonClick(object sender, RoutedEventArgs e)
    {
        _closePopUpAction();
    }
}
