/*
 * Cardinality of a relationship: one or many on each side.
 */
namespace Galsanex.ViewModel;

public enum RelationshipType
{
    ManyToOne,
    OneToMany,
    ManyToMany,
    OneToOne
}
