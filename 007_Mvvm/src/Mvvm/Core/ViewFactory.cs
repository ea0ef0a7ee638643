/*
 * Maps view model types to view types and creates view instances. A view type comes from explicit
 * registration, either by the view model's own type or by one of its interfaces. Otherwise it
 * comes from a naming convention that replaces "ViewModel" with "View", resolved through a name
 * cache, then Type.GetType, then a scan of the presenter's ViewAssemblies. Every GetView overload
 * ends in GetView(Type), which creates the object through Activator and wraps any object that does
 * not implement IView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalaSoft.MvvmLight;

namespace Mvvm.Core
{
	public class ViewFactory : IViewFactory
	{
		/// <summary>
		/// Loaded assemblies keyed by the names in the presenter's ViewAssemblies, so each named
		/// assembly is loaded only once.
		/// </summary>
		readonly Dictionary<string, Assembly> _assemblyCache = new Dictionary<string, Assembly>();
        readonly Dictionary<Type, Type> _viewModelToView = new Dictionary<Type, Type>();
		/// <summary>
		/// Resolved view types keyed by view name, filled by both the registered and the convention
		/// paths; failed lookups are not stored, so they repeat the assembly scan on every call.
		/// </summary>
		readonly Dictionary<string, Type> _viewTypeCache = new Dictionary<string, Type>();
		readonly IViewPresenter _presenter;

        public ViewFactory(IViewPresenter presenter, ILog logger)
		{
			_presenter = presenter;
		    Logger = logger;
		}

		protected ILog Logger { get; }

        public virtual IView GetView<TOut>() where TOut : IView
        {
            return GetView(typeof (TOut));
        }

        public virtual IView GetView(Type viewType)
		{
		    // Creation needs a public parameterless constructor on the view type; a null type
		    // skips creation and falls through to the warning and a null result.
		    object view = viewType == null ? null : Activator.CreateInstance(viewType);

            if (view is IView)
                return (IView) view;

            if (view != null)
            {
                Logger.WarnFormatted("View {0} does not implement IView", view);
                // Any other object is wrapped so that callers still receive an IView.
                return new ViewWrapper(view);
            }

            Logger.WarnFormatted("Failed to find view for {0}", viewType);
			return null;
		}

        public IView GetView(ICleanup viewModel)
        {
            var viewType = GetViewType(viewModel);

            return GetView(viewType);
        }

        public IView GetViewForViewModel<TViewModel>() where TViewModel : ICleanup
        {
            var viewModelType = typeof(TViewModel);
            var viewType = GetViewType(viewModelType);

            return GetView(viewType);
        }

        public void Register<TViewModel, TView>() where TViewModel : ICleanup where TView : IView
        {
            var key = typeof (TViewModel);
            
            // Registering the same pair twice does nothing, but registering a different view for
            // an already registered view model throws.
            if (_viewModelToView.ContainsKey(key))
            {
                if (_viewModelToView[key] != typeof(TView))
                    throw new InvalidOperationException("ViewModel type was already registered previously");

                return;
            }

            _viewModelToView.Add(typeof(TViewModel), typeof(TView));
        }

        public Type GetViewType(ICleanup viewModel)
        { 
            Type viewModelType = viewModel.GetType();
            
            return GetViewType(viewModelType);
        }

        public Type GetViewType(ViewModelBase viewModel)
        {
            Type viewModelType = viewModel.GetType();

            return GetViewType(viewModelType);
        }
        
        private Type GetViewType(Type viewModelType)
        {
            Type result;
            string viewName;
            // A view model not registered by its own type takes the view registered for one of
            // its interfaces (IProgressViewModel, for instance).
            var registeredType = _viewModelToView.ContainsKey(viewModelType)
                ? viewModelType
                : viewModelType.GetInterfaces().FirstOrDefault(_viewModelToView.ContainsKey);
            if (registeredType != null)
            {
                result = _viewModelToView[registeredType];
                viewName = result.Name;
            }
            else
            {
                string name = viewModelType.Name;
                // For example, OrderViewModel becomes OrderView.
                viewName = name.Replace("ViewModel", "View");

                // Type.GetType with this bare name returns null when it finds no such type, which
                // leads to the assembly scan below.
                result = _viewTypeCache.ContainsKey(viewName) ? _viewTypeCache[viewName] : Type.GetType(viewName);
            }

            // Assemblies are searched in the presenter's order, and the loop stops at the first
            // assembly that yields a type.
            if (result == null && _presenter.ViewAssemblies != null)
                foreach (var baseViewAssemblyName in _presenter.ViewAssemblies)
                {
                    Assembly assembly = _assemblyCache.ContainsKey(baseViewAssemblyName)
                        ? _assemblyCache[baseViewAssemblyName]
                        : Assembly.Load(new AssemblyName(baseViewAssemblyName));

                    if (!_assemblyCache.ContainsKey(baseViewAssemblyName))
                        _assemblyCache.Add(baseViewAssemblyName, assembly);

                    // A prefix match is preferred over a substring match. An exact name match wins;
                    // otherwise the first prefix match in enumeration order is used.
                    foreach (var t in assembly.ExportedTypes)
                        if (t.Name.StartsWith(viewName) && (result == null || t.Name == viewName))
                        {
                            // With exported types OrderViewPage and then OrderView, OrderViewPage
                            // is taken first and then replaced by the exact match, which ends the
                            // loop.
                            result = t;
                            if (t.Name == viewName)
                                break;
                        }

                    // A substring match is tried only when no type name starts with the view name,
                    // so MyOrderView is found for OrderView.
                    if (result == null)
                        foreach (var t in assembly.ExportedTypes)
                            if (t.Name.Contains(viewName))
                            {
                                result = t;
                                break;
                            }

                    if (result != null)
                        break;
                }

            // Only found types are cached, and a registered view type is cached under its own
            // name.
            if (result == null)
                Logger.ErrorFormatted("Failed to find view for {0}", viewModelType);
            else if (!_viewTypeCache.ContainsKey(viewName))
                _viewTypeCache.Add(viewName, result);

            return result;
        }
    }
}
