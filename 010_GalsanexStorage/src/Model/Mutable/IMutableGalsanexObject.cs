namespace Galsanex.Storage.Model.Mutable
{
    /// <summary>
    /// Interface for an object which can be edited (mutated), used within the Galsanex.Storage.Template and Galsanex.Storage.Dynamic.  These objects
    /// must implement a ToImmutableObject function which will convert from this class to its immutable counterpart.
    /// </summary>
    public interface IMutableGalsanexObject : IGalsanexData
    {
        /// <summary>
        /// Gets or sets the unique ID of the object
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Determines if there are any changes to this object since the last commit
        /// 
        /// Necessary because value types chage from null on create to a default value on read from db.
        /// </summary>
        /// <returns>True if the object has changes which have not been persisted, false otherwise</returns>
        bool GetHasChanges();

        /// <summary>
        /// Converts this mutable object into its immutable counterpart
        /// </summary>
        /// <returns>An immutable instance of this object</returns>
        GalsanexObject ToImmutableObject();

        /// <summary>
        /// Gets the original version of an object before it was modified.  Will be null if the object is 100% new,
        /// or if the object had no changes at the time it was converted to a GalsanexObject.
        /// </summary>
        GalsanexObject Original { get; }
    }

    /// <summary>
    /// Interface for an object which can be edited (mutated), used within the Galsanex.Storage.Template and Galsanex.Storage.Dynamic.  These objects
    /// must implement a ToImmutableObject function which will convert from this class to its immutable counterpart.
    /// </summary>
    /// <typeparam name="T">Immutable counterpart type</typeparam>
    public interface IMutableGalsanexObject<out T> : IMutableGalsanexObject where T : GalsanexObject
    {
        /// <summary>
        /// Converts this mutable object into its immutable counterpart
        /// </summary>
        /// <returns>An immutable instance of this object</returns>
        new T ToImmutableObject();
    }
}
