using Galsanex.Properties;
using Galsanex.Wpf.VectorImages;
using Galsanex.Mutators;
using Galsanex.Services;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using Galsanex.Messages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Hyperlink = System.Windows.Documents.Hyperlink;
using Galsanex.Wpf.Views.FormFields;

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
