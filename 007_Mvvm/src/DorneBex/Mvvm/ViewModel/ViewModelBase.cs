using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Mvvm.ViewModel
{
    /// <summary>
    /// Root of the view models: property change notification (SetProperty, OnPropertyChanged),
    /// attribute validation (ValidateProperty, ValidateAllProperties) and disposal.
    /// </summary>
    public abstract class ViewModelBase : ObservableValidator, IViewModel, IDisposable
    {
        /// <summary>
        /// Messenger used for broadcasts; the application-wide weak-reference messenger by default.
        /// </summary>
        protected IMessenger MessengerInstance { get; set; } = WeakReferenceMessenger.Default;

        protected ViewModelBase()
        {
        }

        protected ViewModelBase(ILogger logger)
        {
            Logger = logger ?? NullLogger.Instance;
        }

        /// <summary>
        /// The log is made by the factory under the name of the concrete view model type.
        /// </summary>
        protected ViewModelBase(ILoggerFactory loggerFactory)
        {
            Logger = loggerFactory?.CreateLogger(GetType()) ?? NullLogger.Instance;
        }

        /// <summary>
        /// The log of this view model; a logger that drops everything until one is given.
        /// </summary>
        public ILogger Logger { get; set; } = NullLogger.Instance;

        /// <summary>
        /// Replaces the log of this view model, e.g. with the log of the screen that hosts it; null
        /// gives the logger that drops everything.
        /// </summary>
        protected void OverrideLogger(ILogger logger) => Logger = logger ?? NullLogger.Instance;

        /// <summary>
        /// Raises PropertyChanged for the given property (the calling member when omitted).
        /// </summary>
        public virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null) => OnPropertyChanged(propertyName);

        /// <summary>
        /// Sets the field and raises PropertyChanged when the value changed. With broadcast, a
        /// PropertyChangedMessage carrying the old and new value is sent on MessengerInstance.
        /// </summary>
        protected bool Set<T>(ref T field, T newValue = default, bool broadcast = false, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue))
                return false;

            var oldValue = field;
            field = newValue;
            RaisePropertyChanged(propertyName);

            if (broadcast)
                MessengerInstance.Send(new PropertyChangedMessage<T>(this, propertyName, oldValue, newValue));

            return true;
        }

        /// <summary>
        /// Sets the field and raises PropertyChanged when the value changed; with validate, the new
        /// value is then checked by ValidatePropertyValue, so the errors land in the store that
        /// HasErrors of the view model reads.
        /// </summary>
        protected new bool SetProperty<T>(ref T field, T newValue, bool validate, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref field, newValue, propertyName))
                return false;

            if (validate)
                ValidatePropertyValue(newValue, propertyName);

            return true;
        }

        /// <summary>
        /// Checks a property's new value against its attributes; by default into the validator's own
        /// error store.
        /// </summary>
        protected virtual void ValidatePropertyValue(object value, string propertyName) => ValidateProperty(value, propertyName);

        /// <summary>
        /// Unregisters this instance from MessengerInstance.
        /// </summary>
        public virtual void Cleanup() => MessengerInstance.UnregisterAll(this);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                MessengerInstance.UnregisterAll(this);
                _disposables.Dispose();
                OnDisposed();
            }
        }

        public event EventHandler Disposed;

        protected void OnDisposed() => Disposed?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Keeps a resource to be disposed with this view model (see DisposeWith).
        /// </summary>
        protected internal virtual void AddDisposable(IDisposable disposable)
        {
            _disposables.Add(disposable);
        }

        private readonly CompositeDisposable _disposables = new();
    }
}
