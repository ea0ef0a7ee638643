using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

/// <summary>
/// One record in the list of the start screen.
/// </summary>
public class StartScreenItem : ViewModelBase
{
    public StartScreenItem(RecordViewModel result, StartScreenViewModel host)
    {
        Result = result;
        Host = host;
    }

    /// <summary>The record this item shows.</summary>
    public RecordViewModel Result { get; }

    /// <summary>The start screen that lists this item.</summary>
    public StartScreenViewModel Host { get; }

    public string? RecordName => Result.RecordName;

    public string FormColor => Result.FormColor;

    /// <summary>True for the last item of the list, which draws no separator below it.</summary>
    public bool IsLast => ReferenceEquals(Host.Items?.LastOrDefault(), this);

    /// <summary>The records below this one; null until <see cref="LoadRelatedData"/> has run.</summary>
    public IReadOnlyCollection<Record>? RelatedData
    {
        get => _relatedData;
        private set => SetProperty(ref _relatedData, value);
    }
    private IReadOnlyCollection<Record>? _relatedData;

    public async Task LoadRelatedData()
    {
        RelatedData = await Host.Storage.GetChildRecords(Result.Record, true).ConfigureAwait(false);
    }
}
