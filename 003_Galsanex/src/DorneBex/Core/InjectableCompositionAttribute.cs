namespace DorneBex.Core
{
    /// <summary>
    /// This attribute is used to indicate a composition should inject all injectable references
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class InjectableCompositionAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the attribute 
        /// </summary>
        public InjectableCompositionAttribute()
        {

        }
    }
}
