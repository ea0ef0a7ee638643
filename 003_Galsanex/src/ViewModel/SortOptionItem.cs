using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Threading.Tasks;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

/// <summary>
/// A toggle button for a sort option.
/// </summary>
public class SortOptionItem : SelectableToggleButton<SortOption>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="SortOptionItem"/> class.
	/// </summary>
	public SortOptionItem(Action<MenuItem<SortOption>> action, SortOption key) : base(action, GetSortOptionName(key), key)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="SortOptionItem"/> class.
	/// </summary>
	public SortOptionItem(Func<MenuItem<SortOption>, Task> action, SortOption key) : base(action, GetSortOptionName(key), key)
	{
	}
	
	private static string GetSortOptionName(SortOption key)
	{
		// Every SortOption value needs a case here (the search's Default order is by name); a value
		// without one throws when the item is constructed.
		return key switch
		{
			SortOption.Name or SortOption.Default => StringResources.SortOption_Name,
			SortOption.Created => StringResources.SortOption_Created,
			SortOption.Updated => StringResources.SortOption_Updated,
			SortOption.RecordDate or SortOption.CustomDateRange => StringResources.SortOption_RecordDate,
			_ => throw new ArgumentOutOfRangeException(nameof(key), key, null)
		};
	}
}
