using System;
using System.ComponentModel;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.TraitDataValues;

/// <summary>
/// A <see cref="ITraitDataDisplayValue"/> that uses a value provider to the underlying value
/// </summary>
/// <param name="DisplayValue">The string display value</param>
/// <param name="ValueProvider">The raw data provider</param>
public record TraitDataValueProvider(string DisplayValue, Func<object> ValueProvider) : ITraitDataValueProvider
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged
    {
        // Handlers are ignored, so this value never raises change notifications.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public object GetRawValue() => ValueProvider();
}
