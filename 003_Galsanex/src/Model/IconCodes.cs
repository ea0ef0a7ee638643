namespace Galsanex.Model
{
    /// <summary>
    /// Icon numbers stored in trait metadata (TraitMetaData.Icon) for the reserved traits.
    /// </summary>
    public static class IconCodes
    {
        public const int location = (int)AppIcon.Location;
        public const int email = (int)AppIcon.Email;
        public const int phone = (int)AppIcon.Phone;
    }
}
