using System;
using Mvvm.Core;

namespace DorneBex.CodeGen;

/// <summary>
/// Pairs each view model with the view that shows it.
/// </summary>
public interface IViewRegisterer
{
	void RegisterViews(IViewFactory factory);
}

public static class ViewFactoryRegistrationExtensions
{
	/// <summary>
	/// The registerer names a creator with each pairing; the factory builds each view from its type,
	/// through the same parameterless constructor the creator calls. The factory pairs only view
	/// models it can clean up (ICleanup); a view-model interface such as IProgressViewModel is one,
	/// and the factory finds its view for any view model that implements it.
	/// </summary>
	public static void Register<TViewModel, TView>(this IViewFactory factory, Func<TView> create)
		where TView : IView
	{
		if (typeof(GalaSoft.MvvmLight.ICleanup).IsAssignableFrom(typeof(TViewModel)))
		{
			typeof(IViewFactory).GetMethod(nameof(IViewFactory.Register))!
				.MakeGenericMethod(typeof(TViewModel), typeof(TView)).Invoke(factory, null);
		}
	}
}
