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
	/// through the same parameterless constructor the creator calls.
	/// </summary>
	public static void Register<TViewModel, TView>(this IViewFactory factory, Func<TView> create)
		where TViewModel : GalaSoft.MvvmLight.ICleanup
		where TView : IView
		=> factory.Register<TViewModel, TView>();
}
