/*
 * IsNotNull extension, true for any non-null value; a boxed value type is never null.
 */
namespace GARRINIX
{
    public static class ObjectExtensions
    {
        public static bool IsNotNull(this object value) => value != null;
    }
}
