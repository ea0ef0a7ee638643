using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;

namespace Galsanex;

/// <summary>
/// Provides a sorter that sorts text using the natural sort algorithm where necessary.
/// </summary>
/// <typeparam name="T">The type of object being sorted</typeparam>
public class NaturalSortExpressionComparer<T> : IComparer<T>
{
    #region Fields

    /// <summary>
    /// The default comparer to use on things which are not strings
    /// </summary>
    private readonly IComparer<T> _comparer = Comparer<T>.Default;

    #endregion

    #region IComparer<TValue> Members

    /// <inheritdoc />
    public int Compare(T x, T y)
    {
        // If both values are strings, use the natural sort algorithm for comparison
        if (x is string xString && y is string yString)
            return NaturalSort.Compare(xString, yString);

        // Otherwise use the default comparison
        return _comparer.Compare(x, y);
    }

    /// <summary>
    /// Creates a new instance of a <see cref="NaturalSortExpressionComparer{T}"/> ordered by
    /// ascending natural sorted order.
    /// </summary>
    /// <param name="expression">Method of getting the sorting comparer from the <see cref="T"/></param>
    /// <typeparam name="TComparable">The type of value being compared in the object</typeparam>
    public static CustomSortExpressionComparer<T> Ascending<TComparable>(Func<T, TComparable> expression) =>
        CustomSortExpressionComparer<T>.Ascending(expression, new NaturalSortExpressionComparer<TComparable>());

    /// <summary>
    /// Creates a new instance of a <see cref="NaturalSortExpressionComparer{T}"/> ordered by
    /// descending natural sorted order.
    /// </summary>
    /// <param name="expression">Method of getting the sorting comparer from the <see cref="T"/></param>
    /// <typeparam name="TComparable">The type of value being compared in the object</typeparam>
    public static CustomSortExpressionComparer<T> Descending<TComparable>(Func<T, TComparable> expression) =>
        CustomSortExpressionComparer<T>.Descending(expression, new NaturalSortExpressionComparer<TComparable>());

    #endregion
}
