namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// A text that a conditional set-value action writes into a field's display value.
/// </summary>
public record DisplayValue(string? Value);
