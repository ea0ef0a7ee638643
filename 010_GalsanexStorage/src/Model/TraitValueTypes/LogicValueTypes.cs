namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Value Types for Logic Traits
    /// </summary>
    public enum LogicValueTypes
    {
        /// <summary>
        /// Default logic trait (0 or 1);
        /// </summary>
        Default = 0,

        /// <summary>
        /// Several logic values.
        /// </summary>
        List = 1,


        /// <summary>
        /// Indicates a conditional logic trait
        /// </summary>
        ConditionalLogic = 2
    }
}
