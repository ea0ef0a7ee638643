namespace Mvvm.Core
{
    /// <summary>
    /// Lets the hub know what to do when a screen is shown or hidden
    /// </summary>
    public class ViewContext
    {
        public static readonly ViewContext Any = new ViewContext(nameof(Any));
        
        public static readonly ViewContext Application = new ViewContext(nameof(Application));
        
        /// <summary>
        /// Equality compares the name string, so this instance equals new ViewContext("CleanMain"),
        /// not one named "CleanOnMain".
        /// </summary>
        public static readonly ViewContext CleanOnMain = new ViewContext("CleanMain");

        /// <summary>
        /// Do not cache view model, if after show, the screen is hide, the view model is destroyed
        /// </summary>
        public static readonly ViewContext None = new ViewContext(nameof(None));

        readonly string _name;

        public ViewContext(string name) => _name = name;

        /// <summary>
        /// The name comparison is ordinal and case-sensitive.
        /// </summary>
        protected bool Equals(ViewContext other) => string.Equals(_name, other._name);

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // A subclass instance never equals a base ViewContext with the same name.
            if (obj.GetType() != GetType()) return false;
            return Equals((ViewContext) obj);
        }

        /// <inheritdoc />
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;

        /// <summary>
        /// Uses object.Equals, so two null operands compare equal and a single null compares
        /// unequal.
        /// </summary>
        public static bool operator ==(ViewContext left, ViewContext right) => Equals(left, right);

        public static bool operator !=(ViewContext left, ViewContext right) => !Equals(left, right);

        /// <inheritdoc />
        public override string ToString() => $"{_name}";
    }
}
