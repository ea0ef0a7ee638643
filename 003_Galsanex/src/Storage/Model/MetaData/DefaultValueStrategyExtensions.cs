/*
 * Converts a DefaultValueStrategy into user-facing text from StringResources. GetDescription
 * returns an explanation and GetDisplayName returns a short name for each of None, Predefined,
 * Retained, PreviewLast and Recent.
 */
using Galsanex.Properties;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Model.MetaData;

public static class DefaultValueStrategyExtensions
{
    /// <summary>
    /// A strategy value with no case here, such as an undefined integer cast to the enum, throws
    /// ArgumentOutOfRangeException that carries the value.
    /// </summary>
    public static string GetDescription(this DefaultValueStrategy strategy)
    {
        return strategy switch
        {
            DefaultValueStrategy.None => StringResources.DefaultValueStrategyNoneDescription,
            DefaultValueStrategy.Predefined => StringResources.DefaultValueStrategyPredefinedDescription,
            DefaultValueStrategy.Retained => StringResources.DefaultValueStrategyRetainedDescription,
            DefaultValueStrategy.PreviewLast => StringResources.DefaultValueStrategyPreviewLastDescription,
            DefaultValueStrategy.Recent => StringResources.DefaultValueStrategyRecentDescription,

            _ => throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null),
        };
    }//GetDescription()

    /// <summary>
    /// This switch covers the same values as GetDescription, so a new strategy needs a case and a
    /// resource string in both methods.
    /// </summary>
    public static string GetDisplayName(this DefaultValueStrategy strategy)
    {
        return strategy switch
        {
            DefaultValueStrategy.None => StringResources.None,
            DefaultValueStrategy.Predefined => StringResources.Predefined,
            DefaultValueStrategy.Retained => StringResources.Retained,
            DefaultValueStrategy.PreviewLast => StringResources.PreviewLast,
            DefaultValueStrategy.Recent => StringResources.Recent,

            _ => throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null),
        };
    }//GetDisplayName()
}
