/*
 * Routed event arguments that carry a NumPadKey value along with the routed event and its source.
 */
using System.Windows;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

public class NumPadKeyEventArgs(NumPadKey key, RoutedEvent routedEvent, object source)
    : RoutedEventArgs(routedEvent, source)
{
    public NumPadKey Key { get; } = key;
}
