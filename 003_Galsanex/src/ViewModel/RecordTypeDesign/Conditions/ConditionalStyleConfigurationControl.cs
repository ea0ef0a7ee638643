using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

/// <summary>
/// Wraps a <see cref="EditStyleViewModel"/> as an <see cref="IConditionalActionDataViewModel"/>.
/// </summary>
/// <param name="storage">The DataSync template storage.</param>
/// <param name="logger">The logger.</param>
/// <param name="analytics">The analytics service.</param>
public class ConditionalStyleConfigurationControl(ITemplateStorage storage, ILogger logger, Galsanex.Ioc.IAnalytics analytics)
    : ConditionalActionDataViewModel<StyleMetaData>
{
    /// <inheritdoc />
    public override string? DisplayValue => "set record style";

    /// <summary>
    /// Holds the actual view model used to configure the style.
    /// </summary>
    public EditStyleViewModel StyleViewModel { get; } = new(analytics, storage, logger);

    /// <inheritdoc />
    public override object? GetConditionalActionData()
    {
        // Pending edits are committed first so the returned style data includes them.
        StyleViewModel.CommitStyleData();
        return StyleViewModel.StyleData;
    }
}
