/*
 * Marked Obsolete, so any code that refers to it is warned; its only member, User, is 0.
 */
namespace Galsanex.Model;

[Obsolete]
public enum TraitDatasource
{
    User
}
