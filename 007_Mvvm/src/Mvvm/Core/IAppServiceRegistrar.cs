/*
 * Adds registration to the container, either from a factory delegate or as a
 * service-to-implementation mapping, each optionally singleton and non-singleton by default.
 */
using System;

namespace Mvvm.Core
{
	public interface IAppServiceRegistrar : IAppServiceContainer
	{
		void Register<TService>(Func<TService> instanceCreator, bool singleton = false) where TService : class;
		void Register<TService, TImplementation>(bool singleton = false) where TService : class where TImplementation : class, TService;
	}
}
