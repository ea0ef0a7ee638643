using System;

namespace Mvvm.Core
{
    /// <summary>
    /// This is process-wide static state. Subscribers to these static events stay reachable until
    /// they unsubscribe.
    /// </summary>
    public static class ViewContextHub
    {
        /// <summary>
        /// Cleans the view context and raised an event to check which view are injecting this particular context
        /// </summary>
        /// <param name="sender">Original sender that raised this event</param>
        /// <param name="context">View context to be cleaned, usually will be CurrentContext but still left open </param>
        public static void CleanViewContext(object sender, ViewContext context)
        {
            // Cleaning is raised before Cleaned, so Cleaning listeners still see their state
            // before Cleaned listeners drop caches. CurrentContext is left unchanged either way.
            RaiseViewContextCleaning(sender, context);
            RaiseViewContextCleaned(sender, context);
        }

        /// <summary>
        /// Raise a event that will notify all listener to the change context (showing and hidding windows, showing and hidding pages) 
        /// </summary>
        /// <param name="sender">Sender the raised this event</param>
        /// <param name="context">Context that is about to be change thus raising the event</param>
        public static void ChangeViewContext(object sender, ViewContext context)
        {
            // The old value is captured first so the event args carry both contexts. Handlers that
            // read CurrentContext already see the new one. The event is raised even when the new
            // context equals the old one.
            ViewContext oldContext = CurrentContext;
            CurrentContext = context;
            RaiseLastViewContextChanged(sender, new ViewContextChangedEventArgs(oldContext, CurrentContext));
        }

        /// <summary>
        /// This is the current (last) view context, i.e. a new context always replaces the CurrentContext prior to raising the event
        /// </summary>
        public static event EventHandler<ViewContextChangedEventArgs> CurrentViewContextChanged;

        /// <summary>
        /// Gets the current Context (i.g. Navigation or Application) for any listening window or views
        /// </summary>
        public static ViewContext CurrentContext { get; private set; } = ViewContext.Application;

        /// <summary>
        /// This raised as a parameter to signal the objects that it belongs to not available and can be disposed or cleaned
        /// </summary>
        public static event EventHandler<ViewContext> ViewContextCleaning;

        private static void RaiseViewContextCleaning(object sender, ViewContext e)
        {
            // Copying the delegate to a local means a handler unsubscribing between the null check
            // and the call cannot cause a null invoke.
            EventHandler<ViewContext> handler = ViewContextCleaning;
            
            handler?.Invoke(sender, e);
        }

        /// <summary>
        /// Allow to inform all listners that a page navigation context was removed and all cache build uppon it should be removed asswel
        /// </summary>
        public static event EventHandler<ViewContext> ViewContextCleaned;

        private static void RaiseViewContextCleaned(object sender, ViewContext e)
        {
            EventHandler<ViewContext> handler = ViewContextCleaned;
            
            handler?.Invoke(sender, e);
        }

        private static void RaiseLastViewContextChanged(object sender, ViewContextChangedEventArgs context)
        {
            EventHandler<ViewContextChangedEventArgs> handler = CurrentViewContextChanged;
            
            handler?.Invoke(sender, context);
        }
    }
}
