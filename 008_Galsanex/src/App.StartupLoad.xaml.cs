/*
 * Loads the shell's view model, then shows the shell as the main page on the UI thread, then runs
 * startup user validation. Startup exceptions are passed to the logger.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Microsoft.AppCenter.Crashes;
using NLog;
using Galsanex.Services;
using Galsanex.Services.Logging;
using Galsanex.Services.Validation;
using Galsanex.Storage.Api.Authentication;
using Galsanex.Storage.Caching;
using Galsanex.Utility;
using Galsanex.ViewModel;
using Galsanex.Views;
using Galsanex.Views.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Logger = Galsanex.Services.Logging.Logger;

namespace Galsanex
{
    [XamlCompilation( XamlCompilationOptions.Compile )]
    public partial class App
    {
        private async Task _Load()
        {
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, so the page
            // change below must be posted to the main thread.
            await _shell.ViewModel.Load()
                        .ConfigureAwait( false );

            // continue with synchronous task
            Device.BeginInvokeOnMainThread( () =>
            {
                _shell.OnResume();
                MainPage = _shell;
            } );

            // continue with asynchronous task
            await _shell.ViewModel.HandleSartupUserValidation()
                        .ConfigureAwait( false );
        }

        private void _HandleStartupException( Exception e )
        {
            // If Logger is null, the exception is not recorded.
            Logger?.Error( e.Message, e );
        }
    }
}
