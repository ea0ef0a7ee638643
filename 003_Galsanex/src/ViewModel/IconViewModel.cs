/*
 * View model for a single icon identified by a path. It has an optional color string and a
 * selection flag that raises both a property notification and the IsSelectedChanged event.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    public class IconViewModel : ViewModelBase
    {
        private string? _iconColor;
        private bool _isSelected;

        public IconViewModel(string iconPath)
        {
            IconPath = iconPath;
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // IsSelectedChanged fires only on a real change, because SetProperty returns false
                // when the new value equals the old one.
                if (SetProperty(ref _isSelected, value))
                {
                    RaiseIsSelectedChanged();
                }
            }
        }

        public string IconPath { get; }

        public string? IconColor
        {
            get
            {
                return _iconColor;
            }
            set
            {
                SetProperty(ref _iconColor, value);
            }
        }

        public event EventHandler? IsSelectedChanged;

        protected virtual void RaiseIsSelectedChanged()
        {
            IsSelectedChanged?.Invoke(this, EventArgs.Empty);
        }

        public static IconViewModel Setup
        {
            get
            {
                // Each read builds a fresh instance with the path "Wrench", so callers never share
                // one object.
                return new IconViewModel("Wrench");
            }
        }
    }
}
