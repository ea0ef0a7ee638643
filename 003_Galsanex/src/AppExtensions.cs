/*
 * Lets callers track analytics events through the application's IoC container. If Ioc is null, or
 * no analytics instance comes back, the event is dropped silently.
 */
using System.Collections.Generic;
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex
{
	public static class AppExtensions
	{
		public static void TrackEvent(this IApplication app, [Localizable(false)] string name, IDictionary<string, string> properties = null)
		{
			app.GetAnalytics()?.TrackEvent(name, properties);
		}
		
		public static IAnalytics GetAnalytics(this IApplication app)
		{
			return app.Ioc?.Get<IAnalytics>();
		}
	}
}
