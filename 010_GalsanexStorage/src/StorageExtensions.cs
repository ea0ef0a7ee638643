/*
 * Extension helpers over the storage interfaces for reading template record types, their traits
 * and how they relate. GetRecordTypesSortedTopologically loads every form with its traits and
 * passes them to the nested Graph. Each Graph node takes its dependencies from trait links, the
 * subsection parent and the group parent, then a depth-first post-order walk emits every record
 * type after the ones it depends on. The other helpers query storage to find subsection traits,
 * the project hierarchy, child and leaf forms, and the forms linked to a record type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Query;
using Galsanex.Storage.Model;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage;

public static class StorageExtensions
{
    /// <summary>
    /// True while the storage runs or waits for a transaction, or a bulk operation is open.
    /// </summary>
    public static bool HasPendingTransaction(this ISynchronizableDataStorage storage) =>
        (storage as ITransactionalStorage)?.PendingTransactions > 0 || (storage as IBulkOperationManager)?.IsBulkOperationStarted == true;

    /// <summary>
    /// Traits are fetched one form at a time, in sequence. In a dependency cycle the visited set
    /// stops recursion: for A→B and B→A starting at A, the result is B then A.
    /// </summary>
    public static async Task<IEnumerable<RecordType>> GetRecordTypesSortedTopologically(
        this Template.ITemplateStorage storage)
    {
        var forms = await storage.GetForms();
        var recordTypeList = new List<(RecordType, IEnumerable<RecordTypeTrait>)>();
        foreach (var recordType in forms)
        {
            var traits = await storage.GetRecordTypeTraits(recordType);
            recordTypeList.Add((recordType, traits));
        }

        var graph = new Graph(recordTypeList);

        return graph.TopologicalSort();
    }

    public static bool IsSubsection(this Trait trait)
    {
        if (trait.DataType != DataType.Link)
        {
            return false;
        }

        // A missing value type casts to null and so yields false.
        var linkValueType = (TraitValueTypes.LinkValueTypes?)trait.ValueType;
        if (linkValueType is TraitValueTypes.LinkValueTypes.Subsection
            or TraitValueTypes.LinkValueTypes.Subsections)
        {
            return true;
        }

        return false;
    }

    public static bool IsSubSection(this RecordTypeTrait trait)
    {
        return trait.Trait.IsSubsection();
    }

    /// <summary>
    /// The cached ProjectTemplateInfo wins when present; otherwise the hierarchy is read from
    /// template data and null is returned when there are no rows.
    /// </summary>
    internal static async Task<string[]> GetProjectHierarchy(this ICachedDataStorage storage)
    {
        if (storage.ProjectTemplateInfo != null)
        {
            return storage.ProjectTemplateInfo.ProjectHierarchy;
        }

        var query = new Model.Query.TemplateDataQuery
            { Type = TemplateDataType.ProjectHierarchy };
        var hierarchyData = await storage.GetTemplateData(query);

        var sortedHierarchy = hierarchyData.ToList();

        if (sortedHierarchy.Count == 0)
        {
            return null;
        }

        // Every hierarchy row must carry an Index, since Value on a null one throws. For example,
        // indices 2, 0, 1 on ids C, A, B give A, B, C.
        sortedHierarchy.Sort((t1, t2) => t1.Index!.Value.CompareTo(t2.Index!.Value));

        return sortedHierarchy.Select(t => t.RecordTypeId).ToArray();
    }

    internal static async Task<IReadOnlyCollection<RecordType>> GetChildFormsWithRelationship(
        this ICachedDataStorage storage,
        RecordType? recordType,
        RecordType relatedRecordType)
    {
        // Only direct children are read (recurse: false).
        var children = (await storage.GetChildForms(recordType, recurse: false)).ToList();
        if (children.Count == 0)
        {
            storage.Logger.Info(recordType?.Name + " does not have children");
            return children;
        }

        var matchingRelationshipForms = new List<RecordType>();
        var relationship = await storage.GetExternalRelationships(relatedRecordType);
        // For each external relationship, the first child with a matching id moves from children
        // to the result. A child is therefore returned once, and the result follows relationship
        // order. The outer loop ends early once every child has matched.
        foreach (var r in relationship)
        {
            foreach (var c in children)
            {
                if (c.Id == r.RecordTypeId)
                {
                    matchingRelationshipForms.Add(c);
                    children.Remove(c);
                    // The break right after Remove leaves the foreach before its enumerator
                    // advances over the modified list, which would throw.
                    break;
                }
            }

            if (children.Count == 0)
            {
                break;
            }
        }

        return matchingRelationshipForms;
    }

    internal static async Task<IReadOnlyCollection<RecordType>> GetLeafForms(this Template.ITemplateStorage storage,
        RecordType recordType)
    {
        // With recurse true, nested descendants such as subsections are included.
        var forms = await storage.GetChildForms(recordType, true); // Include Subsections

        if (forms.Count == 0)
        {
            // A record type without children counts as its own leaf.
            return new[] { recordType };
        }

        // ToDictionary throws if two child forms share an id.
        var id2forms = forms.ToDictionary(t => t.Id);

        // Remove parents
        var parents = id2forms.Values.Where(t => t.GroupParentId != null)
            .Select(t => t.GroupParentId).ToHashSet();

        // Forms that serve as group parent for another form in the set are dropped. For example,
        // A, B (parent A) and C (parent A) give B and C.
        var validFormList = id2forms.Values.Where(t => !parents.Contains(t.Id)).ToList();
        return validFormList;
    }

    internal static async Task<(List<RecordType>, List<RecordTypeTrait>)> GetRelationships(
        this RecordType recordType, DataStorage storage)
    {
        // used ToAsyncEnumerable for await after GetTraits
        var rels = storage.TraitTable.Where(t => t.RelatedRecordTypeId != null || t.DataType == (int)DataType.Link)
            .ToAsyncEnumerable();

        var candidateFormTraits = new List<RecordTypeTraitEntity>();
        // Link traits with no related type on the Trait itself contribute the rows whose own
        // RelatedRecordTypeId is recordType. Traits whose related type is recordType, or one for
        // which IsDescendent(recordType, id) holds, contribute every row that uses them.
        await foreach (var relationshipTrait in rels)
        {
            if (relationshipTrait.RelatedRecordTypeId == null)
            {
                var results = await storage.RecordTypeTraitTable
                    .Where(t => t.TraitId == relationshipTrait.Id && t.RelatedRecordTypeId == recordType.Id)
                    .ToListAsync();
                candidateFormTraits.AddRange(results);
            }
            else if ((relationshipTrait.RelatedRecordTypeId == recordType.Id ||
                      await storage.IsDescendent(recordType, relationshipTrait.RelatedRecordTypeId)))
            {
                var results = await storage.RecordTypeTraitTable
                    .Where(t => t.TraitId == relationshipTrait.Id).ToAsyncEnumerable().ToListAsync();
                candidateFormTraits.AddRange(results);
            }
        }

        var relationships = new List<RecordTypeTrait>();
        var relatedForms = new List<RecordType>();
        foreach (var relationship in candidateFormTraits)
        {
            // Rows are kept when their own RelatedRecordTypeId is null or passes IsDescendent with
            // recordType.
            if (relationship.RelatedRecordTypeId == null ||
                await storage.IsDescendent(recordType, relationship.RelatedRecordTypeId))
            {
                // The cache turns the entity row into the model RecordTypeTrait that is returned.
                var recordTypeTrait =
                    await storage.Cache.GetOrCreate<Model.RecordTypeTrait>(relationship, storage);
                relationships.Add(recordTypeTrait);
                var relatedRecordType = recordTypeTrait.RecordType;

                if (!relatedForms.Contains(relatedRecordType))
                {
                    var parentInList = false;
                    // A form is skipped when IsDescendent(form, rf.Id) holds for a form already
                    // listed. Only earlier entries are checked, so the outcome depends on row
                    // order.
                    foreach (var rf in relatedForms)
                    {
                        var descendent = await storage.IsDescendent(relatedRecordType, rf.Id);
                        if (descendent)
                        {
                            parentInList = true;
                            break;
                        }
                    }

                    if (!parentInList)
                    {
                        relatedForms.Add(relatedRecordType);
                    }
                }
            }
        }

        var finalForms = relatedForms.Distinct().ToList();
        // The list is seeded with forms that have no group parent. Each form is then appended
        // unless it descends from one already in the list.
        var validFormList = finalForms.Where(f => f.GroupParentId == null).ToList();

        foreach (var relatedRecordType in finalForms)
        {
            var parentInList = false;
            foreach (var rf in validFormList)
            {
                var newDescendent = await storage.IsDescendent(relatedRecordType, rf.Id);
                if (newDescendent)
                {
                    parentInList = true;
                    break;
                }
            }

            if (!parentInList)
            {
                validFormList.Add(relatedRecordType);
            }
        }

        return (validFormList, relationships);
    }

    /// <summary>
    /// Builds a dependency graph over record types, keyed by record type id.
    /// </summary>
    internal class Graph
    {
        private readonly Dictionary<string, Node> _nodes = new();

        public Graph(List<(RecordType, IEnumerable<RecordTypeTrait>)> list)
        {
            foreach (var item in list)
            {
                AddNode(item);
            }
        }

        public void AddNode((RecordType, IEnumerable<RecordTypeTrait>) source)
        {
            var node = new Node(source);
            // TryAdd keeps the first node when two sources share an id.
            _nodes.TryAdd(node.Id, node);
        }

        // Topological Sort
        public List<RecordType> TopologicalSort()
        {
            var visited = new HashSet<string>();
            var stack = new List<string>();

            // Call the recursive helper function to store
            // Topological Sort starting from all vertices one by one
            foreach (var n in _nodes.Values)
            {
                // Starting from each node in turn covers nodes that nothing depends on. Already
                // visited nodes return at once.
                TopologicalSortUtil(n, visited, stack);
            }

            // Return contents of stack
            return stack.Select(id => _nodes[id].Source).ToList();
        }

        /*
     * A recursive function used by topologicalSort
     */
        private void TopologicalSortUtil(Node node, ISet<string> visited, ICollection<string> result)
        {
            var id = node.Id;

            // Mark the current node as visited.
            if (visited.Contains(id))
            {
                return;
            }

            visited.Add(id);

            foreach (var dependency in node.Dependencies)
            {
                // Ids of record types outside the graph are ignored, so links to types that were
                // not loaded do not fail the sort.
                if (!_nodes.ContainsKey(dependency) || visited.Contains(dependency)) continue;
                var depNode = _nodes[dependency];
                // After the recursion, the current id is added only once all of its reachable
                // dependencies are in the result.
                TopologicalSortUtil(depNode, visited, result);
            }

            // All vertices reachable from vertex
            // v are processed by now, push v
            result.Add(id);
        }

        internal record Node
        {
            public Node(RecordType recordType, IEnumerable<RecordTypeTrait> fields)
            {
                Source = recordType;
                // A dependency comes from the record type trait's own RelatedRecordTypeId, or
                // failing that from its Trait's. Subsection links are left out, so a parent does
                // not depend on its subsections; they depend on it through SubsectionParentId
                // instead.
                var dependencies = fields.Where(f => f.RelatedRecordTypeId != null || f.Trait.RelatedRecordTypeId != null)
                    .Where(f => !f.IsSubSection()).Select(f => f.RelatedRecordTypeId ?? f.Trait.RelatedRecordTypeId)
                    .ToList();

                if (recordType.SubsectionParentId != null)
                {
                    dependencies.Add(recordType.SubsectionParentId);
                }

                if (recordType.GroupParentId != null)
                {
                    dependencies.Add(recordType.GroupParentId);
                }

                Dependencies = dependencies;
            }

            /// <summary>
            /// Lets the Graph build a node straight from a (record type, traits) tuple.
            /// </summary>
            public Node((RecordType, IEnumerable<RecordTypeTrait>) source) : this(source.Item1, source.Item2)
            {
            }

            public IReadOnlyList<string> Dependencies { get; }

            public string Id => Source.Id;

            public RecordType Source { get; }
        }
    }
}
