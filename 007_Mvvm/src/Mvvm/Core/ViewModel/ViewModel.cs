/*
 * Base view model adding data-annotation validation, error reporting for both IDataErrorInfo and
 * INotifyDataErrorInfo, and one-time disposal. Errors live in a lazily created concurrent map from
 * property name to messages; Validate and the validating Set overload fill it under one lock, then
 * raise ErrorsChanged, PropertyValidated and a HasErrors change for each affected property. The
 * error readers return null or empty without creating the map. Dispose and Cleanup each guard
 * themselves with an interlocked flag and call each other, so whichever is entered first runs both
 * once, and disposal releases everything registered through AddDisposable.
 */
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Mvvm.Core.ViewModel
{
    public abstract class ViewModel : ViewModelBase, IDataErrorInfo, INotifyDataErrorInfo, IDisposable
    {
        /// <summary>
        /// Both flags go from 0 to 1 once via Interlocked; _cleanedUp guards Cleanup and _disposed
        /// guards Dispose.
        /// </summary>
        private int _cleanedUp;
        private int _disposed;

        protected ViewModel()
        {
        }

        protected ViewModel(Microsoft.Extensions.Logging.ILogger logger) : base(logger)
        {
        }

        protected ViewModel(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }

        public void Dispose()
        {
            // The first caller flips the flag; any later or concurrent call returns at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            Dispose(true);

            // Comparing 1 with 1 only reads the flag atomically. If Cleanup already ran it is the
            // caller, so returning avoids a loop; otherwise Cleanup runs and its own Dispose call
            // stops at the first check.
            if (Interlocked.CompareExchange(ref _cleanedUp, 1, 1) == 1) return;

            Cleanup();

            // Reached only when Dispose was entered before Cleanup.
            GC.SuppressFinalize(this);
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // No validation has run yet, so there are no errors and the map stays uncreated.
            if (!_errors.IsValueCreated)
            {
                return Array.Empty<string>();
            }

            if (string.IsNullOrEmpty(propertyName))
            {
                // A null or empty name means the errors of all properties, flattened into one
                // sequence.
                return _errors.Value.SelectMany(err => err.Value.ToList());
            }

            if (_errors.Value.ContainsKey(propertyName) && _errors.Value[propertyName] != null
                                                        && _errors.Value[propertyName].Count > 0)
                return _errors.Value[propertyName].ToList();

            return Array.Empty<string>();
        }

        public bool HasErrors
        {
            get { return _errors.IsValueCreated && _errors.Value.Any(p => p.Value.Any()); }
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
        {
            add => _errorsChangedEventManager.AddEventHandler(value);
            remove => _errorsChangedEventManager.RemoveEventHandler(value);
        }

        /// <summary>
        /// Sealed so the flag and the hand-off to Dispose cannot be skipped; entered first, it runs
        /// base cleanup before disposal, the reverse of entering through Dispose.
        /// </summary>
        public sealed override void Cleanup()
        {
            if (Interlocked.Exchange(ref _cleanedUp, 1) != 0) return;

            base.Cleanup();

            Dispose();
        }

        public string GetNextError(string propertyName)
        {
            if (!_errors.IsValueCreated)
            {
                return null;
            }

            if (string.IsNullOrEmpty(propertyName))
            {
                return _errors.Value.SelectMany(err => err.Value.ToList()).FirstOrDefault();
            }

            if (_errors.Value.ContainsKey(propertyName) && _errors.Value[propertyName] != null
                                                        && _errors.Value[propertyName].Count > 0)
                return _errors.Value[propertyName].FirstOrDefault();

            return null;
        }

        /// <summary>
        /// Without an argument the calling member's name is checked, so a property getter can ask
        /// about itself.
        /// </summary>
        public bool PropertyHasErrors([CallerMemberName] string propertyName = null)
        {
            return GetErrors(propertyName).OfType<string>().Any();
        }

        public event EventHandler<PropertyValidatedEventArgs> PropertyValidated
        {
            add => _propertyValidatedEventManager.AddEventHandler(value);
            remove => _propertyValidatedEventManager.RemoveEventHandler(value);
        }

        /// <summary>
        /// With no names the whole object is validated, including every property attribute; with
        /// names only those properties are checked. Either way results are recorded and events
        /// raised under the validation lock.
        /// </summary>
        public void Validate(params string[] properties)
        {
            lock (_validationLock)
            {
                if (!properties.Any())
                {
                    // Validate everything

                    var context = new ValidationContext(this);

                    var validationResults = new List<ValidationResult>();

                    Validator.TryValidateObject(this, context, validationResults, true);

                    // Keys holding errors before the run are kept so properties that are now valid
                    // still get notified. Example: Name and Age failed before and only Age fails
                    // now; both get ErrorsChanged, and Name then reports no errors.
                    var previouslyValidated = _errors.Value.Keys.ToList();

                    _errors.Value.Clear();

                    var results = HandleValidationResults(validationResults);

                    foreach (var prop in results.Union(previouslyValidated))
                    {
                        OnErrorsChanged(new DataErrorsChangedEventArgs(prop));
                        RaiseValidated(prop);
                    }
                }
                else
                {
                    // Validate specific properties

                    var validationResults = properties.SelectMany(ValidateProperty);

                    // The SelectMany above is lazy, so ValidateProperty runs inside
                    // HandleValidationResults, after these keys are removed.
                    var previouslyValidated = _errors.Value.Keys.Union(properties).ToList();

                    // Clear once
                    previouslyValidated.ForEach(p => _errors.Value.TryRemove(p, out _));

                    var results = HandleValidationResults(validationResults);

                    foreach (var prop in results.Union(previouslyValidated))
                    {
                        OnErrorsChanged(new DataErrorsChangedEventArgs(prop));
                        RaiseValidated(prop);
                    }
                }

                // Raised on every call, changed or not, and HasErrorsObservable filters for it.
                RaisePropertyChanged("HasErrors");
            }
        }

        /// <summary>
        /// Registered objects are disposed together in Dispose(true); Rx's CompositeDisposable
        /// disposes anything added after that at once.
        /// </summary>
        protected internal override void AddDisposable(IDisposable disposable)
        {
            _disposables.Add(disposable);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposables.Dispose();
                OnDisposed();
            }
        }

        protected virtual void OnValidated(string propertyName)
        {
            // ignored
        }

        protected bool Set<T>(
            ref T field,
            T newValue = default(T),
            bool validate = false,
            bool broadcast = false,
            [CallerMemberName] string propertyName = null)
        {
            var result = base.Set(ref field, newValue, broadcast, propertyName);

            // The base Set returns true only when the value changed, so validation runs only on a
            // real change.
            if (result && validate) ValidatePropertyValue(newValue, propertyName);

            return result;
        }

        /// <summary>
        /// Each result is copied to every member it names and grouped per member; a result naming
        /// no member is dropped. Example: one "required" result naming Name and Email stores that
        /// message under both. Returns the members touched.
        /// </summary>
        private List<string> HandleValidationResults(IEnumerable<ValidationResult> validationResults)
        {
            // Expand ValidationResult.MemberNames into a flat list of Tuples and then associate
            // each property name to it's validation results.

            var grouped = validationResults
                .SelectMany(r => r.MemberNames.Select(n => (Result: r, Name: n))) // flatten
                .GroupBy(x => x.Name, x => x.Result); // group

            var handledProperties = new List<string>();

            // if there are no results clear the validation state of the associated property
            // otherwise update the validation state of the property
            foreach (var r in grouped)
            {
                var messages = r.Select(r => r.ErrorMessage).ToList();
                if (messages.Count == 0)
                {
                    _errors.Value.TryRemove(r.Key, out _);
                }
                else
                {
                    // Replaces the stored list rather than merging with it.
                    _errors.Value.AddOrUpdate(r.Key, messages, (_, _) => messages);
                }

                handledProperties.Add(r.Key);
            }

            return handledProperties;
        }

        private void OnErrorsChanged(DataErrorsChangedEventArgs args)
        {
            // The event manager holds subscribers weakly. Error and the indexer, compiled as a
            // property named Item, are re-announced for IDataErrorInfo bindings.
            _errorsChangedEventManager.RaiseEvent(this, args, nameof(ErrorsChanged));

            RaisePropertyChanged("Error");
            RaisePropertyChanged("Item");
        }

        private void RaiseValidated(string propertyName)
        {
            // The override hook runs before event subscribers.
            OnValidated(propertyName);
            _propertyValidatedEventManager.RaiseEvent(this, new PropertyValidatedEventArgs(propertyName), nameof(PropertyValidated));
        }

        private List<ValidationResult> ValidateProperty(string propertyName)
        {
            var context = new ValidationContext(this)
            {
                MemberName = propertyName
            };

            var validationResults = new List<ValidationResult>();

            // An unknown name yields no results, yet the caller still clears and notifies that
            // name.
            var property = GetType().GetProperty(propertyName);
            if (property != null)
                Validator.TryValidateProperty(property.GetValue(this), context, validationResults);

            return validationResults;
        }

        /// <summary>
        /// Validates the value passed in rather than reading the property back, then reports this
        /// property even when it has no error, so a cleared error is announced.
        /// </summary>
        protected override void ValidatePropertyValue(object value, string propertyName)
        {
            if (propertyName == null) return;

            lock (_validationLock)
            {
                var context = new ValidationContext(this)
                {
                    MemberName = propertyName
                };

                var validationResults = new List<ValidationResult>();

                Validator.TryValidateProperty(value, context, validationResults);

                _errors.Value.TryRemove(propertyName,
                                        out _);
                var handledProperties = HandleValidationResults(validationResults);
                // Example: a valid new value gives no results, yet the name is added here so its
                // old error is reported as gone.
                if (!handledProperties.Contains(propertyName)) handledProperties.Add(propertyName);

                handledProperties.ForEach(p =>
                {
                    OnErrorsChanged(new DataErrorsChangedEventArgs(p));
                    RaiseValidated(p);
                });

                RaisePropertyChanged("HasErrors");
            }
        }

        private readonly CompositeDisposable _disposables = new();

        private readonly Lazy<ConcurrentDictionary<string, List<string>>> _errors =
            new(() => new ConcurrentDictionary<string, List<string>>());

        private readonly WeakEventManager<DataErrorsChangedEventArgs> _errorsChangedEventManager = new();
        private readonly WeakEventManager<PropertyValidatedEventArgs> _propertyValidatedEventManager = new();

        private readonly object _validationLock = new();

        /// <summary>
        /// Gives the first message of whichever entry the dictionary yields first; the order across
        /// properties is not defined.
        /// </summary>
        public string Error
        {
            get
            {
                if (!_errors.IsValueCreated)
                {
                    return null;
                }

                var errors = _errors.Value.Values.FirstOrDefault();
                if (errors == null)
                {
                    return null;
                }

                return errors.FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the first message for the named property, or null when it has none.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (!_errors.IsValueCreated)
                {
                    return null;
                }

                if (!_errors.Value.TryGetValue(columnName, out var list))
                {
                    return null;
                }

                if (list == null)
                {
                    return null;
                }

                return list.FirstOrDefault();
            }
        }

        /// <summary>
        /// Emits the current HasErrors at once, then again on each HasErrors notification, so the
        /// same value can repeat.
        /// </summary>
        public IObservable<bool> HasErrorsObservable => this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(HasErrors))
            .Select(_ => HasErrors)
            .StartWith(HasErrors);
    }
}
