/*
 * Maps each icon category to a localized label from the string resources, and pairs every enum
 * value with its label in the order Enum.GetValues returns them, which is sorted by underlying
 * value. IconCategoryItem wraps one such pair as an immutable object for binding.
 */
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public static class IconCategoryExtensions
{
    public static string ToDisplayString(this IconCategory category)
    {
        switch (category)
        {
            case IconCategory.All: return StringResources.IconCategory_All;
            case IconCategory.General: return StringResources.IconCategory_General;
            case IconCategory.Utilities: return StringResources.IconCategory_Utilities;
            case IconCategory.Irrigation: return StringResources.IconCategory_Irrigation;
            case IconCategory.Agriculture: return StringResources.IconCategory_Agriculture;
            case IconCategory.NaturalResources: return StringResources.IconCategory_NaturalResources;
            case IconCategory.AlphaNumeric: return StringResources.IconCategory_AlphaNumeric;
            // A category with no mapped resource falls back to its enum member name, so it still
            // gets a label.
            default: return category.ToString();
        }
    }

    public static IEnumerable<(IconCategory Category, string Display)> GetAllWithDisplay()
    {
        return Enum.GetValues(typeof(IconCategory)).Cast<IconCategory>()
            .Select(category => (category, category.ToDisplayString()));
    }
}

public sealed class IconCategoryItem
{
    public IconCategoryItem(IconCategory category, string display)
    {
        Category = category;
        Display = display;
    }

    public IconCategory Category { get; }
    public string Display { get; }
}
