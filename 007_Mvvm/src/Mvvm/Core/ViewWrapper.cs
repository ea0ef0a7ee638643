using System.Reflection;

namespace Mvvm.Core
{
    /// <summary>
    /// Wraps a view object that does not implement IView. DataContext goes to the wrapped object's
    /// DataContext or BindingContext property (WPF / Xamarin.Forms views); an object with neither
    /// keeps it here.
    /// </summary>
    public class ViewWrapper : IView
    {
        private readonly PropertyInfo _contextProperty;
        private object _dataContext;

        public ViewWrapper(object view)
        {
            View = view ?? throw new System.ArgumentNullException(nameof(view));
            _contextProperty = view.GetType().GetProperty("DataContext") ?? view.GetType().GetProperty("BindingContext");
        }

        public object View { get; }

        public object DataContext
        {
            get => _contextProperty != null ? _contextProperty.GetValue(View) : _dataContext;
            set
            {
                if (_contextProperty != null)
                    _contextProperty.SetValue(View, value);
                else
                    _dataContext = value;
            }
        }
    }
}
