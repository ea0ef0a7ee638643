using DorneBex.Mvvm.ViewModel;
using Galsanex.Model;

namespace Galsanex.Exceptions
{
    /// <summary>
    /// One license in the list of the license selection screen.
    /// </summary>
    public class LicenseAssignmentOption : ViewModelBase
    {
        private bool _isSelected;

        public LicenseAssignmentOption(LicenseAssignment licenseAssignment)
        {
            LicenseAssignment = licenseAssignment;
        }

        public LicenseAssignment LicenseAssignment { get; }

        /// <summary>True for the license the user picked in the list.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
