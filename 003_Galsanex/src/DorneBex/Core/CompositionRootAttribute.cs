namespace DorneBex.Core
{
    /// <summary>
    /// This attribute indicates that the composition root should be generated
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class CompositionRootAttribute : Attribute
    {
        /// <summary>
        /// The name of the composition root class
        /// </summary>
        public string CompositionRootName { get; }
        
        /// <summary>
        /// The namespace of the composition root class
        /// </summary>
        public string Namespace { get; }

        /// <summary>
        /// Creates the composition and container registration initializer
        /// </summary>
        /// <param name="compositionRootName">Name of the generated composition root class.</param>
        /// <param name="namespace">Namespace of the generated composition root class.</param>
        public CompositionRootAttribute(string compositionRootName, string @namespace)
        {
            // Both names are stored exactly as given, with no null or format check, so the
            // generator receives whatever strings were written in the attribute.
            CompositionRootName = compositionRootName;
            // The namespace and the class name above together identify the generated composition
            // root class.
            Namespace = @namespace;
        }
    }
}
