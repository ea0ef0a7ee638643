/*
 * Holds one table row in two forms: a list ordered by the headers (Row) and a map from header to
 * value (RowValues). Each form is derived lazily from the other. Row is built from RowValues
 * through CreateRowValue, and RowValues, unless assigned, is built from Row. A flag records which
 * case applies, so ResetRow discards only derived maps. The generic subclass adds a fixed row key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

public class RowDataViewModel : ViewModelBase
{
    private bool _isFirst;
    private bool _isLast;
    private List<string> _row;
    private IReadOnlyDictionary<string, string> _rowValues;
    /// <summary>
    /// True when _rowValues was built from Row rather than assigned through the setter.
    /// </summary>
    private bool _rowValuesFromRow;

    protected RowDataViewModel(IReadOnlyList<string> headers, ILogger logger) :
        base(logger)
    {
        AllHeaders = headers;
    }

    public IReadOnlyList<string> AllHeaders { get; protected set; }

    public bool IsFirst
    {
        get => _isFirst;
        set => SetProperty(ref _isFirst, value);
    }

    public bool IsLast
    {
        get => _isLast;
        set => SetProperty(ref _isLast, value);
    }

    /// <summary>
    /// Built synchronously from CreateRow on first read and cached until ResetRow clears it.
    /// </summary>
    public List<string> Row => _row ??= SyncOverAsync.RunSync(CreateRow);

    public IReadOnlyDictionary<string, string> RowValues
    {
        get
        {
            if (_rowValues == null)
            {
                _rowValues = GetRowValueDictionary();
                _rowValuesFromRow = true;
            }
            return _rowValues;
        }
        set
        {
            // The flag is cleared before the value is stored, so ResetRow keeps maps assigned
            // here.
            _rowValuesFromRow = false;
            SetProperty(ref _rowValues, value);
        }
    }

    /// <summary>
    /// Resets the internal Row value
    /// </summary>
    public virtual void ResetRow()
    {
        // The next read of Row rebuilds the row against the current AllHeaders.
        _row = null;
        if (_rowValuesFromRow)
        {
            _rowValues = null;
        }
        // Only Row raises a change notification; RowValues derived from Row is rebuilt on its
        // next read, while assigned values are kept.
        OnPropertyChanged(nameof(Row));
    }

    /// <summary>
    /// Allows the invalidation of the current header
    /// </summary>
    /// <param name="header">The new header</param>
    protected void InvalidateHeader(IReadOnlyList<string> header)
    {
        // The row is reset so it is rebuilt for the new headers; changing the headers from
        // ["A","B"] to ["B"] gives a one-element row.
        AllHeaders = header;
        ResetRow();
    }

    protected virtual Task<List<string>> CreateRow()
    {
        var row = new List<string>();
        // The row gets one value per header, in header order; an empty header list gives an empty
        // row.
        for (var i = 0; i < AllHeaders.Count; i++)
        {
            var header = AllHeaders[i];
            row.Add(CreateRowValue(header, i));
        }
        return Task.FromResult(row);
    }

    protected virtual string CreateRowValue(string header, int index)
    {
        string rowValue;

        var rowValues = RowValues;
        if (rowValues != null)
        {
            // A header missing from the map, or no map at all, yields an empty string at that
            // position.
            if (rowValues.ContainsKey(header))
            {
                rowValue = rowValues[header];

                // Convert spaced hyphen into just spaces
                if (!string.IsNullOrEmpty(rowValue))
                {
                    // For example, "North - East" becomes "North East"; a null stored value is
                    // returned as null.
                    rowValue = rowValue.Replace(" - ", " ");
                }
            }
            else
            {
                rowValue = string.Empty;
            }
        }
        else
        {
            rowValue = string.Empty;
        }

        return rowValue;
    }

    private IReadOnlyDictionary<string, string> GetRowValueDictionary()
    {
        var dictionary = new Dictionary<string, string>();
        // Row and AllHeaders are paired by index, so AllHeaders needs at least Row.Count entries.
        for (var i = 0; i < Row.Count; i++)
        {
            var header = AllHeaders[i];
            if (!dictionary.ContainsKey(header))
            {
                dictionary.Add(header, Row[i]);
            }
            else
            {
                // A repeated header name, as in ["A","A"], cannot key the map and throws.
                throw new InvalidOperationException($"Duplicate header: '{header}'");
            }
        }

        return dictionary;
    }
}

/// <summary>
/// Adds an immutable RowKey of any type that identifies the row to the caller.
/// </summary>
public class RowDataViewModel<T> : RowDataViewModel
{
    public RowDataViewModel(T rowKey, IReadOnlyList<string> headers, ILogger logger) :
        base(headers, logger)
    {
        RowKey = rowKey;
    }

    public T RowKey { get; }
}
