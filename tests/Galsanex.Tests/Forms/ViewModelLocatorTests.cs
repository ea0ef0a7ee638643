/*
 * Checks the Forms view-model locator over a container that builds a fresh object on every call,
 * so any reuse seen here comes from the locator itself. Bind maps the interface to a concrete
 * type, because Activator.CreateInstance cannot construct an interface. The Application context
 * caches its instance unless a new one is asked for. The None context builds every time.
 * GetViewContext reports where an instance came from.
 */
using System;
using System.Threading.Tasks;
using Galsanex;
using Mvvm.Core;
using Xunit;

namespace Galsanex.Tests.Forms;

/// <summary>How the Forms app's locator hands out view models for the screens it shows.</summary>
public sealed class ViewModelLocatorTests
{
    private interface IScreenModel : IDisposable { }

    private sealed class ScreenModel : IScreenModel
    {
        public void Dispose() { }
    }

    /// <summary>
    /// Each Get creates a new instance through Activator, so the container never hands back the
    /// same object twice.
    /// </summary>
    private sealed class Container : IAppServiceContainer
    {
        public T Get<T>() where T : class => (T)Get(typeof(T));
        public object Get(Type type) => Activator.CreateInstance(type);
        public ValueTask DisposeAsync() => default;
    }

    [Fact]
    public void SharedContexts_ReuseTheirViewModel_TheNoneContextNeverDoes_AndBindPicksTheBuiltType()
    {
        var locator = new ViewModelLocator(new Container());
        // Without this binding the locator would ask the container for IScreenModel, which
        // Activator cannot instantiate.
        locator.Bind<IScreenModel, ScreenModel>();

        var app = locator.GetFromKernel<IScreenModel>(ViewContext.Application, newInstance: false);
        Assert.IsType<ScreenModel>(app);
        Assert.Same(app, locator.GetFromKernel<IScreenModel>(ViewContext.Application, newInstance: false));
        // newInstance: true skips the cached Application instance even though one exists.
        Assert.NotSame(app, locator.GetFromKernel<IScreenModel>(ViewContext.Application, newInstance: true));

        var none = locator.GetFromKernel<IScreenModel>(ViewContext.None, newInstance: false);
        Assert.NotSame(none, locator.GetFromKernel<IScreenModel>(ViewContext.None, newInstance: false));

        Assert.Equal(ViewContext.Application, locator.GetViewContext(app));
        // An instance the locator never handed out has no context and reports None.
        Assert.Equal(ViewContext.None, locator.GetViewContext(new ScreenModel()));
    }
}
