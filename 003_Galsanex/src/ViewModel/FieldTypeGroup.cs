namespace Galsanex.ViewModel
{
    /// <summary>
    /// Group of field types
    /// </summary>
    public abstract class FieldTypeGroup : MenuItem
    {
        /// <summary>
        /// All available field type options
        /// </summary>
        public abstract IEnumerable<IMenuItem> FieldTypeOptions { get; }

        /// <summary>
        /// The display text is fixed at construction, so a group's label does not follow later
        /// changes to its host; the host must not be null because derived option lists read from
        /// it.
        /// </summary>
        protected FieldTypeGroup(string text, NewTraitViewModel host) : base(null, text) => Host = host;

        /// <summary>
        /// New trait host
        /// </summary>
        public NewTraitViewModel Host { get; }
    }
}
