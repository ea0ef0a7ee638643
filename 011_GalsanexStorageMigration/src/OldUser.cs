/*
 * Reads old User table rows and converts each into a ProjectUserEntity built from its Id and
 * Username.
 */
using SQLite;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Migration
{
    [Table("User")]
    public record OldUser : OldModel
    {
        public string? Username { get; set; }

        public IProjectUser ToUser() => new ProjectUserEntity(Id, Username!, string.Empty, null);
    }
}
