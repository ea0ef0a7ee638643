using System;
using System.Threading.Tasks;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>
/// Base for RTK source menu entries; the item gets no action of its own.
/// </summary>
public abstract class RtkProviderOption : MenuItem
{
    protected RtkProviderOption(string text, AppIcon icon, string color = null) : 
        base((Func<MenuItem, Task>)null, text, color ?? "#2F4F4F", icon) { }
}
