/*
 * Internal sealed marker attribute with an empty constructor and no state.
 */
namespace Microsoft.CodeAnalysis
{
    /// <exclude/>
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
        public EmbeddedAttribute ()
        {
        }
    }
}
