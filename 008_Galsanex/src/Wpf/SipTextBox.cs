using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;

namespace Galsanex.Wpf;

public class SipTextBox : TextBox
{
    /// <summary>
    /// When true, the text box avoids the automation peer that triggers the touch keyboard
    /// automatically.
    /// </summary>
    public bool DisableAutomatedSip
    {
        get => (bool)GetValue(DisableAutomatedSipProperty);
        set => SetValue(DisableAutomatedSipProperty, value);
    }

    public static readonly DependencyProperty DisableAutomatedSipProperty =
        DependencyProperty.Register(nameof(DisableAutomatedSip), typeof(bool), typeof(SipTextBox), new PropertyMetadata(false));
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        App.Logger.LogDebug($"Creating automation peer on {this} {DataContext}");
        // This disables the touch keyboard from popping up (although still works with ctrl + alt + K / physical keyboard).
        // It seemed like it might be on OnPreviewMouseDown, but that doesn't fire when I tap, only if I tap once for a little and let go.
        // After adding this, it works without that OnPreviewMouseDown firing as well but we can just to the whole auto sip virtual keyboard thing here.
        return DisableAutomatedSip ? new FrameworkElementAutomationPeer(this) : base.OnCreateAutomationPeer();
    }
}
