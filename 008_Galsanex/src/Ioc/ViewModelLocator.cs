using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mvvm.Core;

namespace Galsanex
{
    /// <summary>
    /// Creates view models through the app container. Bind maps a requested type onto the type
    /// that is built. A view model asked for without newInstance is reused while one of that type
    /// was made for the same context; the None context is never reused. Each view model remembers
    /// the context it was made for.
    /// </summary>
    public sealed class ViewModelLocator : IViewModelLocator
    {
        private readonly IAppServiceContainer _container;
        private readonly Dictionary<Type, Type> _bindings = new Dictionary<Type, Type>();
        private readonly Dictionary<(Type, ViewContext), IDisposable> _instances = new Dictionary<(Type, ViewContext), IDisposable>();
        private readonly ConditionalWeakTable<IDisposable, ViewContext> _contexts = new ConditionalWeakTable<IDisposable, ViewContext>();
        private readonly object _gate = new object();

        public ViewModelLocator(IAppServiceContainer container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public T GetFromKernel<T>(ViewContext context, bool newInstance = true, Func<T, ViewContext> onCreateAction = null) where T : IDisposable =>
            (T)GetFromKernel(typeof(T), context, newInstance, onCreateAction is null ? null : vm => onCreateAction((T)vm));

        public IDisposable GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<IDisposable, ViewContext> onCreateAction = null)
        {
            if (viewModelType is null) throw new ArgumentNullException(nameof(viewModelType));

            context ??= ViewContext.None;
            lock (_gate)
            {
                var key = (viewModelType, context);
                if (!newInstance && context != ViewContext.None && _instances.TryGetValue(key, out var existing))
                {
                    return existing;
                }

                var type = _bindings.TryGetValue(viewModelType, out var bound) ? bound : viewModelType;
                var viewModel = (IDisposable)_container.Get(type);

                // The creation callback may name another context for the new view model.
                var createdContext = onCreateAction?.Invoke(viewModel) ?? context;
                _contexts.AddOrUpdate(viewModel, createdContext);
                if (context != ViewContext.None)
                {
                    _instances[key] = viewModel;
                }

                return viewModel;
            }
        }

        public ViewContext GetViewContext(IDisposable viewModel) =>
            viewModel != null && _contexts.TryGetValue(viewModel, out var context) ? context : ViewContext.None;

        public void Bind<T, T1>() where T : IDisposable where T1 : class, IDisposable, T
        {
            lock (_gate)
            {
                _bindings[typeof(T)] = typeof(T1);
            }
        }
    }
}
