using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Template;
using DorneBex.Mvvm.ViewModel;
using GARRINIX.CoordinateSystems;
using Galsanex.Data.Geoids;
using Microsoft.Extensions.Logging;

namespace Galsanex.Notifications;

/// <summary>
/// Chooses a project's vertical datum and, for a geoid datum, the geoid model. Tracks whether the
/// user changed the choice, so that a loaded or template value is not saved again.
/// </summary>
public partial class VerticalDatumSelectorViewModel : ViewModelBase
{
    private readonly IGeoidLibrary _geoidLibrary;
    private VerticalDatum _selectedDatum;
    private string? _selectedGeoidModelId;
    private string? _selectedGeoidModelName;
    private bool _isVisible;

    public VerticalDatumSelectorViewModel(IGeoidLibrary geoidLibrary, ILogger logger)
        : base(logger)
    {
        _geoidLibrary = geoidLibrary;
    }

    /// <summary>
    /// Raised when the user asks to pick a geoid model; the owner shows the picker and hands the
    /// choice back through <see cref="SelectPickedGeoidModel"/>.
    /// </summary>
    public event EventHandler? SearchGeoidModelsRequested;

    internal bool UserModified { get; private set; }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    /// <summary>The datum the user picked; setting it counts as a user change.</summary>
    public VerticalDatum SelectedDatum
    {
        get => _selectedDatum;
        set
        {
            if (SetProperty(ref _selectedDatum, value))
            {
                UserModified = true;
            }
        }
    }

    public string? SelectedGeoidModelName
    {
        get => _selectedGeoidModelName;
        private set => SetProperty(ref _selectedGeoidModelName, value);
    }

    /// <summary>The geoid model to store with the project; null unless the datum is a geoid model.</summary>
    public GeoidModelReference? SelectedGeoidModelReference =>
        _selectedDatum == VerticalDatum.NAVD88 && !string.IsNullOrEmpty(_selectedGeoidModelId)
            ? new GeoidModelReference(_selectedGeoidModelId, _selectedGeoidModelName ?? _selectedGeoidModelId)
            : null;

    /// <summary>
    /// Loads the project's stored datum and geoid model. The model is looked up among the downloaded
    /// geoids by its id, which is also its model name in the geoid library.
    /// </summary>
    public async Task InitializeAsync(VerticalDatum datum, string? geoidModelId)
    {
        _selectedDatum = datum;
        _selectedGeoidModelId = geoidModelId;
        SelectedGeoidModelName = geoidModelId;
        if (!string.IsNullOrEmpty(geoidModelId) && await _geoidLibrary.FindDownloadedByModelNameAsync(geoidModelId) == null)
        {
            Logger.LogWarning("Geoid model {GeoidModel} of the project is not downloaded", geoidModelId);
        }

        OnPropertyChanged(nameof(SelectedDatum));
        OnPropertyChanged(nameof(SelectedGeoidModelReference));
        IsVisible = true;
        UserModified = false;
    }

    /// <summary>Takes the geoid model the user picked: it switches the datum to the geoid model.</summary>
    public void SelectPickedGeoidModel(string geoidModelId, string? geoidModelName)
    {
        _selectedGeoidModelId = geoidModelId;
        SelectedGeoidModelName = geoidModelName ?? geoidModelId;
        SelectedDatum = VerticalDatum.NAVD88;
        UserModified = true;
        OnPropertyChanged(nameof(SelectedGeoidModelReference));
    }

    /// <summary>Shows the datum of a chosen template; this is not a user change.</summary>
    public void ApplyTemplateDatum(VerticalDatum datum, GeoidModelReference? geoidModel)
    {
        _selectedDatum = datum;
        _selectedGeoidModelId = geoidModel?.Id;
        SelectedGeoidModelName = geoidModel?.Name ?? geoidModel?.Id;
        OnPropertyChanged(nameof(SelectedDatum));
        OnPropertyChanged(nameof(SelectedGeoidModelReference));
    }

    [RelayCommand]
    private void SearchGeoidModels()
    {
        SearchGeoidModelsRequested?.Invoke(this, EventArgs.Empty);
    }
}
