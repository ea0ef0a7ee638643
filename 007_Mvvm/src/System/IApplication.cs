using System;
using System.Threading.Tasks;
using Mvvm.Core;

namespace System
{
    /// <summary>
    /// Host app details and UI-thread dispatch. The Async overloads return tasks to await,
    /// including for Func&lt;Task&gt; work and results.
    /// </summary>
    public interface IApplication
    {
        bool IsAdmin { get; }
        string Version { get; }

        string CompanyWebsite { get; }
        string Description { get; }
        string Company { get; }
        string Title { get; }
        string Copyright { get; }
        ApplicationPlatform Platform { get; }

        /// <summary>
        /// True when called on the UI thread.
        /// </summary>
        bool IsMainThread { get; }

        IAppServiceContainer Ioc { get; }

        /// <summary>
        /// The messenger that application-wide messages are published through (the same one the view models use).
        /// </summary>
        CommunityToolkit.Mvvm.Messaging.IMessenger Messenger => CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default;

        void BeginInvokeOnUI(Action action);
        Task InvokeOnUIAsync(Action action);
        Task InvokeOnUIAsync(Func<Task> action);
        Task<T> InvokeOnUIAsync<T>(Func<Task<T>> action);
        Task<T> InvokeOnUIAsync<T>(Func<T> action);
        void InvokeOnUI(Action action);
    }
}
