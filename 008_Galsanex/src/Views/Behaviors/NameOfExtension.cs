using System;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Behaviors;

/// <summary>
/// Returns a binding's path as a string, so XAML can pass a property name without hard-coding it.
/// </summary>
[ContentProperty(nameof(Binding))]
public class NameOfExtension : IMarkupExtension<string?>
{
    /// <summary>
    ///     The binding from which to get the name.
    /// </summary>
    public BindingBase? Binding { get; set; }

    /// <summary>
    ///     Provide a value with the given service provider.
    /// </summary>
    /// <param name="serviceProvider">The <see cref="IServiceProvider" />.</param>
    /// <returns>The value.</returns>
    public string? ProvideValue(IServiceProvider serviceProvider)
    {
        // Only a plain Binding has a path. Any other BindingBase, or an empty path, yields null.
        var path = ( Binding as Binding )?.Path;
        if ( string.IsNullOrEmpty(path) )
            return null;

        // A path such as "Items[0]" is rejected. Dotted paths such as "A.B" are returned
        // unchanged.
        if ( path!.Contains('[') )
            throw new ArgumentException("Indexed properties are not supported");

        return path;
    }

    /// <summary>
    ///     Provide a value with the given service provider.
    /// </summary>
    /// <param name="serviceProvider">The <see cref="IServiceProvider" />.</param>
    /// <returns>The value.</returns>
    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
    {
        return ( this as IMarkupExtension<string?> ).ProvideValue(serviceProvider);
    }
}
