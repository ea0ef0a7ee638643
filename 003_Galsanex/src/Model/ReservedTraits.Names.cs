/*
 * Declares the shared display name that reserved identity traits reuse, and the condition trait's
 * name.
 */
namespace Galsanex.Model
{
    public static partial class ReservedTraits
    {
        /// <summary>
        /// Used as the Name of several distinct reserved traits (FeatureName, MapName, AnimalName,
        /// LocationName), so they are told apart by reserved id and form, never by this name.
        /// </summary>
        public static readonly string NameResource = "Name";
        public static string FormConditionTraitName = "<condition>";
    }
}
