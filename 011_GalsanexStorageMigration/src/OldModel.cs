using SQLite;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Base data model for all data model objects.  Provides the "id" field.
    /// </summary>
    public partial record OldModel
    {
        /// <summary>
        /// Values are stored as given. Id and UserId normalize on every read, while RawId returns
        /// the stored id unchanged.
        /// </summary>
        private string _id;
        private string _userId;

        /// <summary>
        /// The document ID for the model.
        /// </summary>
        [PrimaryKey, Column("id")]
        public string Id { get => _id.NormalizeId(); set => _id = value; }

        /// <summary>
        /// The user id of the mode.
        /// </summary>
        public string UserId { get => _userId.NormalizeId(); set => _userId = value; }

        /// <summary>
        /// The raw (unnormalized) ID for the model.
        /// </summary>
        internal string RawId => _id;
    }
}
