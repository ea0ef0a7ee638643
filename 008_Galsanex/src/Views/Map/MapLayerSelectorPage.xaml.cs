/*
 * Code-behind for a sheet page that only builds its XAML-defined layout and holds no logic of its
 * own.
 */
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using Galsanex.ViewModel.Map;
using Galsanex.Views.Pages;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Map;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MapLayerSelectorPage : SheetPage
{
    public MapLayerSelectorPage()
    {
        InitializeComponent();
    }
 }
