using Galsanex.Properties;
using Galsanex.Services;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Hyperlink = System.Windows.Documents.Hyperlink;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// A <see cref="UserControl"/> for <see cref="AutomatedCaptureSettingsViewModel"/>.
    /// </summary>
    public partial class AutomatedCaptureSettingsView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AutomatedCaptureSettingsView" /> class.
        /// </summary>
        public AutomatedCaptureSettingsView()
        {
            // All of this view's layout and behavior live in the XAML. The code-behind only loads
            // it.
            InitializeComponent();
        }
    }
}
