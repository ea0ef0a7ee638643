/*
 * Abstract base view model for a configuration parameter, carrying an optional tag, a visibility
 * flag that starts true, and an optional list of button parts rendered beside the parameter.
 */
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Galsanex.Model.Configuration.Parameters;
using GARRINIX.Devices.Configurations;
using System.Collections.Generic;
using System.Collections.Immutable;
using GalsanexApplicationService=Galsanex.Model.ApplicationService;
using Galsanex.ViewModel;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    public abstract class ConfigurationParameterViewModel : BaseViewModel
    {
        public string? Tag { get; set; }
        public bool IsVisible { get; set; } = true;
        public List<ButtonPartViewModel>? ButtonParts { get; set; }
    }
}
