// Stand-in for Microsoft.Datasync.Client (not served here): table queries and the query nodes the tree builds.
using System.Linq.Expressions;

namespace Microsoft.Datasync.Client
{
    /// <summary>
    /// A query over an offline table. It is evaluated over the table's rows when enumerated.
    /// </summary>
    public interface ITableQuery<T>
    {
        ITableQuery<T> Where(Expression<Func<T, bool>> predicate);
        ITableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);
        ITableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);
        ITableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector);
        ITableQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector);
        ITableQuery<T> Skip(int count);
        ITableQuery<T> Take(int count);
        ITableQuery<U> Select<U>(Expression<Func<T, U>> selector);
        IAsyncEnumerable<T> ToAsyncEnumerable();
        Task<List<T>> ToListAsync(CancellationToken cancellationToken = default);
        Task<long> LongCountAsync(CancellationToken cancellationToken = default);
        Task<int> CountAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Like the service's table queries, the parts combine in a fixed order whatever order they were
    /// called in: filters, then orderings, then skip, then take, then the projection.
    /// </summary>
    internal sealed class TableQuery<T> : ITableQuery<T>
    {
        private readonly Func<CancellationToken, Task<IEnumerable<T>>> _source;
        private readonly List<Func<T, bool>> _filters = new();
        private readonly List<(Func<T, object> Key, bool Descending)> _orderings = new();
        private int _skip;
        private int? _take;

        internal TableQuery(Func<CancellationToken, Task<IEnumerable<T>>> source)
        {
            _source = source;
        }

        private TableQuery<T> Copy()
        {
            var copy = new TableQuery<T>(_source) { _skip = _skip, _take = _take };
            copy._filters.AddRange(_filters);
            copy._orderings.AddRange(_orderings);
            return copy;
        }

        public ITableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            var copy = Copy();
            copy._filters.Add(Bind(predicate));
            return copy;
        }

        private ITableQuery<T> Order<TKey>(Expression<Func<T, TKey>> keySelector, bool descending)
        {
            var key = Bind(keySelector);
            var copy = Copy();
            copy._orderings.Add((item => key(item), descending));
            return copy;
        }

        public ITableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector) => Order(keySelector, false);

        public ITableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => Order(keySelector, true);

        public ITableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector) => Order(keySelector, false);

        public ITableQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => Order(keySelector, true);

        public ITableQuery<T> Skip(int count)
        {
            var copy = Copy();
            copy._skip += count;
            return copy;
        }

        public ITableQuery<T> Take(int count)
        {
            var copy = Copy();
            copy._take = copy._take == null ? count : Math.Min(copy._take.Value, count);
            return copy;
        }

        public ITableQuery<U> Select<U>(Expression<Func<T, U>> selector)
        {
            var bound = Bind(selector);
            return new TableQuery<U>(async token => (await EvaluateAsync(token).ConfigureAwait(false)).Select(bound).ToList());
        }

        /// <summary>
        /// Rows come from _source and are filtered, ordered, skipped and taken in memory by
        /// compiled delegates. The library instead translates the expression into an OData query
        /// for the store or service, so an expression its translator rejects still runs here.
        /// </summary>
        private async Task<IEnumerable<T>> EvaluateAsync(CancellationToken token)
        {
            IEnumerable<T> items = await _source(token).ConfigureAwait(false);
            foreach (var filter in _filters)
            {
                items = items.Where(i => Evaluate(filter, i));
            }

            IOrderedEnumerable<T> ordered = null;
            foreach (var (key, descending) in _orderings)
            {
                ordered = ordered == null
                    ? descending ? items.OrderByDescending(key, Comparer<object>.Default) : items.OrderBy(key, Comparer<object>.Default)
                    : descending ? ordered.ThenByDescending(key, Comparer<object>.Default) : ordered.ThenBy(key, Comparer<object>.Default);
            }

            items = (ordered ?? items).Skip(_skip);
            if (_take != null)
            {
                items = items.Take(_take.Value);
            }

            return items.ToList();
        }

        public async IAsyncEnumerable<T> ToAsyncEnumerable()
        {
            foreach (var item in await EvaluateAsync(CancellationToken.None).ConfigureAwait(false))
            {
                yield return item;
            }
        }

        public async Task<List<T>> ToListAsync(CancellationToken cancellationToken = default) =>
            (await EvaluateAsync(cancellationToken).ConfigureAwait(false)).ToList();

        public async Task<long> LongCountAsync(CancellationToken cancellationToken = default) =>
            (await EvaluateAsync(cancellationToken).ConfigureAwait(false)).LongCount();

        public async Task<int> CountAsync(CancellationToken cancellationToken = default) =>
            (await EvaluateAsync(cancellationToken).ConfigureAwait(false)).Count();

        // The service translates an expression into a filter over the row, so every parameter of the row type
        // stands for the one row, also one left free by a combined predicate: those are bound to the lambda's
        // own parameter before compiling. A nested lambda's own parameters stay its own.
        private static TDelegate Bind<TDelegate>(Expression<TDelegate> lambda) =>
            ((Expression<TDelegate>)new RowBinder(lambda.Parameters[0]).Visit(lambda)).Compile();

        private sealed class RowBinder : ExpressionVisitor
        {
            private readonly ParameterExpression _row;
            private readonly HashSet<ParameterExpression> _declared = new();

            internal RowBinder(ParameterExpression row)
            {
                _row = row;
            }

            protected override Expression VisitLambda<TLambda>(Expression<TLambda> node)
            {
                _declared.UnionWith(node.Parameters);
                return base.VisitLambda(node);
            }

            protected override Expression VisitParameter(ParameterExpression node) =>
                node.Type == typeof(T) && !_declared.Contains(node) ? _row : node;

            // The store turns a string's Contains into SQL's LIKE, which ignores case (IndexOf: netstandard2.0, Mono's build, has no Contains with a comparison).
            protected override Expression VisitMethodCall(MethodCallExpression node) =>
                node.Method.DeclaringType == typeof(string) && node.Method.Name == nameof(string.Contains) && node.Arguments.Count == 1 && node.Arguments[0].Type == typeof(string)
                    ? Expression.GreaterThanOrEqual(Expression.Call(Visit(node.Object), typeof(string).GetMethod(nameof(string.IndexOf), new[] { typeof(string), typeof(StringComparison) })!, Visit(node.Arguments[0]), Expression.Constant(StringComparison.OrdinalIgnoreCase)), Expression.Constant(0))
                    : base.VisitMethodCall(node);
        }

        // A null met inside a predicate (e.g. a missing string column) counts as no match, as it does in SQL.
        private static bool Evaluate(Func<T, bool> predicate, T item)
        {
            try
            {
                return predicate(item);
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }
    }
}

namespace Microsoft.Datasync.Client.Query.Linq.Nodes
{
    /// <summary>
    /// A node of a table query filter.
    /// </summary>
    public abstract class QueryNode
    {
    }

    public enum BinaryOperatorKind
    {
        Or,
        And,
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Add,
        Subtract,
        Multiply,
        Divide,
        Modulo,
    }

    public sealed class BinaryOperatorNode : QueryNode
    {
        public BinaryOperatorNode(BinaryOperatorKind kind, QueryNode left = null, QueryNode right = null)
        {
            OperatorKind = kind;
            LeftOperand = left;
            RightOperand = right;
        }

        public BinaryOperatorKind OperatorKind { get; }
        public QueryNode LeftOperand { get; set; }
        public QueryNode RightOperand { get; set; }
    }

    public sealed class MemberAccessNode : QueryNode
    {
        public MemberAccessNode(QueryNode instance, string memberName)
        {
            Instance = instance;
            MemberName = memberName;
        }

        public QueryNode Instance { get; }
        public string MemberName { get; }
    }

    public sealed class ConstantNode : QueryNode
    {
        public ConstantNode(object value)
        {
            Value = value;
        }

        public object Value { get; set; }
    }
}
