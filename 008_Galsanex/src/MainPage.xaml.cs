/*
 * Root page that shows the shared navigation view as its content and routes its log calls to the
 * logging overload, tagged with its runtime type.
 */
using System;

using GalaSoft.MvvmLight.Ioc;

using Galsanex.Services.Logging;
using Galsanex.Views;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex
{
	public partial class MainPage : ILoggable
	{
		public MainPage ()
        {
            // Singleton created or return ref
            var navView = NavigationView.Instance;
            Content = navView;
        }

		public void Log(LogLevel level, string message, Exception? exception = null) =>
			this.Log(level, message, GetType(), exception);
	}
}
