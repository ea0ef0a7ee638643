/*
 * Checks that a ScreenViewModel property set through SetProperty with validation turned on runs
 * its DataAnnotations Range attribute. The resulting errors appear through HasErrors, GetErrors
 * and ErrorsChanged of INotifyDataErrorInfo.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Xunit;

namespace Galsanex.Tests.Mvvm;

public class ValidationTests
{
    [Fact]
    public void A_validated_SetProperty_reports_its_errors_through_the_screen_s_HasErrors_and_ErrorsChanged()
    {
        using var viewModel = new LatitudeViewModel();
        var changed = new List<string>();
        ((INotifyDataErrorInfo)viewModel).ErrorsChanged += (_, e) => changed.Add(e.PropertyName);

        // 95 is outside [-90, 90], so Latitude gets an error and ErrorsChanged fires exactly once,
        // naming the property.
        viewModel.Latitude = 95;
        Assert.True(viewModel.HasErrors);
        Assert.Equal(new[] { nameof(LatitudeViewModel.Latitude) }, changed);

        // A value back in range clears the error. GetErrors then returns an empty sequence, which
        // Cast can enumerate without throwing.
        viewModel.Latitude = -33.8568;
        Assert.False(viewModel.HasErrors);
        Assert.Empty(viewModel.GetErrors(nameof(LatitudeViewModel.Latitude)).Cast<string>());
    }

    /// <summary>
    /// A minimal message whose generic argument ties it to LatitudeViewModel. ViewContext.None
    /// gives it no view context.
    /// </summary>
    public sealed class LatitudeMessage() : ScreenChangeMessage<LatitudeViewModel>(ViewContext.None);

    public sealed class LatitudeViewModel : ScreenViewModel<LatitudeMessage>
    {
        private double _latitude;

        [Range(-90, 90)]
        public double Latitude
        {
            get => _latitude;
            // The third argument, true, makes SetProperty validate the new value against the
            // property's attributes after storing it.
            set => SetProperty(ref _latitude, value, true);
        }
    }
}
