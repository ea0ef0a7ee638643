/*
 * The base for RTK provider menu entries; it passes null as the first MenuItem argument and uses
 * "#2F4F4F" as the color when a subclass gives none.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

public abstract class RtkProviderOption : MenuItem
{
    protected RtkProviderOption(string text, AppIcon icon, string color = null) : 
        base(null, text, color ?? "#2F4F4F", icon) { }
}
