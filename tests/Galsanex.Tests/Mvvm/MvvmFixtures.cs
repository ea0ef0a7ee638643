/*
 * Test types shared by the Mvvm tests: a screen message and view model pair with one validated
 * property, a view host that only records what it is asked to show or hide, and a locator that
 * builds a fresh view model by reflection on every call. The hub collection turns off parallel
 * runs for the tests that touch the static hubs.
 */
using System.ComponentModel.DataAnnotations;
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Xunit;

namespace Galsanex.Tests.Mvvm;

/// <summary>The hubs are static: tests that use them run one at a time.</summary>
[CollectionDefinition("Mvvm hubs", DisableParallelization = true)]
public sealed class MvvmHubCollection
{
}

public sealed class TestMessage : ScreenChangeMessage<TestViewModel>
{
    public TestMessage() : base(ViewContext.None)
    {
    }
}

public sealed class TestViewModel : ScreenViewModel<TestMessage>
{
    /// <summary>
    /// The field starts non-blank, so a new view model passes the NotBlank check until Name is
    /// changed.
    /// </summary>
    private string _name = "set";

    [NotBlank]
    public string Name
    {
        get => _name;
        set => Set(ref _name, value, validate: true);
    }

    /// <summary>Reports a blank name through ValidationContext.CreateValidationResult.</summary>
    private sealed class NotBlankAttribute : ValidationAttribute
    {
        /// <summary>
        /// Null is not a string and passes. Empty or whitespace-only text, such as "  ", trims to
        /// length zero and fails.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext) =>
            value is string s && s.Trim().Length == 0
                ? validationContext.CreateValidationResult("Name is blank")
                : ValidationResult.Success;
    }
}

public sealed class RecordingViewHost : IViewNavigation
{
    public List<ScreenRequest> Shown { get; } = new();
    public List<ScreenRequest> Hidden { get; } = new();

    public Task ShowView(ScreenRequest request)
    {
        Shown.Add(request);
        return Task.CompletedTask;
    }

    public Task HideView(ScreenRequest request)
    {
        Hidden.Add(request);
        return Task.CompletedTask;
    }

    /// <summary>
    /// This is null until something is shown. Hiding a request does not remove it from Shown, so it
    /// stays the last shown message.
    /// </summary>
    public ScreenChangeMessage CurrentScreen => Shown.LastOrDefault()?.Message;
    /// <summary>
    /// This turns true after the first ShowView and stays true, because Hidden never shortens
    /// Shown.
    /// </summary>
    public bool CanNavigateBack() => Shown.Count > 0;
    public bool IsNavigatingHome => false;
    public System.Windows.Input.ICommand NavigateBackCommand => null;
    public IReadOnlyList<ScreenChangeMessage> Stack => Shown.Select(r => r.Message).ToList();
    public Task<bool> NavigateHome() => Task.FromResult(true);
    /// <summary>
    /// Handlers are discarded, so subscribers are never called.
    /// </summary>
    public event EventHandler ScreenChanged { add { } remove { } }
}

public sealed class NewInstanceLocator : IViewModelLocator
{
    public T GetFromKernel<T>(ViewContext context, bool newInstance = true, Func<T, ViewContext> onCreateAction = null) where T : IDisposable =>
        (T)GetFromKernel(typeof(T), context, newInstance);

    /// <summary>
    /// context, newInstance and onCreateAction are ignored. Each call creates a new instance
    /// through the type's parameterless constructor, and Activator throws for a type without one.
    /// </summary>
    public IDisposable GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<IDisposable, ViewContext> onCreateAction = null) =>
        (IDisposable)Activator.CreateInstance(viewModelType);

    public ViewContext GetViewContext(IDisposable viewModel) => ViewContext.None;

    public void Bind<T, T1>() where T : IDisposable where T1 : class, IDisposable, T
    {
    }
}
